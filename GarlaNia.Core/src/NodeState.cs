/*
 * Holds the stored node identity with its protected token, plus a timestamped list of linked
 * accounts.
 */
using System;
using System.Collections.Generic;

namespace GarlaNia.Core;

public sealed record NodeState(string NodeId, string NodeTokenProtected)
{
    public string UnprotectToken() => TokenProtector.Unprotect(NodeTokenProtected);
}

public sealed record NodeStatus(
    DateTimeOffset UpdatedAt,
    IReadOnlyList<LinkedAccount> Accounts);
