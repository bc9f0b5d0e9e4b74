using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using GarlaNia.Core;

// The data folder is machine-wide and fixed, so no two tests may use it at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarlaNia.Tests;

/// <summary>
/// Empties the node's data folder for one test and puts back what was there before on Dispose.
/// </summary>
public sealed class DataFolder : IDisposable
{
    readonly bool _existed = Directory.Exists(NodePaths.DataDirectory);
    readonly Dictionary<string, byte[]> _files = new();

    public DataFolder()
    {
        if (!_existed)
        {
            return;
        }

        foreach (var file in Directory.GetFiles(NodePaths.DataDirectory))
        {
            _files[file] = File.ReadAllBytes(file);
            File.Delete(file);
        }
    }

    public static void WriteConfig(object config)
    {
        NodePaths.EnsureDataDirectory();
        File.WriteAllText(NodePaths.ConfigFile, JsonSerializer.Serialize(config));
    }

    public void Dispose()
    {
        if (!_existed)
        {
            if (Directory.Exists(NodePaths.DataDirectory))
            {
                Directory.Delete(NodePaths.DataDirectory, recursive: true);
            }

            return;
        }

        foreach (var file in Directory.GetFiles(NodePaths.DataDirectory))
        {
            File.Delete(file);
        }

        foreach (var (file, bytes) in _files)
        {
            File.WriteAllBytes(file, bytes);
        }
    }
}

/// <summary>A built program of this repository started as a process on a loopback port.</summary>
public sealed class Started : IDisposable
{
    readonly Process _process;

    Started(Process process, string url) => (_process, Url) = (process, url);

    public string Url { get; }

    /// <summary>A loopback port that nothing listens on when this returns.</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A URL on a loopback port that nothing listens on when this returns.</summary>
    public static string FreeLoopbackUrl() => $"http://127.0.0.1:{FreePort()}";

    /// <summary>Starts the GarlaNia server stand-in from stubs/.</summary>
    public static Task<Started> StubAsync(params string[] args)
    {
        var url = FreeLoopbackUrl();
        return StartAsync("GarlaNiaServer.dll", url, ["--urls", url, .. args]);
    }

    /// <summary>Starts the node service as a user does; it takes its port from config.json.</summary>
    public static Task<Started> ServiceAsync(int port) =>
        StartAsync("GarlaNia.Service.dll", $"http://127.0.0.1:{port}", []);

    static async Task<Started> StartAsync(string dll, string url, string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg);
        }

        var started = new Started(Process.Start(info)!, url);
        started._process.BeginOutputReadLine();
        started._process.BeginErrorReadLine();

        using var http = new HttpClient();
        for (var i = 0; i < 100; i++)
        {
            try
            {
                await http.GetAsync(url);
                return started;
            }
            catch (HttpRequestException)
            {
                await Task.Delay(100);
            }
        }

        started.Dispose();
        throw new TimeoutException($"{dll} did not answer on {url}");
    }

    /// <summary>Approves the first pairing waiting on the stand-in's page, as a user would.</summary>
    public Task ApproveAsync(string account) => PostFormAsync(@"action=""(/home/nodes/pairings/[^""]+/approve)""", account);

    /// <summary>Presses the first Remove button on the stand-in's page.</summary>
    public Task RemoveNodeAsync() => PostFormAsync(@"action=""(/home/nodes/[^/""]+/remove)""", "");

    async Task PostFormAsync(string action, string account)
    {
        using var http = new HttpClient();
        var page = await http.GetStringAsync(Url + "/home/nodes");
        var path = Regex.Match(page, action).Groups[1].Value;
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["account"] = account });
        (await http.PostAsync(Url + path, form)).EnsureSuccessStatusCode();
    }

    /// <summary>Links this node to a new account on the stand-in without the service.</summary>
    public async Task LinkAsync(string account)
    {
        var api = new TalroroApi(Url);
        var start = await api.StartPairingAsync("test", "Linux", null, null, default);
        await ApproveAsync(account);
        var claim = await api.ClaimPairingAsync(start.PairingId, start.DeviceCode, default);
        NodeStateStore.SaveState(claim!.NodeId!, claim.NodeToken!);
    }

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}
