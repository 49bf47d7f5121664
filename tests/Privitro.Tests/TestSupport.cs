/*
 * Shared test helpers. Before any test runs, LocalApplicationData is pointed at a fresh temporary
 * folder, and each test can wipe the app's folder inside it. Pack builds a valid character pack
 * ZIP in memory, and its callbacks let a test break one rule at a time. WaitUntil polls a
 * condition against a deadline. FakeLidPlatform holds lid values in memory and can fail one named
 * write once.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using Privitro.Core;
using Xunit;

// The services keep their files under one LocalApplicationData, so tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Privitro.Tests;

internal static class TestSupport
{
    /// <summary>
    /// A module initializer runs before any test code in the assembly, so every service built by a
    /// test sees the temporary folder. Each run gets its own new subfolder.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryLocalAppData()
    {
        // .NET reads LocalApplicationData from XDG_DATA_HOME here.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("privitro-tests-").FullName);
    }

    /// <summary>
    /// Computed on each access, so it follows the redirected data folder.
    /// </summary>
    public static string PrivitroFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Privitro");

    public static void ResetPrivitroFolder()
    {
        // Does nothing when the folder does not exist yet.
        if (Directory.Exists(PrivitroFolder))
        {
            Directory.Delete(PrivitroFolder, recursive: true);
        }
    }

    public static byte[] Png => [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13];

    /// <summary>
    /// A valid character pack ZIP; the callbacks break one rule at a time.
    /// </summary>
    public static byte[] Pack(
        string packId = "com.example.fox",
        string version = "1.0.0",
        Action<JsonObject>? manifest = null,
        Action<Dictionary<string, byte[]>>? entries = null)
    {
        // The file paths, frame range and canvas size here match the entries added below, so the
        // unchanged pack is consistent.
        var manifestJson = new JsonObject
        {
            ["schemaVersion"] = "1.0",
            ["packId"] = packId,
            ["displayName"] = "Fox",
            ["author"] = "Test Author",
            ["version"] = version,
            ["canvas"] = new JsonObject { ["width"] = 1600, ["height"] = 1600, ["inFrame"] = 0, ["outFrame"] = 74 },
            ["states"] = new JsonObject
            {
                ["sleepy"] = new JsonObject { ["file"] = "animations/sleepy.json", ["fps"] = 30 },
                ["awake"] = new JsonObject { ["file"] = "animations/awake.json", ["fps"] = 30 },
                ["alwaysOn"] = new JsonObject { ["file"] = "animations/always-on.json", ["fps"] = 90 },
            },
            ["menuBar"] = new JsonObject { ["sleepy"] = "system:zzz", ["awake"] = "menubar/awake.png", ["alwaysOn"] = "menubar/always-on.png" },
            ["previews"] = new JsonObject
            {
                ["options"] = "previews/character-options.png",
                ["selected"] = "previews/selected-character.png",
                ["states"] = "previews/state-sheet.png",
            },
            ["palette"] = new JsonArray("#FFAA00", "#112233"),
            ["safety"] = new JsonObject { ["externalAssets"] = false, ["expressions"] = false, ["fonts"] = false, ["scripts"] = false, ["urls"] = false },
        };
        // Runs after the defaults are set and before serialization, so it can change, add or
        // remove any field.
        manifest?.Invoke(manifestJson);
        var files = new Dictionary<string, byte[]>
        {
            ["manifest.json"] = Encoding.UTF8.GetBytes(manifestJson.ToJsonString()),
            ["animations/sleepy.json"] = Animation(30),
            ["animations/awake.json"] = Animation(30),
            ["animations/always-on.json"] = Animation(90),
            ["menubar/awake.png"] = Png,
            ["menubar/always-on.png"] = Png,
            ["previews/character-options.png"] = Png,
            ["previews/selected-character.png"] = Png,
            ["previews/state-sheet.png"] = Png,
        };
        // The manifest is already serialized at this point, so this callback can replace its bytes
        // or drop or add files.
        entries?.Invoke(files);

        using var stream = new MemoryStream();
        // The archive must be disposed before ToArray, because the ZIP central directory is
        // written on dispose. ToArray still works on the closed MemoryStream.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in files)
            {
                // Each entry stream is closed before the next CreateEntry, because Create mode
                // allows only one open entry stream at a time.
                using var entry = archive.CreateEntry(name).Open();
                entry.Write(content);
            }
        }

        return stream.ToArray();
    }

    /// <summary>
    /// The doubled dollar sign makes single braces literal, so only the double-braced parts are
    /// filled in. For example, Animation(90) yields "fr":90, which matches the alwaysOn fps in the
    /// default manifest.
    /// </summary>
    public static byte[] Animation(int fps, string layers = """[{"ty":4,"ks":{}}]""")
    {
        return Encoding.UTF8.GetBytes($$"""{"w":1600,"h":1600,"ip":0,"op":74,"fr":{{fps}},"layers":{{layers}}}""");
    }

    public static void WaitUntil(Func<bool> condition)
    {
        // Polls every 20 ms and fails through an assertion once 15 seconds have passed.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting.");
            Thread.Sleep(20);
        }
    }
}

/// <summary>
/// Stands in for the Windows power scheme: one active scheme whose lid-close values live here.
/// </summary>
internal sealed class FakeLidPlatform : IPowerSchemeLidPolicyPlatform
{
    public Guid SchemeId { get; } = Guid.NewGuid();
    public uint Ac { get; set; } = 1;
    public uint Dc { get; set; } = 1;
    /// <summary>
    /// Counts only successful writes; a write failed through FailNext is not counted.
    /// </summary>
    public int Writes { get; private set; }
    /// <summary>
    /// Holds the name of a write method, such as "WriteAc". The next call to that method fails with
    /// access denied and clears this property, so only one call fails.
    /// </summary>
    public string? FailNext { get; set; }

    public PowerPolicyOperationResult ReadActive(out PowerSchemeLidPolicy policy) => Read(SchemeId, out policy);

    public PowerPolicyOperationResult Read(Guid schemeId, out PowerSchemeLidPolicy policy)
    {
        // Echoes back whatever scheme id is asked for, with the current values.
        policy = new PowerSchemeLidPolicy(schemeId, Ac, Dc);
        return PowerPolicyOperationResult.Completed("read");
    }

    public PowerPolicyOperationResult WriteAc(Guid schemeId, uint value) => Write(nameof(WriteAc), () => Ac = value);

    public PowerPolicyOperationResult WriteDc(Guid schemeId, uint value) => Write(nameof(WriteDc), () => Dc = value);

    /// <summary>
    /// Changes nothing, but it still counts as a write and can be made to fail.
    /// </summary>
    public PowerPolicyOperationResult ApplyActiveScheme(Guid schemeId) => Write(nameof(ApplyActiveScheme), () => { });

    private PowerPolicyOperationResult Write(string call, Action change)
    {
        if (FailNext == call)
        {
            FailNext = null;
            return PowerPolicyOperationResult.Failed(LidPolicyOverrideCoordinator.AccessDeniedError, "Access denied.");
        }

        Writes++;
        change();
        return PowerPolicyOperationResult.Completed(call);
    }
}
