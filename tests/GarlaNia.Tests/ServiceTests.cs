/*
 * Exercises the node service and its Core types with no GarlaNia server. Config points at a closed
 * loopback URL, so no request leaves the machine. The port test launches the built service as a
 * process through Started. Other tests host it in-process with WebApplicationFactory, or call
 * TalroroApi, NodeStateStore and NodeHeartbeat directly. Together they cover port choice, the
 * setup page, status of an unpaired node, the Host and Origin guard, base-URL rules, and how saved
 * state on disk is written and read back.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GarlaNia.Core;
using Microsoft.AspNetCore.Mvc.Testing;

namespace GarlaNia.Tests;

/// <summary>What the service does without a GarlaNia server, and the node's on-disk rules.</summary>
public sealed class ServiceTests : IDisposable
{
    readonly DataFolder _folder = new();

    /// <summary>Nothing listens here, so no test reaches the production URL.</summary>
    readonly string _closedUrl = Started.FreeLoopbackUrl();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public async Task Start_BindsLocalPortFromConfig_ElseDefault()
    {
        var port = Started.FreePort();
        // localPort is typed object so it can be serialized as a number or a string. A free port
        // is used as given. 65536 is out of range, and the string "17873" is not a JSON number, so
        // both must fall back to 17872.
        foreach (var (localPort, expected) in new (object, int)[] { (port, port), (65536, 17872), ("17873", 17872) })
        {
            DataFolder.WriteConfig(new { apiBaseUrl = _closedUrl, localPort });
            // Started waits until the service answers on the expected port, or throws.
            using var service = await Started.ServiceAsync(expected);
        }
    }

    [Fact]
    public async Task Root_ServesSetupPage()
    {
        using var factory = new WebApplicationFactory<Program>();
        var response = await factory.CreateClient().GetAsync("/");

        Assert.Equal("text/html", response.Content.Headers.ContentType?.MediaType);
        Assert.Contains("Link an account", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Status_OfUnpairedNode_IgnoresLeftoverAccounts()
    {
        DataFolder.WriteConfig(new { apiBaseUrl = _closedUrl });
        // Leaves an account in the status file with no state file, so the node is unpaired.
        NodeStateStore.SaveStatus([new LinkedAccount("1", "Old", "old@example.com")]);
        using var factory = new WebApplicationFactory<Program>();
        var status = await factory.CreateClient().GetFromJsonAsync<JsonElement>("/api/status");

        Assert.False(status.GetProperty("paired").GetBoolean());
        // The leftover account must not be reported while the node is unpaired.
        Assert.Equal(0, status.GetProperty("accounts").GetArrayLength());
        Assert.Equal("idle", status.GetProperty("pairing").GetProperty("state").GetString());
        // The dashboard URL is the configured base URL.
        Assert.Equal(_closedUrl, status.GetProperty("dashboardUrl").GetString());
    }

    /// <summary>
    /// A foreign Host, a foreign Origin, or an Origin that is not a URL must be refused with 403. A
    /// localhost Host with a localhost Origin must pass.
    /// </summary>
    [Theory]
    [InlineData("rebind.example", null, HttpStatusCode.Forbidden)]
    [InlineData("127.0.0.1", "http://rebind.example", HttpStatusCode.Forbidden)]
    [InlineData("127.0.0.1", "not a url", HttpStatusCode.Forbidden)]
    [InlineData("localhost", "http://localhost:17872", HttpStatusCode.OK)]
    public async Task LoopbackGuard_RefusesForeignHostOrOrigin(string host, string? origin, HttpStatusCode expected)
    {
        using var factory = new WebApplicationFactory<Program>();
        var request = new HttpRequestMessage(HttpMethod.Get, "/");
        // Overrides the Host header the test client would send.
        request.Headers.Host = host;
        if (origin is not null)
        {
            request.Headers.Add("Origin", origin);
        }

        Assert.Equal(expected, (await factory.CreateClient().SendAsync(request)).StatusCode);
    }

    [Theory]
    [InlineData("""{"apiBaseUrl":"https://api.example"}""", "https://api.example")]
    [InlineData("""{"apiBaseUrl":"http://127.0.0.1:5000"}""", "http://127.0.0.1:5000")]
    [InlineData("""{"apiBaseUrl":"http://api.example"}""", TalroroApi.DefaultBaseUrl)]
    [InlineData("""{"apiBaseUrl":"api/relative"}""", TalroroApi.DefaultBaseUrl)]
    [InlineData("""{"apiBaseUrl":""", TalroroApi.DefaultBaseUrl)]
    public void ResolveBaseUrl_TakesHttpsOrLoopbackHttpOnly(string config, string expected)
    {
        // Creates the folder, which DataFolder leaves absent when it did not exist before.
        NodePaths.EnsureDataDirectory();
        File.WriteAllText(NodePaths.ConfigFile, config);

        Assert.Equal(expected, TalroroApi.ResolveBaseUrl());
    }

    [Fact]
    public void SaveState_StoresProtectedTokenOwnerOnly()
    {
        NodeStateStore.SaveState("node-1", "secret");
        var state = NodeStateStore.LoadState()!;

        Assert.Equal("secret", state.UnprotectToken());
        // The stored token form and the file mode are checked only off Windows.
        if (!OperatingSystem.IsWindows())
        {
            // Off Windows the token is stored with a "plain:" prefix, and the file mode is owner
            // read and write only.
            Assert.Equal("plain:secret", state.NodeTokenProtected);
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(NodePaths.StateFile));
        }
    }

    [Fact]
    public async Task Beat_WithUnrecoverableToken_ClearsState()
    {
        DataFolder.WriteConfig(new { apiBaseUrl = _closedUrl });
        // The token field lacks the "plain:" form that SaveState writes off Windows, so the store
        // cannot recover a token from it.
        File.WriteAllText(NodePaths.StateFile, """{"nodeId":"node-1","nodeTokenProtected":"c2VjcmV0"}""");

        // An unreadable token counts as not paired, and the beat deletes the state file.
        Assert.Equal(NodeBeatOutcome.NotPaired, await NodeHeartbeat.BeatOnceAsync(default));
        Assert.False(File.Exists(NodePaths.StateFile));
    }

    [Fact]
    public async Task Beat_WithCorruptState_IsNotPaired()
    {
        DataFolder.WriteConfig(new { apiBaseUrl = _closedUrl });
        // Unparseable JSON must also yield NotPaired instead of throwing.
        File.WriteAllText(NodePaths.StateFile, "{corrupt");

        Assert.Equal(NodeBeatOutcome.NotPaired, await NodeHeartbeat.BeatOnceAsync(default));
    }
}
