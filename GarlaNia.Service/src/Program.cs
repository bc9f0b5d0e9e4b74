/*
 * Runs the local web endpoint and the background heartbeat in one process. Pairing state lives in
 * a singleton PairingManager shared by the status and pair routes, while HeartbeatWorker beats on
 * its own schedule. Every request first passes middleware that returns 403 for a non-loopback Host
 * or Origin. It then reaches the setup page, the status JSON built from stored state, the pairing
 * start, or a manual beat. The listen port is read from the config file before the host is built.
 */
using System.Text.Json;
using GarlaNia.Core;
using GarlaNia.Service;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory,
});

// Run as a Windows service (no-op elsewhere).
builder.Services.AddWindowsService(options => options.ServiceName = "GarlaNiaNode");
// Singleton, so the status and pair routes share one attempt and one generation counter.
builder.Services.AddSingleton<PairingManager>();
builder.Services.AddHostedService<HeartbeatWorker>();

var port = ResolveLocalPort(); // from the node config file, default 17872.
builder.WebHost.UseUrls($"http://127.0.0.1:{port}"); // localhost-only, never LAN.

var app = builder.Build();

// DNS-rebinding guard: only accept requests whose Host (and Origin, when
// present) is our own loopback — a rebinding domain's host would not be.
app.Use(async (context, next) =>
{
    var host = context.Request.Host.Host;
    // Checks the Host header rather than the client address; any other host name gets 403.
    var hostOk = host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
        || host == "127.0.0.1" || host == "[::1]" || host == "::1";

    var origin = context.Request.Headers.Origin.ToString();
    bool originOk;

    // Requests without an Origin header pass on the Host check alone.
    if (string.IsNullOrEmpty(origin))
    {
        originOk = true;
    }
    else if (Uri.TryCreate(origin, UriKind.Absolute, out var originUri))
    {
        originOk = originUri.Host == "localhost" || originUri.Host == "127.0.0.1"
            || originUri.Host == "[::1]";
    }
    else
    {
        originOk = false;
    }

    if (!hostOk || !originOk)
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        return;
    }

    await next();
});

app.MapGet("/", () => Results.Content(LocalUi.Html, "text/html"));

app.MapGet("/api/status", (PairingManager pairing) =>
{
    var state = NodeStateStore.LoadState();
    // Status is loaded only when a state exists, so an unpaired node reports no accounts.
    var status = state is null ? null : NodeStateStore.LoadStatus();

    return Results.Json(new
    {
        paired = state is not null,
        accounts = (status?.Accounts ?? Array.Empty<LinkedAccount>())
            .Select(a => new { id = a.Id, name = a.Name, email = a.Email }),
        updatedAt = status?.UpdatedAt,
        dashboardUrl = TalroroApi.ResolveBaseUrl(),
        pairing = new
        {
            state = pairing.Snapshot.State,
            message = pairing.Snapshot.Message,
            verificationUrl = pairing.Snapshot.VerificationUrl,
        },
    });
});

app.MapPost("/api/pair", async (PairingManager pairing) =>
{
    var snapshot = await pairing.StartAsync();

    return Results.Json(new
    {
        state = snapshot.State,
        message = snapshot.Message,
        verificationUrl = snapshot.VerificationUrl,
    });
});

app.MapPost("/api/refresh", async (CancellationToken ct) =>
{
    var outcome = await NodeHeartbeat.BeatOnceAsync(ct);

    return Results.Json(new { outcome = outcome.ToString() });
});

app.Run();

// Returns localPort from the config when it is an integer from 1 to 65535. A missing file,
// unparseable JSON, a missing key, a non-integer or an out-of-range value all give 17872.
static int ResolveLocalPort()
{
    try
    {
        if (File.Exists(NodePaths.ConfigFile))
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(NodePaths.ConfigFile));

            if (doc.RootElement.TryGetProperty("localPort", out var port)
                && port.TryGetInt32(out var value)
                && value is > 0 and < 65536)
            {
                return value;
            }
        }
    }
    catch
    {
        // Fall through to default.
    }

    return 17872;
}
