/*
 * Builds the single app instance the tests share. The constructor writes cached pet and prop lists
 * and two cache files, records every logged message, and starts ExampleApp. It then waits until
 * the parent has been told init finished and "AssetGroupChecked" has been logged. Ready resends
 * the demo data through App.Send and waits for the scene that data should produce. The static
 * helpers look up objects by name among ExampleApp.ActiveObjects, and AppCollection lets every
 * class in the "App" collection share one fixture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The app, started once per test process (AppManager.Init must run only once) through the example's
/// player, scene, placeholders and parent activity, in the test world's folders, where the persistent
/// folder holds cached lists from an earlier run and the cache a file 8 days old.
/// </summary>
public sealed class AppFixture
{
    /// <summary>
    /// The pets come in map order M02, M01, M03, so a sort by mapNumber visibly changes them to
    /// M01, M02, M03.
    /// </summary>
    public const string PetList = "[{\"petId\":2,\"petUrl\":\"pet/dog.png\",\"petLevel\":1,\"modelName\":\"Dog\",\"mapNumber\":\"M02\"}," +
        "{\"petId\":1,\"petUrl\":\"pet/cat.png\",\"petLevel\":1,\"modelName\":\"Cat\",\"mapNumber\":\"M01\"}," +
        "{\"petId\":3,\"petUrl\":\"pet/bundlepet.png\",\"petLevel\":1,\"modelName\":\"BundlePet\",\"mapNumber\":\"M03\"}]";
    /// <summary>
    /// Listed as Lamp, Table, Bowl (types 2, 1, 3), which differs from the Table, Lamp, Bowl order
    /// the app is checked to give.
    /// </summary>
    public const string PropList = "{\"allProp\":[{\"level\":2,\"name\":\"Lamp\",\"type\":\"2\",\"url\":\"prop/lamp.png\",\"mapNumber\":\"M01\"}," +
        "{\"level\":1,\"name\":\"Table\",\"type\":\"1\",\"url\":\"prop/table.png\",\"mapNumber\":\"M03\"}," +
        "{\"level\":1,\"name\":\"Bowl\",\"type\":\"3\",\"url\":\"prop/bowl.png\",\"mapNumber\":\"M01\"}]}";
    /// <summary>
    /// Two props lie on map M01 (types 3 and 2) and one on M03, so the cat's M01 map shows only
    /// slots 3 and 2.
    /// </summary>
    public const string Props = "[{\"type\":\"3\",\"url\":\"prop/bowl.png\",\"mapNumber\":\"M01\"},{\"type\":\"2\",\"url\":\"prop/lamp.png\",\"mapNumber\":\"M01\"}," +
        "{\"type\":\"1\",\"url\":\"prop/table.png\",\"mapNumber\":\"M03\"}]";
    /// <summary>
    /// The current pet is petId 1 (the cat, map M01) named Mimi; the history holds petId 3 and then
    /// petId 2.
    /// </summary>
    public const string StudentPet = "{\"petInfo\":{\"petId\":1,\"nickName\":\"Mimi\",\"petLevel\":3,\"adoptTime\":\"2024-03-01 10:00:00\"},\"prop\":" + Props +
        ",\"historyPetInfo\":[{\"petId\":3,\"nickName\":\"Bubbles\",\"petLevel\":5,\"adoptTime\":\"2023-09-01 09:00:00\"}," +
        "{\"petId\":2,\"nickName\":\"Rex\",\"petLevel\":2,\"adoptTime\":\"2023-01-15 08:30:00\"}]}";
    /// <summary>
    /// Three times, which give the three Drop objects Ready waits for.
    /// </summary>
    public const string Water = "{\"water\":[\"08:00\",\"10:30\",\"14:15\"]}";

    public readonly ExampleApp App;
    public readonly string OldCacheFile, NewCacheFile;
    /// <summary>
    /// Holds the condition text of every log message; it is locked because the threaded log event
    /// can fire off the main thread.
    /// </summary>
    readonly List<string> log = new List<string>();

    public AppFixture()
    {
        TestWorld.Ensure();
        var persistent = Application.persistentDataPath;
        File.WriteAllText(Path.Combine(persistent, "PetInfoList.json"), PetList);
        File.WriteAllText(Path.Combine(persistent, "PropList.json"), PropList);
        var cache = Directory.CreateDirectory(Path.Combine(Application.temporaryCachePath, "app")).FullName;
        File.WriteAllText(OldCacheFile = Path.Combine(cache, "old.png"), "x");
        // Dated eight days back so the app's startup cleanup removes it, while new.png, written
        // just now, must survive.
        File.SetLastWriteTime(OldCacheFile, DateTime.Now.AddDays(-8));
        File.WriteAllText(NewCacheFile = Path.Combine(cache, "new.png"), "x");
        // Subscribed before Start so the messages logged during init are caught too.
        Application.logMessageReceivedThreaded += (condition, trace, type) => { lock (log) log.Add(condition); };

        App = ExampleApp.Start(TestWorld.Folder, Application.streamingAssetsPath);
        // Allows up to 30 seconds instead of the default 10.
        Until(() => App.Parent.Calls.Contains("unityInitFinish (UI thread)") && Logged("AssetGroupChecked"), 30);
    }

    public bool Logged(string start)
    {
        lock (log) return log.Any(l => l.StartsWith(start));
    }

    /// <summary>
    /// Fails the test with "timed out" when Host.RunUntil returns false, that is, when done is
    /// still false after the given seconds.
    /// </summary>
    public static void Until(Func<bool> done, float seconds = 10) => Assert.True(Host.RunUntil(done, seconds), "timed out");

    /// <summary>The known state each test starts from: the parent's demo data, MyPet mode, the cat shown.</summary>
    public void Ready()
    {
        Host.Frame(); // this thread becomes the main thread
        App.Send("GetPetList", PetList);
        App.Send("GetPropDataList", PropList);
        App.Send("GetStudentHealthRecord", Water);
        App.Send("GetStudentPetInfo", StudentPet);
        App.Send("SetMode", "MyPet");
        // Settled means: cat cloned, nickname field showing Mimi, three drops, prop slot "2"
        // shown, and neither the history panel nor the loading icon active.
        Until(() => ExampleApp.Pet?.name == "Cat(Clone)" && Field?.text == "Mimi" && Count("Drop") == 3 && Active("2") != null
            && Active("PetInfoUI2") == null && Active("LoadingIcon") == null);
    }

    /// <summary>The index-th active object of that name, "(Clone)" ignored.</summary>
    public static GameObject Active(string name, int index = 0) =>
        ExampleApp.ActiveObjects().Where(g => g.name.Replace("(Clone)", "") == name).ElementAtOrDefault(index);

    /// <summary>
    /// Matches by prefix, so "Drop" counts Drop1, Drop2 and so on.
    /// </summary>
    public static int Count(string prefix) => ExampleApp.ActiveObjects().Count(g => g.name.StartsWith(prefix));

    /// <summary>
    /// Throws NullReferenceException when no such object is active; the sprite name is null when no
    /// sprite is set.
    /// </summary>
    public static string Sprite(string name, int index = 0) => Active(name, index).GetComponent<Image>().sprite?.name;

    public static string Text(string name) => Active(name).GetComponent<Text>().text;

    /// <summary>
    /// The first active InputField, or null when none is shown, as in history mode.
    /// </summary>
    public static InputField Field => ExampleApp.ActiveObjects().Select(g => g.GetComponent<InputField>()).FirstOrDefault(f => f != null);

    /// <summary>
    /// Toast texts in the order ActiveObjects yields them, which the tests treat as the order
    /// shown.
    /// </summary>
    public static string[] Toasts() =>
        ExampleApp.ActiveObjects().Where(g => g.name == "Text" && g.transform.parent.name == "Toast(Clone)").Select(g => g.GetComponent<Text>().text).ToArray();

    /// <summary>Presses back until no toast is shown.</summary>
    public void CloseToasts()
    {
        // At most 20 presses, so a back button that never closes a toast ends in the failing
        // Assert.Empty rather than a hang.
        for (int i = 0; i < 20 && Toasts().Length > 0; i++) App.Button("Cancel");
        Assert.Empty(Toasts());
    }
}

[CollectionDefinition("App")]
public class AppCollection : ICollectionFixture<AppFixture> { }
