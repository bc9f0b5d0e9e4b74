// ---------------------------------------------------------------------------
// Background heartbeat, pairing and local setup UI.
// ---------------------------------------------------------------------------

using GarlaNia.Core;

namespace GarlaNia.Service;

/// <summary>
/// Beats roughly every 5 minutes once paired, and about every 30 seconds while
/// not yet paired, so a freshly pairing node picks up its token promptly.
/// </summary>
public sealed class HeartbeatWorker : BackgroundService
{
    /// <summary>
    /// Wait between beats when the last outcome showed a paired node.
    /// </summary>
    static readonly TimeSpan PairedInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Shorter wait after NotPaired or Unlinked outcomes, so a node waiting to be paired checks
    /// again every 30 seconds instead of every 5 minutes.
    /// </summary>
    static readonly TimeSpan UnpairedInterval = TimeSpan.FromSeconds(30);

    readonly ILogger<HeartbeatWorker> _logger;

    public HeartbeatWorker(ILogger<HeartbeatWorker> logger) => _logger = logger;

    /// <summary>
    /// Loops until the host stops: one beat, then a delay chosen from its outcome. Cancellation
    /// during either the beat or the delay ends the loop without a warning. Any other exception is
    /// logged and the loop carries on after the delay.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("GarlaNia node service started");

