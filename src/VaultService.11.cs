using System.Security.Cryptography;
using System.Text.Json;

namespace PasswordVault.Server;

public sealed partial class VaultService
{
    private sealed record PendingInvite(
        string Issuer, string Recipient, string Role, long Expires, bool Invalidated);

    internal sealed class GovernanceClosure
    {
        internal Store.Tx tx = null!;
        internal Dictionary<string, List<(long Position, string Identity)>> moves = [];
        internal HashSet<string> removed = new(StringComparer.Ordinal);
        internal HashSet<string> voided = new(StringComparer.Ordinal);
        internal HashSet<string> suspended = new(StringComparer.Ordinal);
        internal string? IdentityAt(string id, long position, HashSet<string>? seen = null)
        {
            seen ??= new(StringComparer.Ordinal);
            // A malformed or malicious object cannot silently become authority by participating
            // in a cycle.
            if (!seen.Add(id)) return null;
            // The most recent recorded move at or before the position wins.
            string? signer = null; var found = -1L;
            if (moves.TryGetValue(id, out var changes)) foreach (var change in changes)
                if (change.Position <= position && change.Position > found) { found = change.Position; signer = change.Identity; }
            if (signer is not null) return signer;
            var resourceOnly = tx.Get<Resource>("resource", id);
            if (resourceOnly is null) return null;
            // A resource without a stored creation proof falls back to its first revision.
            string? creationProof = resourceOnly.CreationProof ?? tx.Get<Resource>("revision", id + ":1")?.Proof;
            if (creationProof is null) return null;
            var payload = Crypto.Peek(creationProof);
            if (resourceOnly.ParentId is not null && !resourceOnly.Restricted)
            {
                // An unrestricted child is positioned by its parent, no later than the authority
                // revision recorded at its creation.
                long anchor = payload.GetProperty("data").TryGetProperty("authorityRevision", out var recorded) &&
                    recorded.TryGetInt64(out var witnessed) ? witnessed : position;
                // Clamping keeps a later query from reaching past the recorded revision. If 5 was
                // recorded and 9 is asked, the parent is read at 5; if 3 is asked, it is read at
                // 3.
                return IdentityAt(resourceOnly.ParentId, Math.Min(anchor, position), seen);
            }
            return Crypto.Text(payload, "iss");
        }

        internal void Move(string id, long position, string identity) =>
            (moves.TryGetValue(id, out var rows) ? rows : moves[id] = []).Add((position, identity));

        internal void Role(string identity, string role)
        {
            // Any role other than "removed" lifts an earlier removal.
            if (role == "removed") removed.Add(identity); else removed.Remove(identity);
        }

        /// <summary>
        /// A resource is voided when any voided root's custody covers it.
        /// </summary>
        internal bool Voided(string id) => voided.Any(root => CustodyCovers(tx, root, id));

        internal bool Invalid(string id, long position) =>
            IdentityAt(id, position) is { } identity && (removed.Contains(identity) || suspended.Contains(identity));
    }
}
