using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using GarlaNia.Core;
using Microsoft.AspNetCore.Mvc.Testing;

namespace GarlaNia.Tests;

/// <summary>Linking, refresh and the heartbeat, against the GarlaNia server stand-in.</summary>
public sealed class LinkTests : IDisposable
{
    readonly DataFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// Posts with no body and reads the answer as JSON without checking the status code.
    /// </summary>
    static async Task<JsonElement> PostAsync(HttpClient client, string path) =>
        await (await client.PostAsync(path, null)).Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>The status once the pairing is no longer waiting.</summary>
    static async Task<JsonElement> SettledStatusAsync(HttpClient client)
    {
        // Polls 100 times at 200 ms, so a pairing gets about 20 seconds to leave "waiting" before
        // the test fails.
        for (var i = 0; i < 100; i++)
        {
            var status = await client.GetFromJsonAsync<JsonElement>("/api/status");
            if (status.GetProperty("pairing").GetProperty("state").GetString() != "waiting")
            {
                return status;
            }

            await Task.Delay(200);
        }

        throw new TimeoutException("pairing still waiting");
    }

    [Fact]
    public async Task Pair_LinksAccounts_ToOneNode()
    {
        using var stub = await Started.StubAsync("--PollIntervalSeconds", "1");
        DataFolder.WriteConfig(new { apiBaseUrl = stub.Url });
        using var factory = new WebApplicationFactory<Program>();
        var client = factory.CreateClient();
        string? nodeId = null;

        foreach (var account in new[] { "Ada", "Bob" })
        {
            var pair = await PostAsync(client, "/api/pair");
            Assert.Equal("waiting", pair.GetProperty("state").GetString());
            Assert.Equal(stub.Url + "/home/nodes", pair.GetProperty("verificationUrl").GetString());

            // Picks the first waiting pairing on the page. Only the current round's pairing is
            // listed there, since approved pairings are filtered out.
            await stub.ApproveAsync(account);
            var status = await SettledStatusAsync(client);

            Assert.Equal("success", status.GetProperty("pairing").GetProperty("state").GetString());
            Assert.True(status.GetProperty("paired").GetBoolean());
            // The first round fills nodeId; each later round must match it.
            nodeId ??= NodeStateStore.LoadState()!.NodeId;
            Assert.Equal(nodeId, NodeStateStore.LoadState()!.NodeId);
            Assert.Equal(account, status.GetProperty("accounts").EnumerateArray().Last().GetProperty("name").GetString());
        }

        Assert.Equal(["Ada", "Bob"], NodeStateStore.LoadStatus()!.Accounts.Select(a => a.Name));
    }

    [Fact]
    public async Task Pair_WithServerDown_ReportsIt()
    {
        // Nothing listens on this port, so the pair request fails to connect instead of waiting.
        DataFolder.WriteConfig(new { apiBaseUrl = Started.FreeLoopbackUrl() });
        using var factory = new WebApplicationFactory<Program>();
        var pair = await PostAsync(factory.CreateClient(), "/api/pair");

        Assert.Equal("error", pair.GetProperty("state").GetString());
        Assert.StartsWith("Could not reach GarlaNia: ", pair.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Claim_OfUnknownOrExpiredPairing()
    {
        using var stub = await Started.StubAsync("--PairingLifetime", "00:00:01");
        var api = new TalroroApi(stub.Url);
        var start = await api.StartPairingAsync("test", "Linux", null, null, default);

        Assert.Equal("not_found", (await api.ClaimPairingAsync(start.PairingId, "wrong", default))!.Status);
        await Task.Delay(1500);
        Assert.Equal("expired", (await api.ClaimPairingAsync(start.PairingId, start.DeviceCode, default))!.Status);
    }

    [Fact]
    public async Task Refresh_SavesAccounts_UntilNodeIsRemoved()
    {
        using var stub = await Started.StubAsync();
        DataFolder.WriteConfig(new { apiBaseUrl = stub.Url });
        using var factory = new WebApplicationFactory<Program>();
        var client = factory.CreateClient();
        // Links through TalroroApi and saves the state directly, so the service starts with a node
        // already paired.
        await stub.LinkAsync("Ada");

        Assert.Equal("Ok", (await PostAsync(client, "/api/refresh")).GetProperty("outcome").GetString());
        Assert.Equal("Ada", NodeStateStore.LoadStatus()!.Accounts.Single().Name);

        await stub.RemoveNodeAsync();
        Assert.Equal("Unlinked", (await PostAsync(client, "/api/refresh")).GetProperty("outcome").GetString());
        Assert.False(File.Exists(NodePaths.StateFile));
        Assert.False(File.Exists(NodePaths.StatusFile));
    }

    [Fact]
    public async Task Refresh_WithServerDownOrSilent_KeepsLink()
    {
        // The silent server takes the connection and never answers, so the client's 30-second
        // timeout ends the beat.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        // Covers one port that refuses connections and one that accepts them but never answers.
        foreach (var url in new[] { Started.FreeLoopbackUrl(), $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}" })
        {
            DataFolder.WriteConfig(new { apiBaseUrl = url });
            NodeStateStore.SaveState("node-1", "secret");
            using var factory = new WebApplicationFactory<Program>();

            Assert.Equal("Unreachable", (await PostAsync(factory.CreateClient(), "/api/refresh")).GetProperty("outcome").GetString());
            // Neither failure is a refusal of the token, so the saved link must survive.
            Assert.True(File.Exists(NodePaths.StateFile));
        }
    }

    [Fact]
    public async Task Service_BeatsAtStart()
    {
        using var stub = await Started.StubAsync();
        DataFolder.WriteConfig(new { apiBaseUrl = stub.Url });
        await stub.LinkAsync("Ada");
        using var factory = new WebApplicationFactory<Program>();
        // Starts the host without sending a request, so only work run at start can write the
        // status file. The loop waits up to about 10 seconds for it.
        factory.StartServer();

        for (var i = 0; i < 100 && !File.Exists(NodePaths.StatusFile); i++)
        {
            await Task.Delay(100);
        }

        Assert.Equal("Ada", NodeStateStore.LoadStatus()!.Accounts.Single().Name);
    }
}
