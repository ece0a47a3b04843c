/*
 * Encodes and decodes base64url, parses JSON strictly, and checks Ed25519-signed compact JWS
 * tokens, turning every rejection into an ApiError that carries an HTTP status. Verify splits a
 * token into three segments, decodes and strictly parses the header, checks the signature over the
 * first two segments, and only then parses the payload. Text, Number, Boolean, Lifetime and Data
 * then read typed values from that payload. A replay flag, set through VerifyStored and Peek,
 * accepts looser base64url and skips the case-insensitive duplicate and negative-zero checks. Peek
 * and Claims read a payload without checking any signature.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NSec.Cryptography;

namespace PasswordVault.Server;

public static class Crypto
{
    /// <summary>
    /// Web defaults, but property names must match in case, numbers may not arrive as strings, and
    /// constructor parameters without defaults and non-nullable members must be present.
    /// </summary>
    internal static readonly JsonSerializerOptions SignedJson = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        NumberHandling = JsonNumberHandling.Strict,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        MaxDepth = 24
    };
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public static string Random() => B64(RandomNumberGenerator.GetBytes(32));
    /// <summary>
    /// Unpadded base64url, so 32 random bytes become 43 characters.
    /// </summary>
    public static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// Lenient decoder: pads to a multiple of four before decoding, so input with or without '='
    /// padding is accepted, and a malformed string becomes a 400 instead of a FormatException.
    /// </summary>
    public static byte[] Decode(string s) { Require.That(s.Length < 12_000_000, "invalid_encoding", 400); try { return Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight(((s.Length + 3) / 4) * 4, '=')); } catch (FormatException) { throw new ApiError(400, "invalid_encoding"); } }
    /// <summary>
    /// Allows only the base64url alphabet, and a length of 4n+1 can never be valid; the round-trip
    /// comparison rejects anything that is not exactly what B64 would emit, giving each byte string
    /// a single accepted spelling.
    /// </summary>
    public static byte[] DecodeCanonical(string s) { Require.That(s.Length < 12_000_000 && s.Length % 4 != 1 && s.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'), "invalid_encoding", 400); var result = Decode(s); Require.That(B64(result) == s, "invalid_encoding", 400); return result; }
    /// <summary>
    /// Keys use standard padded base64, capped at 128 characters; a 32-byte key is 44 characters,
    /// and the round trip again forces the canonical spelling.
    /// </summary>
    public static byte[] DecodeKey(string s) { var length = s.Length; Require.That(length > 0 && length <= 128 && s.Length % 4 == 0 && s.All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '/' or '='), "invalid_encoding", 400); byte[] result; try { result = Convert.FromBase64String(s); } catch (FormatException) { throw new ApiError(400, "invalid_encoding"); } Require.That(Convert.ToBase64String(result) == s, "invalid_encoding", 400); return result; }
    public static string Hash(string text) => B64(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// The identity is the SHA-256 of the raw key bytes, not of the submitted text.
    /// </summary>
    public static string Identity(string root) { var key = DecodeKey(root); Require.That(key.Length == 32, "invalid_public_key", 400); return B64(SHA256.HashData(key)); }
    public static string Text(JsonElement p, string name) => p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : throw new ApiError(400, "invalid_claims");
    /// <summary>
    /// TryGetInt64 also rejects fractions and values outside long, such as 1.5 or 1e30.
    /// </summary>
    public static long Number(JsonElement p, string name) => p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : throw new ApiError(400, "invalid_claims");
    public static bool Boolean(JsonElement p, string name) => p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : throw new ApiError(400, "invalid_claims");
    public static JsonElement Parse(string json) => Parse(json, false);
    /// <summary>
    /// Clone is required because the document, and the memory behind RootElement, is disposed when
    /// the method returns.
    /// </summary>
    static JsonElement Parse(string json, bool replay) { try { using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 24 }); Unique(document.RootElement, replay); return document.RootElement.Clone(); } catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException) { throw new ApiError(400, "invalid_json"); } }
    static void Unique(JsonElement value, bool replay)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var exact = new HashSet<string>(StringComparer.Ordinal);
            var fold = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Exact duplicates always fail; names differing only in case, such as "alg" and "Alg",
            // fail outside replay.
            foreach (var item in value.EnumerateObject()) { Require.That(exact.Add(item.Name) && (replay || fold.Add(item.Name)), "duplicate_json_property", 400); Unique(item.Value, replay); }
        }
        if (value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray()) Unique(item, replay);
        // Decoding each string here means a bad escape throws inside Parse's try and becomes
        // invalid_json.
        if (value.ValueKind == JsonValueKind.String) value.GetString();
        // Outside replay, "-0" gives d = -0.0, so d != 0 is false and IsNegative is true, which
        // rejects it; the raw-text check also catches spellings such as "-0.0".
        if (value.ValueKind == JsonValueKind.Number) Require.That(value.TryGetDouble(out var d) && double.IsFinite(d) && (replay || (d != 0 || !double.IsNegative(d) && !value.GetRawText().StartsWith('-'))), "invalid_json", 400);
    }
    static string StrictUtf8(byte[] bytes) { try { return new UTF8Encoding(false, true).GetString(bytes); } catch (DecoderFallbackException) { throw new ApiError(400, "invalid_json"); } }
    /// <summary>
    /// Replay-mode parse of the payload with no signature check.
    /// </summary>
    public static JsonElement Peek(string compact) { var parts = compact.Split('.'); Require.That(parts.Length == 3, "invalid_jws", 400); return Parse(StrictUtf8(Decode(parts[1])), true); }
    public static JsonElement VerifyStored(string compact, string publicKey, string typ) => Verify(compact, publicKey, typ, true);
    /// <summary>
    /// The caller owns and must dispose the returned document; no duplicate, number or UTF-8
    /// strictness checks are applied.
    /// </summary>
    internal static JsonDocument Claims(string compact) { var parts = compact.Split('.'); Require.That(parts.Length == 3, "invalid_jws", 400); try { return JsonDocument.Parse(Decode(parts[1]), new JsonDocumentOptions { MaxDepth = 24 }); } catch (Exception ex) when (ex is JsonException or ArgumentException) { throw new ApiError(400, "invalid_json"); } }
    public static JsonElement Verify(string compact, string publicKey, string typ) => Verify(compact, publicKey, typ, false);
    static JsonElement Verify(string compact, string publicKey, string typ, bool replay)
    {
        // 413 for oversized tokens, before any splitting or decoding work.
        Require.That(compact.Length <= 11_500_000, "message_too_large", 413);
        var parts = compact.Split('.');
        Require.That(parts.Length == 3, "invalid_jws", 400);
        // Fresh tokens must use canonical base64url; replayed ones go through the lenient decoder.
        var decoder = replay ? (Func<string, byte[]>)Decode : DecodeCanonical;
        var header = Parse(StrictUtf8(decoder(parts[0])), replay);
        // The header must hold exactly alg and typ, with alg EdDSA and typ equal to the expected
        // value.
        Require.That(Text(header, "alg") == "EdDSA" && Text(header, "typ") == typ && header.EnumerateObject().Count() == 2, "unsupported_jws_header", 400);
        var key = DecodeKey(publicKey);
        var sig = decoder(parts[2]);
        Require.That(key.Length == 32 && sig.Length == 64, "invalid_signature", 401);
        // The signature covers the ASCII text of header segment, a dot, and payload segment
        // exactly as received; key import failures map to 401.
        try { var public_ = NSec.Cryptography.PublicKey.Import(NSec.Cryptography.SignatureAlgorithm.Ed25519, key, KeyBlobFormat.RawPublicKey); Require.That(NSec.Cryptography.SignatureAlgorithm.Ed25519.Verify(public_, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), sig), "invalid_signature", 401); }
        catch (ArgumentException) { throw new ApiError(401, "invalid_signature"); }
        return Parse(StrictUtf8(decoder(parts[1])), replay);
    }
    public static void Lifetime(JsonElement p, int maxSeconds)
    {
        var iat = Number(p, "iat"); var exp = Number(p, "exp");
        // Allows 30 seconds of clock skew on iat; exp must still be in the future.
        Require.That(iat <= Now + 30 && exp > Now && HasBoundedLifetime(iat, exp, maxSeconds), "expired_or_invalid_assertion", 401);
    }
    /// <summary>
    /// Int128 stops overflow: with iat = long.MinValue and exp = long.MaxValue, long subtraction
    /// would wrap to -1 and pass, while Int128 gives a huge span that fails.
    /// </summary>
    public static bool HasBoundedLifetime(long issuedAt, long expiresAt, int maxSeconds) =>
        maxSeconds >= 0 && expiresAt >= issuedAt && (Int128)expiresAt - issuedAt <= maxSeconds;
    /// <summary>
    /// Requires an object-valued "data" property and binds it with SignedJson; a null result or a
    /// binding error becomes invalid_data.
    /// </summary>
    public static T Data<T>(JsonElement p) { Require.That(p.ValueKind == JsonValueKind.Object && p.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object, "invalid_data", 400); try { return JsonSerializer.Deserialize<T>(p.GetProperty("data"), SignedJson) ?? throw new ApiError(400, "invalid_data"); } catch (JsonException) { throw new ApiError(400, "invalid_data"); } }
}
public record SharingPolicyData(string ScopeId, bool VerifiedOnly, long BaseRevision);
/// <summary>
/// When bound with SignedJson, only ScopeId is required; the other parameters fall back to their
/// defaults.
/// </summary>
public record SharingPolicy(string ScopeId, bool VerifiedOnly = false, long Revision = 0, string? Proof = null, string? Certificate = null);
public record AuthorityStatement(string Id, string ScopeId, string? Proof, string? Certificate);
public record InvitationRequest(string Signed, string? Code = null, string? AuthorityLink = null, Dictionary<string, string>? ResourceViews = null, Dictionary<string, string>? GrantViews = null);
