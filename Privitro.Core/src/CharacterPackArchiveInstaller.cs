/*
 * Validates character-pack ZIP archives held in memory, installs them into a per-pack, per-version
 * directory tree, and lists the installed packs. Inspect and Install run the same checks: size
 * limits, a safe and exact file layout, a strict manifest, animation JSON rules and PNG
 * signatures. Inspect returns a descriptor holding the manifest identity, a SHA-256 digest and the
 * byte count. Install takes such a descriptor and rejects any archive whose bytes or manifest no
 * longer match it, then swaps the extracted files into place through staging directories.
 * LoadInstalled reads back the metadata file that Install writes and keeps the highest version of
 * each pack.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Privitro.Core;

public static partial class CharacterPackArchiveInstaller
{
    /// <summary>
    /// Limit on the compressed archive size that ValidateArchiveSize enforces before anything is
    /// opened.
    /// </summary>
    public const int MaximumArchiveBytes = 5 * 1024 * 1024;
    /// <summary>
    /// Cap on the summed uncompressed entry lengths across the whole archive, checked in
    /// InspectLayout.
    /// </summary>
    public const long MaximumExpandedBytes = 10 * 1024 * 1024;
    /// <summary>
    /// Per-file cap on the declared uncompressed size of each animation JSON entry.
    /// </summary>
    public const int MaximumAnimationBytes = 500 * 1024;

    public const string DefaultPackId = "com.ralrilio.default";

    /// <summary>
    /// Written into each installed version directory by Install; LoadInstalled treats a version
    /// directory without a readable copy as not installed.
    /// </summary>
    private const string MetadataFileName = "privitro-install.json";
    /// <summary>
    /// The exact set of paths, relative to the manifest's folder, that an archive must contain:
    /// InspectLayout rejects both missing and extra files. The PNG loops and LoadInstalled's
    /// completeness check also derive from this set.
    /// </summary>
    private static readonly HashSet<string> RequiredPaths = new(StringComparer.Ordinal)
    {
        "manifest.json",
        "animations/sleepy.json",
        "animations/awake.json",
        "animations/always-on.json",
        "menubar/awake.png",
        "menubar/always-on.png",
        "previews/character-options.png",
        "previews/selected-character.png",
        "previews/state-sheet.png",
    };

    /// <summary>
    /// Compared against the first bytes of every PNG entry by ValidatePng.
    /// </summary>
    private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];
    /// <summary>
    /// Shared by manifest deserialization and by both writing and reading the install metadata, so
    /// the JSON keys are camelCase (for example alwaysOn maps to AlwaysOn). Property names are
    /// matched case-sensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Performs every content check without writing to disk. The digest and length it returns are
    /// what Install later compares against the downloaded bytes.
    /// </summary>
    public static CharacterPackDescriptor Inspect(byte[] archiveData)
    {
        ArgumentNullException.ThrowIfNull(archiveData);
        ValidateArchiveSize(archiveData.Length);

        using var archive = OpenArchive(archiveData);
        var layout = InspectLayout(archive);
        var manifest = ReadAndValidateManifest(layout.ManifestEntry);
        ValidateAnimation(layout.Entry("animations/sleepy.json"), 30, "Sleepy animation");
        ValidateAnimation(layout.Entry("animations/awake.json"), 30, "Awake animation");
        ValidateAnimation(layout.Entry("animations/always-on.json"), 90, "Always On animation");
        // Only the six .png entries in RequiredPaths are selected, and ValidatePng checks just
        // their leading signature bytes.
        foreach (var path in RequiredPaths.Where(path => path.EndsWith(".png", StringComparison.Ordinal)))
        {
            ValidatePng(layout.Entry(path));
        }

        return new CharacterPackDescriptor(
            manifest.PackId,
            manifest.Version,
            manifest.DisplayName,
            HexDigest(archiveData),
            archiveData.Length);
    }

    /// <summary>
    /// Re-runs every Inspect check on the supplied bytes, so the descriptor alone is never relied
    /// on. The order is: descriptor sanity, size, digest, manifest identity, content checks. Only
    /// then is the disk touched.
    /// </summary>
    public static InstalledCharacterPack Install(
        byte[] archiveData,
        CharacterPackDescriptor descriptor,
        string characterPacksDirectory)
    {
        ArgumentNullException.ThrowIfNull(archiveData);
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentException.ThrowIfNullOrWhiteSpace(characterPacksDirectory);

        ValidateArchiveSize(archiveData.Length);
        // The pack id and version become directory names, so they are checked here as well as in
        // the manifest.
        if (!IsSafePackId(descriptor.PackId) || !IsSafeVersion(descriptor.Version))
        {
            throw new InvalidDataException("The character has an unsafe identifier or version.");
        }

        if (descriptor.ArchiveBytes != archiveData.Length)
        {
            throw new InvalidDataException("The character ZIP size changed while it was downloading.");
        }

        var digest = HexDigest(archiveData);
        // The case-insensitive comparison accepts a digest in upper- or lowercase hex, while
        // HexDigest itself produces lowercase.
        if (!string.Equals(digest, descriptor.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The character ZIP changed while it was downloading.");
        }

        using var archive = OpenArchive(archiveData);
        var layout = InspectLayout(archive);
        var manifest = ReadAndValidateManifest(layout.ManifestEntry);
        if (!string.Equals(manifest.PackId, descriptor.PackId, StringComparison.Ordinal) ||
            !string.Equals(manifest.Version, descriptor.Version, StringComparison.Ordinal) ||
            !string.Equals(manifest.DisplayName, descriptor.DisplayName, StringComparison.Ordinal))
        {
            throw new InvalidDataException("manifest.json does not match the downloaded character.");
        }

        ValidateAnimation(layout.Entry("animations/sleepy.json"), 30, "Sleepy animation");
        ValidateAnimation(layout.Entry("animations/awake.json"), 30, "Awake animation");
        ValidateAnimation(layout.Entry("animations/always-on.json"), 90, "Always On animation");
        foreach (var path in RequiredPaths.Where(path => path.EndsWith(".png", StringComparison.Ordinal)))
        {
            ValidatePng(layout.Entry(path));
        }

        // Final layout is <characterPacksDirectory>/<packId>/<version>. Both staging names start
        // with a dot, which makes LoadInstalled skip them while they exist.
        Directory.CreateDirectory(characterPacksDirectory);
        var packDirectory = Path.Combine(characterPacksDirectory, manifest.PackId);
        Directory.CreateDirectory(packDirectory);

        var destination = Path.Combine(packDirectory, manifest.Version);
        var staging = Path.Combine(packDirectory, $".incoming-{Guid.NewGuid():N}");
        var previousDestination = Path.Combine(packDirectory, $".previous-{Guid.NewGuid():N}");
        Directory.CreateDirectory(staging);
        try
        {
            // All files are extracted and the metadata is written into staging first. The visible
            // version directory therefore never holds a partial copy.
            ExtractValidatedFiles(layout, staging);
            var metadata = new InstalledMetadata(manifest.PackId, manifest.Version, manifest.DisplayName, manifest.Author, digest);
            File.WriteAllText(Path.Combine(staging, MetadataFileName), JsonSerializer.Serialize(metadata, JsonOptions));

            // Reinstalling the same version moves the existing copy aside rather than deleting it,
            // so it can be restored if the next move fails.
            if (Directory.Exists(destination))
            {
                Directory.Move(destination, previousDestination);
            }

            try
            {
                Directory.Move(staging, destination);
            }
            catch
            {
                // Puts the old copy back only when the new one did not land; the exception is then
                // rethrown to the outer handler.
                if (Directory.Exists(previousDestination) && !Directory.Exists(destination))
                {
                    Directory.Move(previousDestination, destination);
                }

                throw;
            }

            if (Directory.Exists(previousDestination))
            {
                Directory.Delete(previousDestination, recursive: true);
            }
        }
        catch
        {
            // Removes the staging directory on any failure, including validation or extraction
            // errors. After a successful move, staging no longer exists and nothing is deleted.
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }

            throw;
        }

        return new InstalledCharacterPack(
            manifest.PackId,
            manifest.Version,
            manifest.DisplayName,
            manifest.Author,
            digest,
            destination);
    }

    /// <summary>
    /// Returns an empty list when the root is missing or unreadable. Unreadable pack folders and
    /// bad version folders are skipped silently rather than failing the whole listing.
    /// </summary>
    public static IReadOnlyList<InstalledCharacterPack> LoadInstalled(string characterPacksDirectory)
    {
        if (!Directory.Exists(characterPacksDirectory))
        {
            return [];
        }

        string[] packDirectories;
        try
        {
            packDirectories = Directory.GetDirectories(characterPacksDirectory);
        }
        catch (IOException)
        {
            return [];
        }
        catch (UnauthorizedAccessException)
        {
            return [];
        }

        var installed = new List<InstalledCharacterPack>();
        foreach (var packDirectory in packDirectories)
        {
            string[] versionDirectories;
            try
            {
                versionDirectories = Directory.GetDirectories(packDirectory);
            }
            catch (IOException)
            {
                continue;
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var versionDirectory in versionDirectories)
            {
                // Dot-prefixed folders are the .incoming- and .previous- working directories that
                // Install creates.
                if (Path.GetFileName(versionDirectory).StartsWith(".", StringComparison.Ordinal))
                {
                    continue;
                }

                try
                {
                    var metadataFile = Path.Combine(versionDirectory, MetadataFileName);
                    var metadata = JsonSerializer.Deserialize<InstalledMetadata>(File.ReadAllText(metadataFile), JsonOptions);
                    // A version folder counts only when its metadata parses, its id and version
                    // pass the same safety rules as at install time, both match the folder names,
                    // and every required file exists on disk.
                    if (metadata is null ||
                        !IsSafePackId(metadata.PackId) ||
                        !IsSafeVersion(metadata.Version) ||
                        !string.Equals(Path.GetFileName(packDirectory), metadata.PackId, StringComparison.Ordinal) ||
                        !string.Equals(Path.GetFileName(versionDirectory), metadata.Version, StringComparison.Ordinal) ||
                        !RequiredPaths.All(path => File.Exists(Path.Combine(versionDirectory, PathFromArchive(path)))))
                    {
                        continue;
                    }

                    installed.Add(new InstalledCharacterPack(
                        metadata.PackId,
                        metadata.Version,
                        metadata.DisplayName,
                        metadata.Author,
                        metadata.Sha256,
                        versionDirectory));
                }
                catch (IOException)
                {
                }
                catch (JsonException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        // Keeps one entry per pack id, the highest version, and sorts by display name ignoring
        // case. VersionComponents cannot fail here because every version already passed
        // IsSafeVersion.
        return installed
            .GroupBy(pack => pack.PackId, StringComparer.Ordinal)
            .Select(group => group.MaxBy(pack => VersionComponents(pack.Version))!)
            .OrderBy(pack => pack.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Accepts 3 to 96 characters of lowercase letters and digits in segments joined by single '.'
    /// or '-'. For example "abc.def-2" passes, while "a..b", "-ab" and "Abc" fail.
    /// </summary>
    public static bool IsSafePackId(string value)
    {
        return value is { Length: >= 3 and <= 96 } && PackIdPattern().IsMatch(value);
    }

    /// <summary>
    /// Requires exactly three dot-separated numeric parts, 5 to 32 characters long. The TryParse
    /// step also rejects parts that overflow int: "2147483648.0.0" matches the pattern but fails
    /// here, which keeps VersionComponents from throwing later.
    /// </summary>
    public static bool IsSafeVersion(string value)
    {
        return value is { Length: >= 5 and <= 32 } && VersionPattern().IsMatch(value) &&
            value.Split('.').All(part => int.TryParse(part, out _));
    }

    /// <summary>
    /// Rejects empty archives as well as oversized ones.
    /// </summary>
    private static void ValidateArchiveSize(long archiveBytes)
    {
        if (archiveBytes <= 0 || archiveBytes > MaximumArchiveBytes)
        {
            throw new InvalidDataException("The character ZIP must be no larger than 5 MB.");
        }
    }

    /// <summary>
    /// The stream is read-only over the caller's array. A malformed ZIP surfaces as a single,
    /// uniform InvalidDataException message.
    /// </summary>
    private static ZipArchive OpenArchive(byte[] archiveData)
    {
        try
        {
            return new ZipArchive(new MemoryStream(archiveData, writable: false), ZipArchiveMode.Read);
        }
        catch (InvalidDataException)
        {
            throw new InvalidDataException("The character ZIP could not be opened.");
        }
    }

    /// <summary>
    /// Builds the relative-path map that the later steps use, after rejecting unsafe entries and
    /// size overruns.
    /// </summary>
    private static ArchiveLayout InspectLayout(ZipArchive archive)
    {
        // Entries with an empty Name are directory entries. They are dropped, so they count
        // neither toward size nor toward the exact file set.
        var entries = archive.Entries.Where(entry => !string.IsNullOrEmpty(entry.Name)).ToArray();
        if (entries.Any(IsSymlink) || entries.Any(entry => !IsSafeArchivePath(entry.FullName)))
        {
            throw new InvalidDataException("The character ZIP contains an unsafe file path.");
        }

        long expandedBytes = 0;
        foreach (var entry in entries)
        {
            // Comparing against the remaining budget instead of adding first means the running sum
            // cannot overflow. For example, with 9 MB already counted, a 2 MB entry fails because
            // 2 MB > 10 MB - 9 MB.
            if (entry.Length > MaximumExpandedBytes - expandedBytes)
            {
                throw new InvalidDataException("The character ZIP expands beyond 10 MB.");
            }

            expandedBytes += entry.Length;
        }

        if (expandedBytes > MaximumExpandedBytes)
        {
            throw new InvalidDataException("The character ZIP expands beyond 10 MB.");
        }

        // The manifest may sit at the archive root or inside a folder, but only one may exist
        // anywhere. A second manifest in a subfolder therefore rejects the archive.
        var manifests = entries.Where(entry =>
            string.Equals(entry.FullName, "manifest.json", StringComparison.Ordinal) ||
            entry.FullName.EndsWith("/manifest.json", StringComparison.Ordinal)).ToArray();
        if (manifests.Length != 1)
        {
            throw new InvalidDataException("The character ZIP must contain exactly one manifest.json.");
        }

        // The manifest's folder becomes the root for every other path. For "pack/manifest.json"
        // the root is "pack/", so "pack/menubar/awake.png" maps to "menubar/awake.png". A
        // top-level manifest gives an empty root.
        var root = manifests[0].FullName[..^"manifest.json".Length];
        var byRelativePath = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // Any file outside the manifest's folder is rejected rather than ignored.
            if (!entry.FullName.StartsWith(root, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The character ZIP has missing or unexpected files.");
            }

            var relative = entry.FullName[root.Length..];
            // TryAdd fails on a repeated full name, so an archive that holds the same path twice
            // is rejected.
            if (string.IsNullOrEmpty(relative) || !byRelativePath.TryAdd(relative, entry))
            {
                throw new InvalidDataException("The character ZIP has duplicate or unexpected files.");
            }
        }

        // Set equality enforces both directions: nothing in RequiredPaths missing, and nothing
        // extra present.
        if (!byRelativePath.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(RequiredPaths))
        {
            throw new InvalidDataException("The character ZIP has missing or unexpected files.");
        }

        return new ArchiveLayout(manifests[0], byRelativePath);
    }

    /// <summary>
    /// Validates in two layers. First, the exact key sets at each object level; then fixed values
    /// compared through record equality.
    /// </summary>
    private static CharacterManifest ReadAndValidateManifest(ZipArchiveEntry entry)
    {
        // Uses the entry's declared uncompressed length; the manifest must be between 1 byte and
        // 64 KB.
        if (entry.Length is <= 0 or > 64 * 1024)
        {
            throw new InvalidDataException("manifest.json has an unsupported size.");
        }

        using var document = ReadJson(entry);
        var root = document.RootElement;
        // Each object must have exactly these keys, in any order, so unknown or missing properties
        // fail before deserialization. The palette array and the safety booleans are checked after
        // deserialization.
        RequireExactProperties(root,
            "schemaVersion", "packId", "displayName", "author", "version", "canvas", "states",
            "menuBar", "previews", "palette", "safety");
        RequireExactProperties(root.GetProperty("canvas"), "width", "height", "inFrame", "outFrame");
        RequireExactProperties(root.GetProperty("states"), "sleepy", "awake", "alwaysOn");
        RequireExactProperties(root.GetProperty("states").GetProperty("sleepy"), "file", "fps");
        RequireExactProperties(root.GetProperty("states").GetProperty("awake"), "file", "fps");
        RequireExactProperties(root.GetProperty("states").GetProperty("alwaysOn"), "file", "fps");
        RequireExactProperties(root.GetProperty("menuBar"), "sleepy", "awake", "alwaysOn");
        RequireExactProperties(root.GetProperty("previews"), "options", "selected", "states");
        RequireExactProperties(root.GetProperty("safety"), "externalAssets", "expressions", "fonts", "scripts", "urls");

        // A JSON null literal deserializes to null and is reported as an empty manifest.
        var manifest = JsonSerializer.Deserialize<CharacterManifest>(root, JsonOptions) ??
            throw new InvalidDataException("manifest.json is empty.");
        // The palette needs 1 to 12 entries, all in #RRGGBB form and distinct ignoring case, so
        // "#aabbcc" and "#AABBCC" together fail.
        var palette = manifest.Palette is { Length: >= 1 and <= 12 } values &&
            values.Distinct(StringComparer.OrdinalIgnoreCase).Count() == values.Length &&
            values.All(color => ColorPattern().IsMatch(color));
        // The != comparisons use the positional records' value equality. Every path, frame rate
        // and canvas value must equal these constants exactly, the sleepy menu-bar entry must be
        // the literal "system:zzz" rather than a file, and every safety flag must be false.
        if (manifest.SchemaVersion != "1.0" ||
            !IsSafePackId(manifest.PackId) ||
            manifest.DisplayName is not { Length: >= 1 and <= 64 } ||
            manifest.Author is not { Length: >= 1 and <= 128 } ||
            !IsSafeVersion(manifest.Version) ||
            manifest.Canvas != new CharacterCanvas(1600, 1600, 0, 74) ||
            manifest.States.Sleepy != new CharacterState("animations/sleepy.json", 30) ||
            manifest.States.Awake != new CharacterState("animations/awake.json", 30) ||
            manifest.States.AlwaysOn != new CharacterState("animations/always-on.json", 90) ||
            manifest.MenuBar != new CharacterMenuBar("system:zzz", "menubar/awake.png", "menubar/always-on.png") ||
            manifest.Previews != new CharacterPreviews("previews/character-options.png", "previews/selected-character.png", "previews/state-sheet.png") ||
            !palette ||
            manifest.Safety.ExternalAssets ||
            manifest.Safety.Expressions ||
            manifest.Safety.Fonts ||
            manifest.Safety.Scripts ||
            manifest.Safety.Urls)
        {
            throw new InvalidDataException("manifest.json does not match the Privitro character format.");
        }

        return manifest;
    }

    /// <summary>
    /// Checks fixed canvas and frame values, a non-empty layer list, absent external resources and
    /// forbidden strings. The fps argument must match the value the manifest validation demands for
    /// the same state.
    /// </summary>
    private static void ValidateAnimation(ZipArchiveEntry entry, int fps, string label)
    {
        if (entry.Length > MaximumAnimationBytes)
        {
            throw new InvalidDataException($"{label} is larger than 500 KB.");
        }

        using var document = ReadJson(entry);
        var root = document.RootElement;
        // Int returns null for a missing or non-integer property, and null never equals a number,
        // so absent keys fail. Every layer must carry "ty" equal to 4, and "fonts" must be absent
        // entirely, whereas "assets" and "chars" may be null or an empty array.
        var valid = Int(root, "w") == 1600 &&
            Int(root, "h") == 1600 &&
            Int(root, "ip") == 0 &&
            Int(root, "op") == 74 &&
            Int(root, "fr") == fps &&
            root.TryGetProperty("layers", out var layers) &&
            layers.ValueKind == JsonValueKind.Array &&
            layers.GetArrayLength() > 0 &&
            !layers.EnumerateArray().Any(layer => Int(layer, "ty") != 4) &&
            IsAbsentOrEmptyArray(root, "assets") &&
            !root.TryGetProperty("fonts", out _) &&
            IsAbsentOrEmptyArray(root, "chars") &&
            !ContainsForbiddenContent(root);
        if (!valid)
        {
            throw new InvalidDataException($"{label} failed the Privitro animation safety checks.");
        }
    }

    /// <summary>
    /// Reads only the leading bytes. A file shorter than the signature fails on the returned read
    /// count.
    /// </summary>
    private static void ValidatePng(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        Span<byte> signature = stackalloc byte[PngSignature.Length];
        if (stream.Read(signature) != signature.Length || !signature.SequenceEqual(PngSignature))
        {
            throw new InvalidDataException("The character ZIP contains an invalid PNG file.");
        }
    }

    /// <summary>
    /// Writes each entry under its relative path only. The manifest-folder prefix from the archive
    /// is dropped, so files land directly in staging.
    /// </summary>
    private static void ExtractValidatedFiles(ArchiveLayout layout, string stagingDirectory)
    {
        // The trailing separator keeps a sibling folder whose name begins with the staging name
        // from passing the prefix test.
        var root = Path.GetFullPath(stagingDirectory) + Path.DirectorySeparatorChar;
        foreach (var (relative, entry) in layout.Entries)
        {
            var destination = Path.GetFullPath(Path.Combine(stagingDirectory, PathFromArchive(relative)));
            // A second containment check on the fully resolved path, applied after InspectLayout's
            // textual path rules.
            if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The character ZIP contains an unsafe file path.");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using var input = entry.Open();
            // CreateNew throws if the file already exists, so extraction never overwrites anything
            // in the fresh staging folder.
            using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            input.CopyTo(output);
        }
    }

    /// <summary>
    /// Turns parse errors into InvalidDataException naming the entry, so callers handle one
    /// exception type. Comments and trailing commas are rejected, and nesting deeper than 128
    /// levels fails.
    /// </summary>
    private static JsonDocument ReadJson(ZipArchiveEntry entry)
    {
        try
        {
            using var stream = entry.Open();
            return JsonDocument.Parse(stream, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 128,
            });
        }
        catch (JsonException)
        {
            throw new InvalidDataException($"{entry.Name} contains invalid JSON.");
        }
    }

    /// <summary>
    /// Succeeds only for a JSON object whose set of property names equals the given set exactly.
    /// </summary>
    private static void RequireExactProperties(JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.EnumerateObject().Select(property => property.Name).ToHashSet(StringComparer.Ordinal).SetEquals(names))
        {
            throw new InvalidDataException("manifest.json has an unsupported structure.");
        }
    }

    /// <summary>
    /// Walks the whole tree. Any string that looks like an external reference fails, and so does
    /// any property named "x" whose value holds a non-blank string at any depth. A numeric "x" such
    /// as 5 passes.
    /// </summary>
    private static bool ContainsForbiddenContent(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.String => IsExternalReference(element.GetString() ?? string.Empty),
            JsonValueKind.Array => element.EnumerateArray().Any(ContainsForbiddenContent),
            JsonValueKind.Object => element.EnumerateObject().Any(property =>
                (property.NameEquals("x") && ContainsStringContent(property.Value)) || ContainsForbiddenContent(property.Value)),
            _ => false,
        };
    }

    /// <summary>
    /// True when any string anywhere below the element contains something other than whitespace.
    /// </summary>
    private static bool ContainsStringContent(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.String => !string.IsNullOrWhiteSpace(element.GetString()),
            JsonValueKind.Array => element.EnumerateArray().Any(ContainsStringContent),
            JsonValueKind.Object => element.EnumerateObject().Any(property => ContainsStringContent(property.Value)),
            _ => false,
        };
    }

    /// <summary>
    /// Flags protocol-relative and UNC-style prefixes after trimming, plus the scheme markers in
    /// ExternalReferencePattern found anywhere in the string.
    /// </summary>
    private static bool IsExternalReference(string value)
    {
        var trimmed = value.Trim();
        return trimmed.StartsWith("//", StringComparison.Ordinal) ||
            trimmed.StartsWith(@"\\", StringComparison.Ordinal) ||
            ExternalReferencePattern().IsMatch(trimmed);
    }

    /// <summary>
    /// Treats a missing property, a JSON null and [] alike; any other value, including a non-empty
    /// array or an object, fails.
    /// </summary>
    private static bool IsAbsentOrEmptyArray(JsonElement root, string name)
    {
        return !root.TryGetProperty(name, out var value) ||
            value.ValueKind == JsonValueKind.Null ||
            (value.ValueKind == JsonValueKind.Array && value.GetArrayLength() == 0);
    }

    /// <summary>
    /// Returns null when the property is missing or its value is not a JSON number that fits in
    /// Int32.
    /// </summary>
    private static int? Int(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var value) && value.TryGetInt32(out var result) ? result : null;
    }

    /// <summary>
    /// Rejects absolute paths, backslashes, NUL characters and any "." or ".." segment. For example
    /// "a/../b" fails and "a/b.json" passes.
    /// </summary>
    private static bool IsSafeArchivePath(string path)
    {
        if (string.IsNullOrEmpty(path) || path.StartsWith('/') || path.Contains('\\') || path.Contains('\0'))
        {
            return false;
        }

        return !path.Split('/').Any(component => component is "." or "..");
    }

    /// <summary>
    /// The upper 16 bits of the external attributes hold a Unix mode. With mode 0xA1FF, shifting
    /// right by 16 and masking with 0xF000 gives 0xA000, the symbolic-link file type.
    /// </summary>
    private static bool IsSymlink(ZipArchiveEntry entry)
    {
        return (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000;
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the raw archive bytes, 64 characters long.
    /// </summary>
    private static string HexDigest(byte[] data)
    {
        return Convert.ToHexStringLower(SHA256.HashData(data));
    }

    /// <summary>
    /// Converts the archive's forward-slash paths to the host separator for disk access.
    /// </summary>
    private static string PathFromArchive(string path)
    {
        return path.Replace('/', Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Compares numerically by major, then minor, then patch, so "1.10.0" ranks above "1.9.5",
    /// unlike an ordinal string comparison.
    /// </summary>
    private readonly record struct VersionKey(int Major, int Minor, int Patch) : IComparable<VersionKey>
    {
        public int CompareTo(VersionKey other)
        {
            var major = Major.CompareTo(other.Major);
            if (major != 0)
            {
                return major;
            }

            var minor = Minor.CompareTo(other.Minor);
            return minor != 0 ? minor : Patch.CompareTo(other.Patch);
        }
    }

    /// <summary>
    /// Assumes exactly three numeric parts, which IsSafeVersion guarantees for every caller shown.
    /// </summary>
    private static VersionKey VersionComponents(string version)
    {
        var parts = version.Split('.').Select(int.Parse).ToArray();
        return new VersionKey(parts[0], parts[1], parts[2]);
    }

    /// <summary>
    /// Maps each path relative to the manifest's folder to its entry. Entry throws for an unknown
    /// path, but InspectLayout has already proven that every required path exists.
    /// </summary>
    private sealed record ArchiveLayout(ZipArchiveEntry ManifestEntry, IReadOnlyDictionary<string, ZipArchiveEntry> Entries)
    {
        public ZipArchiveEntry Entry(string path) => Entries[path];
    }

    /// <summary>
    /// Serialized into MetadataFileName at install time and read back by LoadInstalled; Sha256 is
    /// the digest of the installed archive.
    /// </summary>
    private sealed record InstalledMetadata(
        string PackId,
        string Version,
        string DisplayName,
        string Author,
        string Sha256);

    /// <summary>
    /// The manifest shape deserialized after RequireExactProperties passes. The nested records give
    /// value equality for the fixed-value checks.
    /// </summary>
    private sealed record CharacterManifest(
        string SchemaVersion,
        string PackId,
        string DisplayName,
        string Author,
        string Version,
        CharacterCanvas Canvas,
        CharacterStates States,
        CharacterMenuBar MenuBar,
        CharacterPreviews Previews,
        string[] Palette,
        CharacterSafety Safety);

    private sealed record CharacterCanvas(int Width, int Height, int InFrame, int OutFrame);

    private sealed record CharacterState(string File, int Fps);

    private sealed record CharacterStates(CharacterState Sleepy, CharacterState Awake, CharacterState AlwaysOn);

    private sealed record CharacterMenuBar(string Sleepy, string Awake, string AlwaysOn);

    private sealed record CharacterPreviews(string Options, string Selected, string States);

    private sealed record CharacterSafety(
        bool ExternalAssets,
        bool Expressions,
        bool Fonts,
        bool Scripts,
        bool Urls);

    /// <summary>
    /// Lowercase alphanumeric runs separated by single dots or hyphens, anchored at both ends.
    /// </summary>
    [GeneratedRegex("^[a-z0-9]+(?:[.-][a-z0-9]+)*$", RegexOptions.CultureInvariant)]
    private static partial Regex PackIdPattern();

    /// <summary>
    /// Three digit groups joined by dots, anchored at both ends; the length and int range are
    /// checked in IsSafeVersion.
    /// </summary>
    [GeneratedRegex(@"^[0-9]+\.[0-9]+\.[0-9]+$", RegexOptions.CultureInvariant)]
    private static partial Regex VersionPattern();

    /// <summary>
    /// A '#' followed by exactly six hex digits in either case.
    /// </summary>
    [GeneratedRegex("^#[0-9A-Fa-f]{6}$", RegexOptions.CultureInvariant)]
    private static partial Regex ColorPattern();

    [GeneratedRegex("(?:https?://|data:|javascript:|vbscript:)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ExternalReferencePattern();
}
