using System.Collections.Concurrent;

namespace PasswordVault.Server;

/// <summary>
/// Limits failed TOTP and recovery-code attempts per identity: after five failures in a
/// fifteen-minute window every code is refused until the window passes; a success clears the count.
/// </summary>
public sealed class MfaAttemptLimiter(ServerOptions options)
{
    private const int Limit = 5;
    private const long Window = 900;
    private readonly ConcurrentDictionary<string, (int Failures, long Start)> failures = new(StringComparer.Ordinal);
    public void Check(string identity) => Require.That(!failures.TryGetValue(identity, out var f) || f.Failures < Limit || Crypto.Now - f.Start >= Window, "mfa_attempts_exceeded", 429);
    public void Record(string identity, bool ok)
    {
        if (ok) failures.TryRemove(identity, out _);
        else failures.AddOrUpdate(identity, _ => (1, Crypto.Now), (_, f) => Crypto.Now - f.Start >= Window ? (1, Crypto.Now) : (f.Failures + 1, f.Start));
    }
}
