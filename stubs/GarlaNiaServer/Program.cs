// ---------------------------------------------------------------------------
// A plain stand-in for the GarlaNia server, written from what TalroroApi sends and reads: the
// node pairing device flow, the node heartbeat, and a /home/nodes page where pairings are
// approved and nodes removed. State is kept in memory only. Not the real server.
// ---------------------------------------------------------------------------

using System.Net;
using System.Security.Cryptography;
using System.Text;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

// Both can be set on the command line, e.g. --PairingLifetime 00:10:00 --PollIntervalSeconds 5.
var lifetime = app.Configuration.GetValue("PairingLifetime", TimeSpan.FromMinutes(10));
var pollInterval = app.Configuration.GetValue("PollIntervalSeconds", 5);

// Guards both maps; every request holds it only for its in-memory work.
var gate = new object();
var pairings = new Dictionary<string, Pairing>();
var nodes = new Dictionary<string, Node>();

app.MapPost("/api/nodes/pair", (PairRequest body, HttpRequest request) =>
{
    var pairing = new Pairing(Guid.NewGuid().ToString("N"), RandomNumberGenerator.GetHexString(32),
        body.DeviceName, DateTimeOffset.UtcNow + lifetime, body.NodeId, body.NodeToken);
    lock (gate)
    {
        pairings[pairing.Id] = pairing;
    }

    return Results.Json(new
    {
        pairingId = pairing.Id,
        deviceCode = pairing.DeviceCode,
        verificationUrl = $"{request.Scheme}://{request.Host}/home/nodes",
        expiresAt = pairing.ExpiresAt.ToString("O"),
        pollIntervalSeconds = pollInterval,
    });
});

app.MapPost("/api/nodes/pair/claim", (ClaimRequest body) =>
{
    lock (gate)
    {
        if (!pairings.TryGetValue(body.PairingId, out var pairing) || pairing.DeviceCode != body.DeviceCode)
        {
            return Results.NotFound();
        }

        if (DateTimeOffset.UtcNow >= pairing.ExpiresAt)
        {
            return Results.StatusCode(StatusCodes.Status410Gone);
        }

        return pairing.Linked is { } node
            ? Results.Json(new { status = "complete", nodeId = node.Id, nodeToken = node.Token })
            : Results.Json(new { status = "pending" });
    }
});

app.MapPost("/api/nodes/heartbeat", (HttpRequest request) =>
{
    var header = request.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : "";
    lock (gate)
    {
        // A removed node is gone from the map, so its token is refused like an unknown one.
        var node = nodes.Values.FirstOrDefault(n => n.Token == token);
        return node is null
            ? Results.Unauthorized()
            : Results.Json(new { nodeId = node.Id, accounts = node.Accounts.Select(a => new { id = a.Id, name = a.Name }).ToList() });
    }
});

app.MapGet("/home/nodes", () =>
{
    var html = new StringBuilder("""
        <!doctype html>
        <html lang="en"><head><meta charset="utf-8"><title>GarlaNia nodes (stand-in)</title></head>
        <body><h1>Nodes</h1><h2>Waiting for approval</h2><ul>
        """);
    lock (gate)
    {
        foreach (var p in pairings.Values.Where(p => p.Linked is null && DateTimeOffset.UtcNow < p.ExpiresAt))
        {
            html.Append($"""<li>{WebUtility.HtmlEncode(p.DeviceName)} <form method="post" action="/home/nodes/pairings/{p.Id}/approve"><input name="account" placeholder="Account name" required> <button>Approve</button></form></li>""");
        }

        html.Append("</ul><h2>Linked nodes</h2><ul>");
        foreach (var n in nodes.Values)
        {
            var accounts = string.Join(", ", n.Accounts.Select(a => a.Name));
            html.Append($"""<li>{WebUtility.HtmlEncode(n.DeviceName)}: {WebUtility.HtmlEncode(accounts)} <form method="post" action="/home/nodes/{n.Id}/remove"><button>Remove</button></form></li>""");
        }
    }

    return Results.Content(html.Append("</ul></body></html>").ToString(), "text/html");
});

app.MapPost("/home/nodes/pairings/{pairingId}/approve", async (string pairingId, HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    lock (gate)
    {
        if (pairings.TryGetValue(pairingId, out var pairing) && pairing.Linked is null)
        {
            // A pairing that carries the id and token of a node known here adds the account to
            // that node; any other gets a new node.
            if (pairing.NodeId is null || !nodes.TryGetValue(pairing.NodeId, out var node) || node.Token != pairing.NodeToken)
            {
                node = new Node(Guid.NewGuid().ToString(), RandomNumberGenerator.GetHexString(64), pairing.DeviceName, []);
                nodes[node.Id] = node;
            }

            node.Accounts.Add(new Account(Guid.NewGuid().ToString(), form["account"].ToString()));
            pairing.Linked = node;
        }
    }

    return Results.Redirect("/home/nodes");
});

app.MapPost("/home/nodes/{nodeId}/remove", (string nodeId) =>
{
    lock (gate)
    {
        nodes.Remove(nodeId);
    }

    return Results.Redirect("/home/nodes");
});

app.Run();

sealed record PairRequest(string DeviceName, string? NodeId, string? NodeToken);

sealed record ClaimRequest(string PairingId, string DeviceCode);

sealed record Pairing(string Id, string DeviceCode, string DeviceName, DateTimeOffset ExpiresAt, string? NodeId, string? NodeToken)
{
    /// <summary>The node the pairing was approved into; null while it waits.</summary>
    public Node? Linked { get; set; }
}

sealed record Node(string Id, string Token, string DeviceName, List<Account> Accounts);

sealed record Account(string Id, string Name);
