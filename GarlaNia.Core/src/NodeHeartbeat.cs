/*
 * Runs one heartbeat cycle. It loads the stored node state, unprotects the token, calls
 * TalroroApi.HeartbeatAsync, and then either saves the returned accounts or clears the state. The
 * result is reported as a NodeBeatOutcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GarlaNia.Core;

public static class NodeHeartbeat
{
    /// <summary>Single heartbeat.</summary>
    public static async Task<NodeBeatOutcome> BeatOnceAsync(CancellationToken ct)
    {
        // Without stored state there is no network call.
        var nodeState = NodeStateStore.LoadState();
        if (nodeState is null)
        {
            return NodeBeatOutcome.NotPaired;
        }

        string token;
        try
        {
            token = nodeState.UnprotectToken();
        }
        catch (Exception ex) when (ex is FormatException or PlatformNotSupportedException)
        {
            // A FormatException or PlatformNotSupportedException clears the stored state, so the
            // node counts as unpaired. Any other exception keeps the state and reports
            // Unreachable.
            NodeStateStore.ClearState();
            return NodeBeatOutcome.NotPaired;
        }
        catch
        {
            return NodeBeatOutcome.Unreachable;
        }

        var api = new TalroroApi();
        var (result, response) = await api.HeartbeatAsync(token, ct);

        switch (result)
        {
            // An Ok result with a null response falls to the default branch and is reported as
            // Unreachable.
            case HeartbeatResult.Ok when response is not null:
                // Each account is saved with null as its third value.
                NodeStateStore.SaveStatus((response.Accounts ?? new List<HeartbeatAccount>()).Select(a => new LinkedAccount(a.Id, a.Name, null)).ToList());
                return NodeBeatOutcome.Ok;

            case HeartbeatResult.Unauthorized:
                // A 401 deletes the local state and reports Unlinked.
                NodeStateStore.ClearState();
                return NodeBeatOutcome.Unlinked;

            default:
                return NodeBeatOutcome.Unreachable;
        }
    }
}
