/// Shapes and helpers shared by both halves of the Dialectic node (tray app + service):
/// the linked-account record, the token protection, and the store for the on-disk records.

global using System.Text;

using System.Security.Cryptography;
using System.Text.Json;

namespace GarlaNia.Core;

public sealed record LinkedAccount(string Id, string Name, string Email);

public static class TokenProtector
{
    private const string DpapiPrefix = "dpapi:";
    private const string PlainPrefix = "plain:";

    /// DPAPI-wraps a token for the current user; node.json must never hold the raw
    /// bearer. Off-Windows there is no DPAPI, so the token is stored with a "plain:"
    /// prefix instead — the surrounding directory and file permissions (see NodeStateStore)
    /// are the Linux node's protection.
    public static string Protect(string token) =>
        OperatingSystem.IsWindows()
            ? DpapiPrefix + Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(token), optionalEntropy: null,
                scope: DataProtectionScope.CurrentUser))
            : PlainPrefix + token;

    public static string Unprotect(string stored)
    {
        // The prefix names the protection used, so a stored value is read the way it was written,
        // whatever the platform.
        if (stored.StartsWith(DpapiPrefix, StringComparison.Ordinal))
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException(
                    "DPAPI-protected token cannot be read on this platform");
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(stored[DpapiPrefix.Length..]),
                optionalEntropy: null, scope: DataProtectionScope.CurrentUser));
        }
        if (stored.StartsWith(PlainPrefix, StringComparison.Ordinal))
            return stored[PlainPrefix.Length..];

        // Unprefixed token: bare base64, always DPAPI.
        if (OperatingSystem.IsWindows())
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(stored), optionalEntropy: null,
                scope: DataProtectionScope.CurrentUser));
        // Off Windows an unprefixed value can't be unwrapped, so it fails rather than passing
        // base64 through as the token.
        throw new PlatformNotSupportedException("Unrecognized token format");
    }
}

public static class NodeStateStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// Serializes writers within this process; two concurrent writers would contend on the
    /// same fixed .tmp path.
    private static readonly object WriteGate = new();

    public static NodeState? LoadState() => Load<NodeState>(NodePaths.StateFile);

    public static void SaveState(string nodeId, string nodeToken)
    {
        // The directory must exist before the temp file is created, or the first save after
        // install throws.
        NodePaths.EnsureDataDirectory();
        // Only the protected form of the token ever reaches the serializer.
        Save(NodePaths.StateFile, new NodeState(nodeId, TokenProtector.Protect(nodeToken)));
    }

    public static void ClearState()
    {
        // The status describes the paired identity, so it is removed along with the state; a
        // failed delete is ignored.
        TryDelete(NodePaths.StateFile);
        TryDelete(NodePaths.StatusFile);
    }

    public static NodeStatus? LoadStatus() => Load<NodeStatus>(NodePaths.StatusFile);

    public static void SaveStatus(IReadOnlyList<LinkedAccount> accounts)
    {
        NodePaths.EnsureDataDirectory();
        // The timestamp is taken at save time in UTC, so it records when the accounts were last
        // seen.
        Save(NodePaths.StatusFile, new NodeStatus(DateTimeOffset.UtcNow, accounts));
    }

    private static T? Load<T>(string path) where T : class
    {
        try
        {
            if (!File.Exists(path))
                return null;
            // A file that is missing, unreadable or not valid JSON reads as null, which callers
            // see the same as never paired.
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
        }
        catch
        {
            return null;
        }
    }

    /// Write-to-temp-then-move on the same filesystem, so a crash mid-write never leaves a
    /// half-written document in place of the old one.
    private static void Save<T>(string path, T value)
    {
        lock (WriteGate)
        {
            // One fixed temp name per target, so a crashed write leaves at most one stray file,
            // replaced on the next save.
            var tmp = path + ".tmp";
            var json = JsonSerializer.Serialize(value, Json);
            // node.json holds the node bearer token, so off-Windows the temp file is created
            // as 0600 rather than with a umask default, and an owner-only file is renamed
            // into place.
            if (OperatingSystem.IsWindows()
                || !path.EndsWith("node.json", StringComparison.Ordinal))
            {
                File.WriteAllText(tmp, json);
            }
            else
            {
                // The using declarations end at the closing brace of this branch, so the writer is
                // flushed and the temp file closed before the move below.
                using var stream = new FileStream(
                    tmp, new FileStreamOptions
                    {
                        Mode = FileMode.Create,
                        Access = FileAccess.Write,
                        UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                    });
                using var writer = new StreamWriter(stream);
                writer.Write(json);
            }
            // Overwrite replaces the old document in one step; a reader sees either the old file
            // or the new one.
            File.Move(tmp, path, overwrite: true);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // not critical
        }
    }
}

/// <summary>
/// Result of a single heartbeat call; Unauthorized is kept apart from Unreachable.
/// </summary>
public enum HeartbeatResult { Ok, Unauthorized, Unreachable }

/// <summary>
/// Outcome of one node reporting cycle.
/// </summary>
public enum NodeBeatOutcome { NotPaired, Ok, Unlinked, Unreachable }
