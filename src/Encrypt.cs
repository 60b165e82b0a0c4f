/*
 * Encrypts and decrypts UTF-8 text with DES, to and from byte arrays or files. Encode and Decode
 * do the work, and the string and file methods only convert text and do the file I/O around them.
 * The class derives from MonoBehaviour, but all its members are static.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

public class Encrypt : MonoBehaviour
{
    /// <summary>
    /// 文件要加密则传入文件地址到这里
    /// </summary>
    /// <param name="PASSWORD_CRYPT_KEY"></param>
    /// <param name="path"></param>
    /// <param name="value"></param>
    public static void EncryptFile(string PASSWORD_CRYPT_KEY, string path, string value)
    {
        byte[] bytes = Encode(PASSWORD_CRYPT_KEY, Encoding.UTF8.GetBytes(value));

        // FileMode.Create replaces any existing file at path.
        FileStream file = new FileStream(path, FileMode.Create);
        file.Write(bytes, 0, bytes.Length);
        file.Close();
    }
    public static string DecryptFile(string PASSWORD_CRYPT_KEY, string path)
    {
        // A missing file yields an empty string rather than an exception.
        if (!File.Exists(path))
            return "";
        FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read);
        byte[] bytes = new byte[file.Length];
        file.Read(bytes, 0, (int)file.Length);
        // A wrong key or damaged file makes Decode return a single zero byte, which decodes to a
        // one-character string.
        bytes = Decode(PASSWORD_CRYPT_KEY, bytes);
        file.Close();
        return Encoding.UTF8.GetString(bytes);
    }
    /// <summary>
    /// 字符串要加密的话返回的是字节集合
    /// </summary>
    /// <param name="PASSWORD_CRYPT_KEY"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public static byte[] EncryptString(string PASSWORD_CRYPT_KEY ,string value)
    {
        return Encode(PASSWORD_CRYPT_KEY, Encoding.UTF8.GetBytes(value));
    }
    /// <summary>
    /// 返回的字符串经过解密后的结果
    /// </summary>
    /// <param name="PASSWORD_CRYPT_KEY"></param>
    /// <param name="bytes"></param>
    /// <returns></returns>
    public static string DecryptString(string PASSWORD_CRYPT_KEY, byte[] bytes)
    {
        bytes = Decode(PASSWORD_CRYPT_KEY, bytes);
        return Encoding.UTF8.GetString(bytes);
    }
    /// <summary>
    /// Encode
    /// </summary>
    /// <param name="PASSWORD_CRYPT_KEY"></param>
    /// <param name="bytes"></param>
    /// <returns></returns>
    public static byte[] Encode(string PASSWORD_CRYPT_KEY,byte[] bytes)
    {
        // Uses the provider's defaults, CBC with PKCS7 padding, so output is the input rounded up
        // to a multiple of 8 with a full block added when already aligned: 5 bytes become 8, 8
        // become 16.
        DESCryptoServiceProvider des = new DESCryptoServiceProvider();
        // The first eight characters give both key and IV, so a shorter key makes Substring throw,
        // and ASCII encoding turns any non-ASCII character into a question mark.
        des.Key = System.Text.Encoding.ASCII.GetBytes(PASSWORD_CRYPT_KEY.Substring(0, 8));
        des.IV = System.Text.Encoding.ASCII.GetBytes(PASSWORD_CRYPT_KEY.Substring(0, 8));

        MemoryStream ms = new MemoryStream();
        CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(), CryptoStreamMode.Write);
        cs.Write(bytes, 0, bytes.Length);
        cs.FlushFinalBlock();
        ms.Close();
        return ms.ToArray();
    }
    /// <summary>
    /// Decode
    /// </summary>
    /// <param name="PASSWORD_CRYPT_KEY"></param>
    /// <param name="bytes"></param>
    /// <returns></returns>
    public static byte[] Decode(string PASSWORD_CRYPT_KEY, byte[] bytes)
    {
        DESCryptoServiceProvider des = new DESCryptoServiceProvider();
        des.Key = System.Text.Encoding.ASCII.GetBytes(PASSWORD_CRYPT_KEY.Substring(0, 8));
        des.IV = System.Text.Encoding.ASCII.GetBytes(PASSWORD_CRYPT_KEY.Substring(0, 8));

        MemoryStream ms = new MemoryStream();
        CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(), CryptoStreamMode.Write);
        cs.Write(bytes, 0, bytes.Length);
        bool result = true;
        try
        {
            // Padding is checked here, so a wrong key or truncated input usually fails at this
            // step.
            cs.FlushFinalBlock();
            result = true;
        }
        catch (Exception e)
        {
            Debug.Log(e.Message);
            result = false;
        }
        ms.Close();
        if (!result)
        {
            // Failure is signalled by this one-byte zero array, not an exception, so callers
            // cannot tell it from data that really decrypts to one zero byte.
            return new byte[1] { 0 };
        }
        else
        {
            return ms.ToArray();
        }
    }
}