        while (!stoppingToken.IsCancellationRequested)
        {
            // Reset to the paired interval on every pass, so a beat that throws something other
            // than cancellation is retried after 5 minutes, not 30 seconds.
            var delay = PairedInterval;

            try
            {
                var outcome = await NodeHeartbeat.BeatOnceAsync(stoppingToken);

                // Only Unlinked gets an extra log line; every outcome still goes through the
                // interval choice below.
                if (outcome == NodeBeatOutcome.Unlinked)
                {
                    _logger.LogInformation("Node was unlinked from all accounts; cleared state");
                }

                // Example: a NotPaired or Unlinked outcome gives a 30-second wait, and any other
                // outcome gives 5 minutes.
                delay = outcome is NodeBeatOutcome.NotPaired or NodeBeatOutcome.Unlinked
                    ? UnpairedInterval
                    : PairedInterval;
            }
            catch (OperationCanceledException)
            {
                // Caught before the general handler, so a shutdown that interrupts a beat ends the
                // worker instead of being logged as a failed heartbeat.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Heartbeat failed");
            }

            try
            {
                // The stopping token is passed so that shutdown does not have to wait out a delay
                // of up to 5 minutes.
                await Task.Delay(delay, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}

/// <summary>
/// Immutable view of pairing progress for the UI. State is "idle", "waiting", "error" or "success",
/// all set in PairingManager, and VerificationUrl is non-null only in the "waiting" snapshot.
/// </summary>
public sealed record PairingSnapshot(string State, string? Message, string? VerificationUrl);

/// <summary>
/// Drives the pairing device flow on behalf of the local setup UI: request a
/// device code, surface the verification URL for the browser, poll in the
/// background, then persist the node token and immediately check in.
/// </summary>
public sealed class PairingManager
{
    readonly ILogger<PairingManager> _logger;
    /// <summary>
    /// Guards _cts, _snapshot and _generation, which are touched both by request threads and by the
    /// background poll task.
    /// </summary>
    readonly object _gate = new();

    /// <summary>
    /// Token source of the current attempt; each StartAsync cancels it and replaces it.
    /// </summary>
    CancellationTokenSource? _cts;
    /// <summary>
    /// Replaced as a whole and never mutated, so a caller holding a returned snapshot always sees
    /// consistent fields.
    /// </summary>
    PairingSnapshot _snapshot = new("idle", null, null);
    /// <summary>
    /// Incremented by each StartAsync. Every attempt carries its own number so that Set can drop
    /// updates from attempts that have been superseded.
    /// </summary>
    int _generation;

    public PairingManager(ILogger<PairingManager> logger) => _logger = logger;

    public PairingSnapshot Snapshot
    {
        get
        {
            lock (_gate)
            {
                return _snapshot;
            }
        }
    }

    /// <summary>
    /// Cancels any earlier attempt and starts a new one with a 15-minute deadline. It then requests
    /// a device code and returns at once while polling continues in the background. The result is
    /// "waiting" with a URL, "error" if the start call failed, or a newer attempt's snapshot if one
    /// began in the meantime.
    /// </summary>
    public async Task<PairingSnapshot> StartAsync()
    {
        CancellationTokenSource cts;
        int generation;

        lock (_gate)
        {
            _cts?.Cancel(); // Only one pairing at a time.
            _cts?.Dispose();
            // When the 15 minutes run out, the token is cancelled, which aborts both the start
            // request and the polling loop.
            _cts = cts = new CancellationTokenSource(TimeSpan.FromMinutes(15));
            // Taken inside the lock, so this attempt's number matches the value Set compares
            // against.
            generation = ++_generation;
        }

        var api = new TalroroApi(); // Device-flow start endpoint needs no bearer token.

        // If a state is stored, its node id and unprotected token go to the start call; otherwise
        // both are sent as null.
        var state = NodeStateStore.LoadState();
        string? existingToken = null;

        if (state is not null)
        {
            try
            {
                existingToken = state.UnprotectToken();
            }
            catch
            {
                // Dropping the state also drops the node id, so NodeId and existingToken both go
                // out as null.
                state = null; // Stored token unreadable — re-claim as new.
            }
        }

        try
        {
            var start = await api.StartPairingAsync(
                Environment.MachineName,
                OsDescription(),
                state?.NodeId,
                existingToken,
                cts.Token);

            // If another StartAsync has run since this attempt began, Set drops this update.
            Set(generation, new PairingSnapshot("waiting", "Waiting for approval in your browser…", start.VerificationUrl));

            // PollAsync is not awaited; it catches its own exceptions and reports through Set. If
            // the token is already cancelled, Task.Run never starts the poll and no update
            // follows.
            _ = Task.Run(() => PollAsync(api, start, generation, cts.Token), cts.Token);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to start pairing");
            // The exception message is passed through to the page shown to the user.
            Set(generation, new PairingSnapshot("error", "Could not reach GarlaNia: " + ex.Message, null));
        }

        // Reads the shared snapshot rather than a local one, so a concurrent newer attempt's state
        // can be what is returned.
        return Snapshot;
    }

    /// <summary>
    /// Waits first and then claims, repeating until a terminal status arrives; each exit path that
    /// runs ends with a Set for this attempt's generation.
    /// </summary>
    async Task PollAsync(TalroroApi api, StartPairingResponse start, int generation, CancellationToken ct)
    {
        // Sets a floor of 2 seconds on the server's interval: a PollIntervalSeconds of 0 or 1
        // gives 2 seconds, and 5 gives 5.
        var interval = TimeSpan.FromSeconds(Math.Max(2, start.PollIntervalSeconds));

        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(interval, ct);

                var result = await api.ClaimPairingAsync(start.PairingId, start.DeviceCode, ct);

                switch (result.Status)
                {
                    case "pending":
                        continue;

                    case "expired":
                        Set(generation, new PairingSnapshot("error", "The pairing request expired. Please try again.", null));
                        return;

                    // The default label comes before "complete", but case order does not affect
                    // matching; it runs only for statuses other than "pending", "expired" and
                    // "complete".
                    default:
                        Set(generation, new PairingSnapshot("error", "The pairing request was not found. Please try again.", null));
                        return;

                    case "complete":
                        // A "complete" result that lacks either value saves nothing, yet still
                        // beats and reports success.
                        if (result.NodeToken is not null && result.NodeId is not null)
                        {
                            NodeStateStore.SaveState(result.NodeId, result.NodeToken);
                        }

                        // Check in right away.
                        await NodeHeartbeat.BeatOnceAsync(ct);

                        // Skipped if the beat throws; the general handler then reports "Pairing
                        // failed" instead.
                        Set(generation, new PairingSnapshot("success", "Account linked.", null));
                        return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Covers both the 15-minute deadline and cancellation by a newer StartAsync. In the
            // second case Set discards this message because the generation has moved on.
            Set(generation, new PairingSnapshot("error", "Pairing timed out. Please try again.", null));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Pairing poll failed");
            Set(generation, new PairingSnapshot("error", "Pairing failed: " + ex.Message, null));
        }
    }

    /// <summary>
    /// Only the newest attempt may change the snapshot, so a late result from an older poll cannot
    /// overwrite a newer one.
    /// </summary>
    void Set(int generation, PairingSnapshot snapshot)
    {
        lock (_gate)
        {
            if (generation != _generation)
            {
                return; // A newer pairing attempt superseded this one.
            }

            _snapshot = snapshot;
        }
    }

    /// <summary>
    /// Windows reports its numeric OS version, Linux only the word "Linux", and other systems the
    /// full OSVersion string.
    /// </summary>
    private static string OsDescription()
    {
        if (OperatingSystem.IsWindows())
        {
            return $"Windows {Environment.OSVersion.Version}";
        }

        if (OperatingSystem.IsLinux())
        {
            return "Linux";
        }

        return Environment.OSVersion.ToString();
    }
}

/// <summary>
/// Single-page setup/status HTML, served only on 127.0.0.1. Polls
/// /api/status; a "Link an account" button drives /api/pair and opens the
/// verification URL in a new tab; "Refresh" calls /api/refresh.
/// </summary>
public static class LocalUi
{
    /// <summary>
    /// The script polls /api/status every 3 seconds and rebuilds the account list using
    /// textContent. It disables the pair button while pairing is "waiting" and opens the
    /// verificationUrl returned by POST /api/pair in a new tab. The dashboardUrl from status
    /// replaces the built-in default used by the dashboard button.
    /// </summary>
    public const string Html = """
<!doctype html>
<html lang="en">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1">
<title>GarlaNia Node</title>
<style>
  :root { color-scheme: light dark; }
  body {
    font: 15px/1.5 system-ui, sans-serif;
    max-width: 40rem; margin: 3rem auto; padding: 0 1.25rem;
    background: Canvas; color: CanvasText;
  }
  h1 { font-size: 1.3rem; display: flex; align-items: center; gap: .6rem; }
  h1 .dot { width: .9rem; height: .9rem; border-radius: 50%; background: #6366f1; display: inline-block; }
  .card { border: 1px solid color-mix(in srgb, CanvasText 15%, transparent); border-radius: .75rem; padding: 1.1rem 1.25rem; margin: 1rem 0; }
  .muted { opacity: .65; }
  ul { padding-left: 1.2rem; }
  button {
    font: inherit; padding: .5rem 1rem; border-radius: .5rem; cursor: pointer;
    border: 1px solid color-mix(in srgb, CanvasText 25%, transparent);
    background: #6366f1; color: white; border-color: transparent;
  }
  button.secondary { background: transparent; color: CanvasText; border-color: color-mix(in srgb, CanvasText 25%, transparent); }
  button:disabled { opacity: .5; cursor: default; }
  .row { display: flex; gap: .6rem; flex-wrap: wrap; margin-top: .75rem; }
  #pairingMsg { margin-top: .6rem; }
  .error { color: #dc2626; }
</style>
</head>
<body>
  <h1><span class="dot"></span>GarlaNia Node</h1>

  <div class="card">
    <div id="status" class="muted">Loading…</div>
    <ul id="accounts"></ul>
    <div class="row">
      <button id="pairBtn">Link an account</button>
      <button id="refreshBtn" class="secondary">Refresh</button>
      <button id="dashBtn" class="secondary">Open garlania.example</button>
    </div>
    <div id="pairingMsg"></div>
  </div>

  <p class="muted">
    This page is served locally by the GarlaNia node service on this
    machine. Linked accounts can manage this node from their GarlaNia
    dashboard under <em>Nodes</em>.
  </p>

<script>
  const $ = (id) => document.getElementById(id);
  let dashboardUrl = 'https://garlania.example';

  async function refresh() {
    try {
      const res = await fetch('/api/status');
      const data = await res.json();

      dashboardUrl = data.dashboardUrl;
      $('status').textContent = data.paired
        ? (data.accounts.length
            ? `Linked to ${data.accounts.length} account(s)` +
              (data.updatedAt ? ` — updated ${new Date(data.updatedAt).toLocaleString()}` : '')
            : 'Linked — waiting for first check-in')
        : 'Not linked to any account yet.';

      $('accounts').innerHTML = '';
      for (const a of data.accounts) {
        const li = document.createElement('li');
        li.textContent = a.email ? `${a.name} (${a.email})` : a.name;
        $('accounts').appendChild(li);
      }

      const p = data.pairing;
      const msg = $('pairingMsg');
      msg.className = p.state === 'error' ? 'error' : 'muted';
      msg.textContent = (p.state === 'waiting' || p.state === 'error') ? (p.message ?? '') : (p.state === 'success' ? p.message : '');
      $('pairBtn').disabled = p.state === 'waiting';
    } catch {
      $('status').textContent = 'The node service is not responding.';
    }
  }

  $('pairBtn').addEventListener('click', async () => {
    $('pairBtn').disabled = true;
    $('pairingMsg').textContent = 'Starting…';

    try {
      const res = await fetch('/api/pair', { method: 'POST' });
      const snap = await res.json();

      if (snap.verificationUrl) {
        window.open(snap.verificationUrl, '_blank');
      }
    } finally {
      refresh();
    }
  });

  $('refreshBtn').addEventListener('click', async () => {
    await fetch('/api/refresh', { method: 'POST' });
    refresh();
  });

  $('dashBtn').addEventListener('click', () => window.open(dashboardUrl + '/home/nodes', '_blank'));

  refresh();
  setInterval(refresh, 3000);
</script>
</body>
</html>
""";
}
