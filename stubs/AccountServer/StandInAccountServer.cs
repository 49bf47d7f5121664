// Stand-in for the Privitro account server, which cannot be had here; its sign-in is not rebuilt.
// Approving a link request is a page visit. Link requests, links and the selection live in memory;
// the characters are the pack ZIPs of one folder, described from their own manifest.json and bytes.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Privitro.AccountServer;

public sealed class StandInAccountServer : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpListener _listener = new();
    private readonly Uri _address;
    private readonly string _packsFolder;
    // A request id maps to null while pending and to its token once approved.
    private readonly ConcurrentDictionary<string, string?> _linkRequests = new();
    private readonly ConcurrentDictionary<string, bool> _tokens = new();

    public StandInAccountServer(Uri address, string packsFolder)
    {
        _address = address;
        _packsFolder = packsFolder;
        _listener.Prefixes.Add(address.AbsoluteUri);
    }

    /// <summary>
    /// The account's chosen character, null until one is chosen.
    /// </summary>
    public string? SelectedPackId { get; set; }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                _ = Task.Run(() => Handle(context));
            }
        });
    }

    public void Dispose()
    {
        _listener.Close();
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var path = request.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            // "GET api/characters" or "GET approve": the segments after it are the route's values.
            var route = request.HttpMethod + " " + string.Join('/', path.Take(path[0] == "api" ? 2 : 1));
            switch (route)
            {
                case "POST api/link-requests" when path.Length == 2:
                    var requestId = Guid.NewGuid().ToString("N");
                    _linkRequests[requestId] = null;
                    Json(response, new { requestId, approvalUrl = new Uri(_address, "approve/" + requestId) });
                    return;
                case "GET api/link-requests" when path.Length == 3:
                    if (!_linkRequests.TryGetValue(path[2], out var token))
                    {
                        response.StatusCode = 404;
                    }
                    else
                    {
                        Json(response, token is null ? new { status = "pending" } : new { status = "approved", token });
                    }

                    return;
                case "GET approve" when path.Length == 2:
                    if (!_linkRequests.TryGetValue(path[1], out var existing) || existing is not null)
                    {
                        response.StatusCode = 404;
                        return;
                    }

                    var newToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
                    _tokens[newToken] = true;
                    _linkRequests[path[1]] = newToken;
                    Write(response, "text/html", "<!doctype html><title>Privitro</title><p>This PC is now linked to your Privitro account. You can close this page.</p>");
                    return;
            }

            var bearer = request.Headers["Authorization"];
            if (bearer is null || !bearer.StartsWith("Bearer ", StringComparison.Ordinal) || !_tokens.ContainsKey(bearer["Bearer ".Length..]))
            {
                response.StatusCode = 401;
                return;
            }

            switch (route)
            {
                case "GET api/characters" when path.Length == 2:
                    Json(response, new { selectedPackId = SelectedPackId, packs = ReadPacks().Select(pack => pack.Descriptor) });
                    return;
                case "GET api/characters" when path.Length == 4:
                    var match = ReadPacks().FirstOrDefault(pack => pack.Descriptor.PackId == path[2] && pack.Descriptor.Version == path[3]);
                    if (match is null)
                    {
                        response.StatusCode = 404;
                        return;
                    }

                    response.ContentType = "application/zip";
                    response.OutputStream.Write(File.ReadAllBytes(match.Path));
                    return;
                case "PUT api/characters" when path.Length == 3 && path[2] == "selection":
                    using (var document = JsonDocument.Parse(request.InputStream))
                    {
                        SelectedPackId = document.RootElement.GetProperty("packId").GetString();
                    }

                    response.StatusCode = 204;
                    return;
                case "POST api/marketplace-sessions" when path.Length == 2:
                    Json(response, new { url = new Uri(_address, "marketplace?session=" + Guid.NewGuid().ToString("N")) });
                    return;
                case "DELETE api/link" when path.Length == 2:
                    _tokens.TryRemove(bearer["Bearer ".Length..], out _);
                    response.StatusCode = 204;
                    return;
                default:
                    response.StatusCode = 404;
                    return;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            response.StatusCode = 400;
        }
        finally
        {
            response.Close();
        }
    }

    /// <summary>
    /// Each ZIP of the folder with a readable manifest.json, described by that manifest and by
    /// the hash and size of its bytes.
    /// </summary>
    private IEnumerable<ServedPack> ReadPacks()
    {
        foreach (var path in Directory.EnumerateFiles(_packsFolder, "*.zip").Order())
        {
            ServedPack? pack = null;
            try
            {
                var bytes = File.ReadAllBytes(path);
                using var archive = new ZipArchive(new MemoryStream(bytes));
                var entry = archive.Entries.Single(entry => entry.Name == "manifest.json");
                using var manifest = JsonDocument.Parse(entry.Open());
                var root = manifest.RootElement;
                pack = new ServedPack(
                    path,
                    new PackDescriptor(
                        root.GetProperty("packId").GetString()!,
                        root.GetProperty("version").GetString()!,
                        root.GetProperty("displayName").GetString()!,
                        Convert.ToHexStringLower(SHA256.HashData(bytes)),
                        bytes.Length));
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or JsonException or KeyNotFoundException)
            {
                Console.Error.WriteLine($"Skipping {path}: {ex.Message}");
            }

            if (pack is not null)
            {
                yield return pack;
            }
        }
    }

    private static void Json(HttpListenerResponse response, object value)
    {
        Write(response, "application/json", JsonSerializer.Serialize(value, JsonOptions));
    }

    private static void Write(HttpListenerResponse response, string contentType, string body)
    {
        response.ContentType = contentType + "; charset=utf-8";
        response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
    }

    private sealed record PackDescriptor(string PackId, string Version, string DisplayName, string Sha256, long ArchiveBytes);

    private sealed record ServedPack(string Path, PackDescriptor Descriptor);
}
