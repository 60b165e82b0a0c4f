using System.IO;
using UnityEngine;

/// <summary>
/// The one world of the test process: reset once, on first use, with its own player folders. Tests
/// that run frames share it, as the scripts' static state is shared too.
/// </summary>
public static class TestWorld
{
    static bool ready;

    public static string Folder { get; } = Path.Combine(Path.GetTempPath(), "childapp-tests-" + System.Guid.NewGuid().ToString("N"));

    public static void Ensure()
    {
        if (ready) return;
        ready = true;
        Host.Reset();
        Application.persistentDataPath = Directory.CreateDirectory(Path.Combine(Folder, "persistent")).FullName;
        Application.temporaryCachePath = Directory.CreateDirectory(Path.Combine(Folder, "cache")).FullName;
        Application.streamingAssetsPath = Directory.CreateDirectory(Path.Combine(Folder, "streaming")).FullName;
    }
}
