/*
 * Exercises the CommonTool helpers one at a time: the serializer, encryption, named regexes and
 * size formatting, CnNumberFromat, the collection, dictionary, copier, file and texture helpers,
 * EventTrigger wiring, angle math and the two log writers. Most tests are direct calls with
 * literal expectations. File tests use Folder, which recreates an empty folder under
 * TestWorld.Folder so reruns start clean. The log tests read real files back after writing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CommonTool;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static UnityEngine.Object;
using static RegexString.RegexName;

/// <summary>The serializers and data helpers, and the logs.</summary>
public class ToolkitDataTests
{
    /// <summary>
    /// TkSource and TkTarget differ in size's type (long versus int) and in Code, which is get-only
    /// in the target. The copier test shows that neither of those is copied.
    /// </summary>
    public class TkData { public int level; public string name; }
    public class TkSource { public int level; public string name; public long size; public string Title { get; set; } public string Code { get; set; } }
    public class TkTarget { public int level; public string name; public int size; public string Title { get; set; } public string Code => "fixed"; }

    static string Folder(string name)
    {
        var dir = Path.Combine(TestWorld.Folder, name);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        return Directory.CreateDirectory(dir).FullName;
    }

    // ---- Serializer and the data helpers ----

    [Fact]
    public void SerializerWritesXmlAndReadsJsonOrXmlByTheFirstCharacter()
    {
        // The serializer writes XML, and FromData picks XML or JSON by the first character. Text
        // that starts with neither gives null.
        var xml = Serializer.ToDataString(new TkData { level = 3, name = "cat" });
        Assert.StartsWith("<", xml);
        var fromXml = Serializer.FromData<TkData>(xml);
        Assert.Equal((3, "cat"), (fromXml.level, fromXml.name));
        var fromJson = (TkData)Serializer.FromData("{\"level\":5,\"name\":\"dog\"}", typeof(TkData));
        Assert.Equal((5, "dog"), (fromJson.level, fromJson.name));
        Assert.Null(Serializer.FromData("level=5", typeof(TkData)));
    }

    [Fact]
    public void EncryptRoundTripsAndAWrongKeyGivesOneZeroByte()
    {
        var path = Path.Combine(Folder("encrypt"), "secret.bin");
        // The file text differs from the plain text, and decrypting with the same key restores it,
        // including non-ASCII characters.
        Encrypt.EncryptFile("toolkit1", path, "宠物 pet 42");
        Assert.NotEqual("宠物 pet 42", File.ReadAllText(path));
        Assert.Equal("宠物 pet 42", Encrypt.DecryptFile("toolkit1", path));
        // With a wrong key, DecryptString returns a single NUL character instead of throwing.
        Assert.Equal("\0", Encrypt.DecryptString("wrongkey", Encrypt.EncryptString("toolkit1", "宠物 pet 42")));
    }

    [Fact]
    public void RegexStringMatchesNamedPatternsAndFormatsFileSizes()
    {
        Assert.Equal("192.168.1.20", "host 192.168.1.20:80".Match(IpV4));
        Assert.Equal("http://file.petapp.example", "http://file.petapp.example/pet/cat.png".Match(UrlHost));
        // A null input gives an empty match instead of throwing.
        Assert.Equal("", ((string)null).Match(IpV4));
        Assert.True("13812345678".IsMatch(Mobile));
        Assert.False("12812345678".IsMatch(Mobile));
        // Id accepts 18 characters ending in a digit or X, and also 15 digits. Nineteen digits,
        // surrounding text or a trailing symbol all fail, so the whole string must match.
        Assert.True("11010519900101123X".IsMatch(Id) && "110105900101123".IsMatch(Id));
        Assert.False("1101051990010112345".IsMatch(Id) || "ID 110105199001011234".IsMatch(Id) || "11010519900101123|".IsMatch(Id));
        // When no named pattern fits, TryMatch returns empty text and sets key to -1.
        Assert.Equal("", "!?".TryMatch(out var key));
        Assert.Equal(-1, (int)key);

        // Each unit step divides by 1024, shown with one decimal. For example, 1536 gives 1.5KB,
        // and 5<<19 is 2,621,440 bytes, which gives 2.5MB.
        Assert.Equal("500.0B", 500.ToFileSizeString());
        Assert.Equal("1.5KB", 1536.ToFileSizeString());
        Assert.Equal("2.5MB", (5L << 19).ToFileSizeString());
    }

    [Fact]
    public void CnNumberFromatKeepsTheLeadingDigitWithItsUnit()
    {
        var format = CnNumberFromat.Instance;
        // Values below 1000 stay as they are. Larger ones keep only the leading digit with its
        // unit, so 25000 gives 2万, and exactly 1000 drops the 1. At 1e11 no unit applies and all
        // digits are printed.
        Assert.Equal("999", format.Format(999));
        Assert.Equal("千", format.Format(1000));
        Assert.Equal("2万", format.Format(25000));
        Assert.Equal("3十万", format.Format(300000));
        Assert.Equal("100000000000", format.Format(1e11));
    }

    [Fact]
    public void CollectionHelperSortsFindsAndSelects()
    {
        var items = new[] { "ccc", "a", "bb" };
        // OrderBy and OrderByDescending sort the array in place by the key.
        CollectionHelper.OrderBy(items, s => s.Length);
        Assert.Equal(new[] { "a", "bb", "ccc" }, items);
        CollectionHelper.OrderByDescending(items, s => s.Length);
        Assert.Equal(new[] { "ccc", "bb", "a" }, items);
        Assert.Equal("bb", CollectionHelper.Find(items, s => s.Length < 3));
        Assert.Equal(new[] { "bb", "a" }, CollectionHelper.FindAll(items, s => s.Length < 3));
        // FindAll keeps matches in array order, and returns null rather than an empty list when
        // nothing matches.
        Assert.Null(CollectionHelper.FindAll(items, s => s.Length > 3));
        Assert.Equal(new[] { 3, 2, 1 }, CollectionHelper.Select(items, s => s.Length));
        Assert.Equal(new[] { "bb" }, items.GetRange(1, 1));
        // Each pair of hex digits becomes one byte: 0a is 10 and ff is 255.
        Assert.Equal(new byte[] { 10, 255 }, "0aff".HexToBytes());
        // Values are distinct and drawn from the inclusive range, so 4..6 with count 3 yields all
        // three values. Asking for 4 values from 4..6 throws.
        Assert.Equal(new[] { 4, 5, 6 }, CollectionHelper.GetRandomArray(4, 6, 3).OrderBy(i => i));
        Assert.Throws<Exception>(() => CollectionHelper.GetRandomArray(4, 6, 4));
    }

    [Fact]
    public void ClassValueCopierCopiesOnlySameNamedMembersOfTheSameType()
    {
        var source = new TkSource { level = 2, name = "cat", size = 9, Title = "pet", Code = "x" };
        var target = new TkTarget();
        // Three members are copied: level, name and Title. size has a different type, and the
        // target's Code has no setter.
        Assert.Equal(3, ClassValueCopier.Copy(target, source));
        Assert.Equal((2, "cat", 0, "pet"), (target.level, target.name, target.size, target.Title));

        var other = new TkTarget();
        // The exclusion list skips name, so two members are copied and name stays null. A null
        // target copies nothing.
        Assert.Equal(2, other.CopyValueFrom(source, new[] { "name" }));
        Assert.Null(other.name);
        Assert.Equal(0, ClassValueCopier.Copy(null, source));
    }

    [Fact]
    public void DictionaryExtensionCreatesOnceReplacesAndRemovesSafely()
    {
        var lists = new Dictionary<string, List<int>>();
        // GetObject creates the list on first use and returns the same list afterwards, so both
        // adds land in it.
        lists.GetObject("a").Add(1);
        lists.GetObject("a").Add(2);
        Assert.Equal(new[] { 1, 2 }, lists.TryGet("a"));
        // AddValue replaces the stored value, here with null, without removing the key.
        lists.AddValue("a", null);
        Assert.Null(lists["a"]);
        Assert.True(lists.TryRemove("a"));
        Assert.False(lists.TryRemove("a"));
        // When the Hashtable value has another type, TryGet<int> gives the default 0.
        Assert.Equal(0, new Hashtable { ["n"] = "text" }.TryGet<int>("n"));
    }

    [Fact]
    public void FilesAreCollectedInPathOrderAndFoundWithoutExcludedFolders()
    {
        var dir = Folder("files");
        foreach (var name in new[] { "b.png", "z.txt", "a.txt", "sub/c.png", "skip/d.png" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, name)));
            File.WriteAllText(Path.Combine(dir, name), name);
        }
        var info = new DirectoryInfo(dir);
        // CollectFiles lists files recursively, sorted by path. FindFiles matches by extension and
        // skips folders named in the exclusion list regardless of case.
        Assert.Equal(new[] { "a.txt", "b.png", "skip/d.png", "sub/c.png", "z.txt" },
            info.CollectFiles().Select(f => Path.GetRelativePath(dir, f.FullName).Replace('\\', '/')));
        Assert.Equal(new[] { "b.png", "c.png" }, info.FindFiles(".png", new[] { "SKIP" }).Select(f => f.Name).OrderBy(n => n));
    }

    [Fact]
    public void ScaleTextureSamplesTheSourceAtTheNewSize()
    {
        Color red = new Color(1, 0, 0, 1), blue = new Color(0, 0, 1, 1);
        var source = new Texture2D(2, 1, TextureFormat.RGB24, false);
        source.SetPixel(0, 0, red);
        source.SetPixel(1, 0, blue);
        // A factor of 2 doubles both sides and keeps the format, so 2x1 becomes 4x2, with red on
        // the left half and blue on the right. The two-int overload sets an exact size.
        var scaled = source.ScaleTexture(2f);
        Assert.Equal((4, 2, TextureFormat.RGB24), (scaled.width, scaled.height, scaled.format));
        Assert.Equal(red, scaled.GetPixel(0, 1));
        Assert.Equal(blue, scaled.GetPixel(3, 0));
        Assert.Equal((3, 5), (source.ScaleTexture(3, 5).width, source.ScaleTexture(3, 5).height));
    }

    [Fact]
    public void AddEventTriggerEventKeepsOneEntryPerEventType()
    {
        TestWorld.Ensure();
        var image = new GameObject("tk trigger", typeof(RectTransform)).AddComponent<Image>();
        try
        {
            var calls = new List<string>();
            // A second add for the same event type replaces that entry's listeners, unless the
            // last argument is false, which appends. PointerDown gets its own entry, so there are
            // two entries and a click runs "second" and then "third".
            image.AddEventTriggerEvent(EventTriggerType.PointerClick, e => calls.Add("first"));
            image.AddEventTriggerEvent(EventTriggerType.PointerClick, e => calls.Add("second"));
            image.AddEventTriggerEvent(EventTriggerType.PointerClick, e => calls.Add("third"), false);
            image.AddEventTriggerEvent(EventTriggerType.PointerDown, e => calls.Add("down"));
            Assert.Equal(2, image.GetComponent<EventTrigger>().triggers.Count);
            Assert.True(EventSystem.Click(image.gameObject));
            Assert.Equal(new[] { "second", "third" }, calls);
        }
        finally { DestroyImmediate(image.gameObject); }
    }

    [Fact]
    public void DeltaAngleGivesTheShortestTurn()
    {
        // The result is a minus b wrapped to the shortest turn. For example, 10-350 = -340 wraps
        // to 20, and -450-0 wraps to -90.
        Assert.Equal(20f, ExtentionMath.DeltaAngle(10, 350));
        Assert.Equal(-20f, ExtentionMath.DeltaAngle(350, 10));
        Assert.Equal(-90f, ExtentionMath.DeltaAngle(-450, 0));
    }

    // ---- the logs ----

    [Fact]
    public void LogMgrAppendsTimedLinesToOperLog()
    {
        var dir = Folder("operlog");
        var old = Environment.CurrentDirectory;
        string line = "toolkit " + Guid.NewGuid().ToString("N");
        try
        {
            // WriteLog writes OperLog.txt in the current directory, so the directory is switched
            // only around the call. The file is then polled with ReadWrite sharing because the
            // write may finish later.
            Environment.CurrentDirectory = dir;
            LogMgr.WriteLog(line);
        }
        finally { Environment.CurrentDirectory = old; }
        string text = "";
        Assert.True(SpinWait.SpinUntil(() =>
        {
            using (var s = new FileStream(Path.Combine(dir, "OperLog.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                text = new StreamReader(s).ReadToEnd();
            return text.Contains(line);
        }, 5000), text);
        // Each line starts with a bracketed timestamp to the millisecond, followed by four spaces
        // and then the text.
        Assert.Matches(@"\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}\]    " + line, text);
    }

    [Fact]
    public void FileHelperKeepsTheFolderAtTenFiles()
    {
        var dir = Folder("logs");
        // There are twelve old logs plus the new one, and creating the writer trims the folder to
        // ten files.
        for (int i = 0; i < 12; i++) File.WriteAllText(Path.Combine(dir, i.ToString("00") + ".log"), "old");
        using (var writer = FileHelper.CreatWriter(Path.Combine(dir, "new.log"), out var stream))
        {
            writer.Write("new");
        }
        Assert.Equal(10, Directory.GetFiles(dir).Length);
        Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "new.log")));
        // A log of the same name with longer text is replaced, not overwritten from its start.
        var again = Path.Combine(Folder("logs again"), "new.log");
        // The new writer truncates, so shorter text written over a longer file leaves only the new
        // text.
        File.WriteAllText(again, "an older, longer log");
        using (var writer = FileHelper.CreatWriter(again, out var stream)) writer.Write("new");
        Assert.Equal("new", File.ReadAllText(again));
    }
}
