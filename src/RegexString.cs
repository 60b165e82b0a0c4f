/*
 * Maps each RegexName to a pattern string in a dictionary built once by the static constructor.
 * The string extensions look a name up and run Regex.Match or Regex.IsMatch with its pattern, and
 * TryMatch reports the first name whose pattern matches. ToFileSizeString turns a byte count into
 * a short text with a unit from B to PB.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

public static class RegexString
{
    public enum RegexName
    {
        /// <summary>
        /// "^(13|14|15|16|17|18|19)[0-9]{9}$" 手机号
        /// </summary>
        Mobile,
        /// <summary>
        /// "^[0-9-()（）]{7,18}$" 电话号码
        /// </summary>
        Telephone,
        /// <summary>
        /// "^\\w[-\\w.+]*@([A-Za-z0-9][-A-Za-z0-9]+\\.)+[A-Za-z]{2,14}$" 邮箱
        /// </summary>
        Email,
        /// <summary>
        /// "^(\\d{17}[\\dxX]|\\d{15})$" 身份证号
        /// </summary>
        Id,
        /// <summary>
        /// "\\d{4}(\\-|\\/|.)\\d{1,2}\\1\\d{1,2}" 时间
        /// </summary>
        Day,
        /// <summary>
        /// 字母，数字，下划线 
        /// </summary>
        Name,
        /// <summary>
        /// 汉字，或字母大写小写 
        /// </summary>
        NameCN,
        /// <summary>
        /// (\\w|[\\u4e00-\\u9fa5]) 任意字母或汉字
        /// </summary>
        AnyWord,
        /// <summary>
        /// (\\w|[\\u4e00-\\u9fa5])+ 任意字母或汉字的字符串
        /// </summary>
        AnyWords,

        /// <summary>
        /// DateFormat and DateTimeFormat map to the format constants below, so as patterns they
        /// match only that literal text, such as yyyy-MM-dd itself.
        /// </summary>
        DateFormat,

        DateTimeFormat,

        UrlHost,

        IpV4,

        Hex16,

        Hex32
    }

    /// <summary>
    /// Filled in the static constructor with one entry for each of the 15 RegexName members; a name
    /// with no entry, such as the -1 from TryMatch, makes Match and IsMatch throw
    /// KeyNotFoundException.
    /// </summary>
    public static readonly Dictionary<RegexName, string> matchDic;

    /// <summary>
    /// "^(13|14|15|16|17|18|19)[0-9]{9}$" 手机号
    /// </summary>
    public const string regex_mobile = "^(13|14|15|16|17|18|19)[0-9]{9}$";

    /// <summary>
    /// "^[0-9-()（）]{7,18}$" 电话号码
    /// </summary>
    public const string regex_telephone = "^[0-9-()（）]{7,18}$";
    /// <summary>
    /// "^\\w[-\\w.+]*@([A-Za-z0-9][-A-Za-z0-9]+\\.)+[A-Za-z]{2,14}$" 邮箱
    /// </summary>
    public const string regex_email = @"^\w[-\w.+]*@([A-Za-z0-9][-A-Za-z0-9]+\.)+[A-Za-z]{2,14}$";
    /// <summary>
    /// "\\d{4}(\\-|\\/|.)\\d{1,2}\\1\\d{1,2}" 时间
    /// </summary>
    public const string regex_day = @"\d{4}(\-|\/|.)\d{1,2}\1\d{1,2}";

    /// <summary>
    /// "^(\\d{17}[\\dxX]|\\d{15})$" 身份证号
    /// </summary>
    public const string regex_identity = @"^(\d{17}[\dxX]|\d{15})$";

    /// <summary>
    /// "^[A-Za-z0-9_]+$" 字母，数字，下划线 
    /// </summary>
    public const string regex_name = @"^[A-Za-z0-9_]+$";
    /// <summary>
    /// "^[A-Za-z\u4e00-\u9fa5]{1,6}$" 汉字，或字母大写小写
    /// </summary>
    public const string regex_namecn = @"^[A-Za-z\u4e00-\u9fa5]{1,6}$";
    /// <summary>
    /// "(\\w|[\u4e00-\u9fa5])" 任意字母或汉字
    /// </summary>
    public const string regex_anyword = @"(\w|[\u4e00-\u9fa5])";
    /// <summary>
    /// "(\\w|[\u4e00-\u9fa5])+" 任意字母或汉字的字符串
    /// </summary>
    public const string regex_anywords = @"(\w|[\u4e00-\u9fa5])+";

    public const string DateTimeFormat = @"yyyy-MM-dd HH:mm:ss";
    public const string DateFormat = @"yyyy-MM-dd";

    public const string regex_host = @"^((http(s){0,1})?:\/\/)[^/]+";

    public const string regex_ipv4 = @"(25[0-5]|2[0-4]\d|[0-1]\d{2}|[1-9]?\d)\.(25[0-5]|2[0-4]\d|[0-1]\d{2}|[1-9]?\d)\.(25[0-5]|2[0-4]\d|[0-1]\d{2}|[1-9]?\d)\.(25[0-5]|2[0-4]\d|[0-1]\d{2}|[1-9]?\d)";

    public const string hex = @"[A-Fa-f0-9]";
    /// <summary>
    /// Unanchored, so any string holding a run of 32 hex digits also matches Hex16.
    /// </summary>
    public const string hex16 = @"[A-Fa-f0-9]{16}";
    public const string hex32 = @"[A-Fa-f0-9]{32}";

    /// <summary>
    /// Returns the text of the first match, or an empty string when there is no match or the input
    /// is null or empty.
    /// </summary>
    public static string Match(this string str, RegexName key)
    {
        if (string.IsNullOrEmpty(str))
            return string.Empty;
        return Regex.Match(str, matchDic[key]).Value;
    }

    public static bool IsMatch(this string str, RegexName key)
    {
        if (string.IsNullOrEmpty(str))
            return false;
        return Regex.IsMatch(str, matchDic[key]);
    }

    /// <summary>
    /// Tries the entries in the dictionary's enumeration order and stops at the first match. A null
    /// or empty string fails every IsMatch and comes back as an empty string with key -1, which is
    /// not a defined RegexName.
    /// </summary>
    public static string TryMatch(this string str, out RegexName key)
    {
        foreach (var s in matchDic)
        {
            if (str.IsMatch(s.Key))
            {
                key = s.Key;
                return str.Match(s.Key);
            }
        }

        key = (RegexName)(-1);
        return string.Empty;
    }
    public static readonly string[] FileSizeChar = { "B", "KB", "MB", "GB", "TB", "PB" };
    /// <summary>
    /// Each pass returns in the current unit if size is under 1024, or in the next unit if
    /// size/1024 is under 1024, and otherwise shifts size down by 1024 and moves up a unit. For
    /// example, 1536 gives "1.5KB", and 5000000 shifts to 4882, then gives 4882/1024.0, "4.8MB".
    /// The shift drops remainders before the final division.
    /// </summary>
    public static string ToFileSizeString(this long size)
    {
        for (int i = 0; i < FileSizeChar.Length - 1; i++)
        {
            if (size < 1024)
                return size.ToString("f1") + FileSizeChar[i];
            if ((size >> 10) < 1024)
                return (size / 1024.0).ToString("f1") + FileSizeChar[i + 1];
            size = size >> 10;
        }

        // Reached only when the loop ends without returning; size has then been shifted four
        // times, yet it is labelled B.
        return size + "B";
    }

    public static string ToFileSizeString(this int size)
    {
        return ToFileSizeString((long)size);
    }


    /// <summary>
    /// Dictionary.Add throws on a repeated key, so each name can be listed only once here.
    /// </summary>
    static RegexString()
    {
        var dic = new Dictionary<RegexName, string>();

        dic.Add(RegexName.Mobile, regex_mobile);
        dic.Add(RegexName.Telephone, regex_telephone);
        dic.Add(RegexName.Email, regex_email);
        dic.Add(RegexName.Day, regex_day);
        dic.Add(RegexName.Id, regex_identity);
        dic.Add(RegexName.Name, regex_name);
        dic.Add(RegexName.NameCN, regex_namecn);
        dic.Add(RegexName.AnyWord, regex_anyword);
        dic.Add(RegexName.AnyWords, regex_anywords);
        dic.Add(RegexName.DateFormat, DateFormat);
        dic.Add(RegexName.DateTimeFormat, DateTimeFormat);
        dic.Add(RegexName.UrlHost, regex_host);
        dic.Add(RegexName.IpV4, regex_ipv4);
        dic.Add(RegexName.Hex16, hex16);
        dic.Add(RegexName.Hex32, hex32);
        matchDic = dic;
    }
}
