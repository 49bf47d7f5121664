using System.Net;
using System.Net.Sockets;
using Privitro.AccountServer;
using Privitro.Core;
using Privitro.Windows.Services;
using Xunit;

namespace Privitro.Tests;

/// <summary>
/// AccountLinkService with the real store and installer, against the stand-in account server.
/// </summary>
public sealed class AccountLinkServiceTests : IDisposable
{
    private static readonly HttpClient Browser = new();

    private readonly string _servedFolder = Directory.CreateTempSubdirectory("served-").FullName;
    private readonly Uri _address = new($"http://127.0.0.1:{FreePort()}/");
    private readonly StandInAccountServer _server;
    private readonly CharacterPackStore _store;

    public AccountLinkServiceTests()
    {
        TestSupport.ResetPrivitroFolder();
        _server = new StandInAccountServer(_address, _servedFolder);
        _server.Start();
        _store = new CharacterPackStore(new UserPreferencesService());
    }

    public void Dispose()
    {
        _server.Dispose();
    }

    [Fact]
    public async Task LinkedAccountSyncsSelectsOpensTheMarketplaceAndUnlinks()
    {
        File.WriteAllBytes(Path.Combine(_servedFolder, "fox.zip"), TestSupport.Pack());
        _server.SelectedPackId = "com.example.fox";
        var service = await LinkedService();

        Assert.True(service.IsConnected);
        Assert.False(service.CharacterStatusIsError);
        Assert.Equal("com.example.fox", Assert.Single(_store.InstalledCharacters).PackId);
        Assert.Equal("com.example.fox", _store.ActiveCharacter.Id);
        // A second service over the same store and address reports linked, so the link is kept
        // beyond the instance that made it.
        Assert.True(NewService().IsLinked);

        // Choosing the default id is sent to the server and also makes the store's active
        // character a built-in one.
        await service.SelectCharacterAsync(CharacterPackArchiveInstaller.DefaultPackId);
        Assert.Equal(CharacterPackArchiveInstaller.DefaultPackId, _server.SelectedPackId);
        Assert.False(_store.ActiveCharacter.IsCustom);

        var marketplace = await service.CreateMarketplaceUrlAsync();
        Assert.Equal(_address.Authority, marketplace.Authority);

        await service.UnlinkAsync();
        Assert.False(service.IsLinked);
        Assert.False(NewService().IsLinked);
    }

    [Fact]
    public async Task MarketplaceIsRefusedWhileNotLinked()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => NewService().CreateMarketplaceUrlAsync());
    }

    [Fact]
    public async Task ServedPackThatFailsTheInstallerEndsTheSyncWithAnError()
    {
        // GIF header bytes in place of the PNG preview make the installer refuse the served pack,
        // so nothing is installed.
        File.WriteAllBytes(
            Path.Combine(_servedFolder, "broken.zip"),
            TestSupport.Pack(entries: files => files["previews/state-sheet.png"] = "GIF89a"u8.ToArray()));

        var service = await LinkedService();

        Assert.True(service.CharacterStatusIsError);
        Assert.Contains("invalid PNG", service.CharacterStatusMessage);
        Assert.Empty(_store.InstalledCharacters);
    }

    [Fact]
    public async Task LinkingWithTheServerUnreachableEndsNotLinkedWithAMessage()
    {
        // A second free port with no server listening, and a page opener that does nothing.
        var service = new AccountLinkService(new Uri($"http://127.0.0.1:{FreePort()}/"), _store, _ => { });

        await service.BeginLinkAsync();

        Assert.False(service.IsLinked);
        Assert.False(service.IsLinking);
        Assert.Contains("could not reach", service.StatusMessage);
    }

    private AccountLinkService NewService()
    {
        // Visits the approval page as a browser would.
        return new AccountLinkService(_address, _store, uri => Browser.GetStringAsync(uri).GetAwaiter().GetResult());
    }

    private async Task<AccountLinkService> LinkedService()
    {
        var service = NewService();
        await service.BeginLinkAsync();
        // Linked alone is not enough: the wait also needs the sync finished and a status message
        // set, so the assertions see its outcome.
        TestSupport.WaitUntil(() => service.IsLinked && !service.IsCharacterSyncing && service.CharacterStatusMessage.Length > 0);
        return service;
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port, which is read back and released for the server to
        // bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
