/*
 * Tests AuthService against the shared backend from TestBackend and, for the signing-key call,
 * against a bare HttpListener that captures the outgoing request. Some tests change process-wide
 * SettingsStore values (p2pDeviceId, apiBaseUrl), so the assembly turns off parallel test runs and
 * the base URL is put back afterwards.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using SolbeZa.Core;
using SolbeZa.Core.Auth;
using SolbeZa.Core.P2P;

namespace SolbeZa.Tests;

public class AuthServiceTests
{
    [Fact]
    public async Task LinkingStoresTheDeviceId()
    {
        var backend = await TestBackend.GetAsync();
        // Zeroing the stored id first means the check on LoadSession can only pass if linking
        // wrote a new id, not one left by an earlier test.
        SettingsStore.Set("p2pDeviceId", 0);

        var deviceId = await AuthService.Instance.LinkDeviceAsync(backend.Token);

        Assert.True(deviceId > 0);
        Assert.Equal(deviceId, AuthService.Instance.LoadSession().deviceId);
    }

    [Fact]
    public async Task SigningKeyRegistrationSendsTheCurrentPublicKey()
    {
        // Port 0 lets the OS pick a free port; the probe is stopped at once so the HttpListener
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/api/");
        listener.Start();
        var previous = SettingsStore.Get("apiBaseUrl");
        SettingsStore.Set("apiBaseUrl", $"http://127.0.0.1:{port}/api");
        try
        {
            // The call is started but not awaited yet; awaiting it before the listener answers
            // would hang, since nothing else replies.
            var call = AuthService.Instance.RegisterSigningKeyAsync(5, "token");
            var context = await listener.GetContextAsync();
            using var body = await JsonDocument.ParseAsync(context.Request.InputStream);
            // Closing the response sends the default 200 with an empty body, which the test
            // expects the call to accept without throwing.
            context.Response.Close();
            await call;

            Assert.Equal("/api/devices/5/p2p/signing-key", context.Request.Url!.AbsolutePath);
            Assert.Equal(P2PKeyManager.Instance.GetSigningPublicKeyHex(), body.RootElement.GetProperty("public_signature_key").GetString());
        }
        finally
        {
            SettingsStore.Set("apiBaseUrl", previous);
        }
    }

    [Fact]
    public async Task RenamingTheDeviceWithARefusedTokenThrows()
    {
        var backend = await TestBackend.GetAsync();
        var deviceId = await TestBackend.LinkDeviceAsync("windows", "PC");

        await AuthService.Instance.UpdateDeviceDisplayNameAsync(deviceId, backend.Token, "Desk PC");
        // A token the backend never issued must fail; ThrowsAsync needs exactly Exception, not a
        // subclass.
        await Assert.ThrowsAsync<Exception>(() => AuthService.Instance.UpdateDeviceDisplayNameAsync(deviceId, "expired", "Desk PC"));
    }

    [Fact]
    public async Task IceServersComeFromTheBackend()
    {
        var backend = await TestBackend.GetAsync();

        var servers = await AuthService.Instance.GetIceServersAsync(backend.Token);

        Assert.NotNull(servers);
        Assert.Equal("all", servers.IcePolicy);
        // DateTime.Parse turns a timestamp with a Z or offset into local time, so it is converted
        // back to UTC before comparing.
        Assert.True(DateTime.Parse(servers.ExpiresAt).ToUniversalTime() > DateTime.UtcNow);
    }

    [Fact]
    public async Task RefusedLoginThrowsWithTheServersDetail()
    {
        var backend = await TestBackend.GetAsync();

        var refusal = await Assert.ThrowsAsync<Exception>(() => AuthService.Instance.LoginAsync(backend.Email, "wrong password"));

        Assert.Equal("Invalid email or password", refusal.Message);
    }
}
