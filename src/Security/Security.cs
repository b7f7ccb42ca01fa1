using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorvoRio.Remote.Core.Security;

/// <summary>
/// E drejta e aksesit, e firmosur nga serveri qendror, me afat të shkurtër.
///
/// Bileta i thotë HOST-it se cili operator ka të drejtë të hyjë te cila pajisje, me cilat
/// leje dhe deri kur, si dhe cili është hashi i çelësit të shikuesit (lidhja e kanalit).
/// HOST-i vërteton nënshkrimin me çelësin publik të serverit dhe kontrollon afatin.
/// </summary>
public sealed record SessionTicket
{
    /// <summary>Emrat e shkurtër të JSON-it e mbajnë biletën të vogël.</summary>
    [JsonPropertyName("sid")]  public required string SessionId      { get; init; }
    [JsonPropertyName("dev")]  public required string DeviceId       { get; init; }  // kujt i jep hyrjen
    [JsonPropertyName("sub")]  public required string TechnicianId   { get; init; }  // kush e ka kërkuar
    [JsonPropertyName("name")] public required string TechnicianName { get; init; }
    [JsonPropertyName("org")]  public string          OrganizationName { get; init; }  // për etiketën në HOST
    [JsonPropertyName("mode")] public required string Mode           { get; init; }  // "ticket" | "permanent"
    [JsonPropertyName("perm")] public required string[] Permissions  { get; init; }
    [JsonPropertyName("vch")]  public required string ViewerCertHash { get; init; }  // SHA-256-i i çelësit të shikuesit
    [JsonPropertyName("iat")]  public long   IssuedAt  { get; init; }  // UTC s
    [JsonPropertyName("exp")]  public long   ExpiresAt { get; init; }  // UTC s
    [JsonPropertyName("jti")]  public required string Nonce { get; init; }

    public static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Firmos. Kanonikja është JSON-i bajt për bajt i fushave — asnjë normalizim,
    /// për të mos pasur keqkuptim midis gjuhëve.</summary>
    public string Sign(ECDsa key)
    {
        // The header bytes are fixed, so the signed input is exactly what this serializer emits; a
        // verifier must check these bytes as received and never re-serialize the ticket.
        var header = B64("""{"alg":"ES256","typ":"PDR-TICKET"}"""u8);
        var body   = B64(JsonSerializer.SerializeToUtf8Bytes(this, Json));
        var signed = Encoding.ASCII.GetBytes($"{header}.{body}");
        // IEEE P1363 gives the raw 64-byte r||s form for P-256, which is what ES256 tokens carry,
        // rather than DER.
        var sig = key.SignData(signed, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return $"{header}.{body}.{B64(sig)}";
    }

    /// <summary>Verifikon algoritmin, nënshkrimin dhe afatin. Kthen null dhe një arsye
    /// nëse diçka nuk shkon.</summary>
    public static SessionTicket? Verify(string token, ECDsa serverPublicKey, DateTimeOffset now, out string? error)
    {
        error = null;
        // Splitting on '.' must give exactly header, body and signature; anything else is rejected
        // before decoding.
        var parts = token.Split('.');
        if (parts.Length != 3) { error = "Bileta s'ka formatin e duhur."; return null; }

        try
        {
            // The algorithm is checked before the signature so a token naming any other algorithm
            // is refused outright instead of being verified by some other path.
            using var alg = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[0]));
            if (alg.RootElement.GetProperty("alg").GetString() != "ES256")
            { error = "Algoritëm i papranuar."; return null; }

            var sig = Base64Url.DecodeFromChars(parts[2]);
            // The signature covers the base64url text of header and body as received, so the
            // payload is decoded only after it has been proven.
            var signed = Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}");
            if (!serverPublicKey.VerifyData(signed, sig, HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            { error = "Nënshkrimi i biletës s'është i vlefshëm."; return null; }

            var payloadBytes = Base64Url.DecodeFromChars(parts[1]);
            var t = JsonSerializer.Deserialize<SessionTicket>(payloadBytes, Json);
            if (t is null) { error = "Bileta është bosh."; return null; }

            // With now = 1000, a ticket is still accepted up to exp = 970 and may claim iat up to
            // 1030; the 30-second slack covers clock drift between server and host.
            var unix = now.ToUnixTimeSeconds();
            // Pak tolerancë orari — por jo aq shumë që bileta të mbijetojë afatin.
            if (t.ExpiresAt < unix - 30) { error = "Bileta ka skaduar."; return null; }
            if (t.IssuedAt  > unix + 30) { error = "Bileta është lëshuar në të ardhmen."; return null; }
            // Tickets may live at most ten minutes; a ticket signed with a longer window is
            // rejected even if it has not expired.
            if (t.ExpiresAt - t.IssuedAt > 600) { error = "Afati i biletës është tepër i gjatë."; return null; }

            return t;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException or CryptographicException)
        { error = "Bileta s'mund të lexohet."; return null; }
    }

    public static string B64(ReadOnlySpan<byte> data) => Base64Url.EncodeToString(data);
}

/// <summary>
/// Mbrojtje nga ripërsëritja: e njëjta biletë nuk pranohet dy herë.
/// Hyrjet e skaduara fshihen, kështu që memoria mbetet e vogël.
/// </summary>
public sealed class ReplayCache
{
    private readonly Dictionary<string, long> _seen = [];       // nonce -> exp
    private readonly object _lock = new();

    /// <summary>true nëse nonce-i s'është parë. Kur ka shumë hyrje, fshin ato të skaduara.</summary>
    public bool TryUse(string nonce, long expiresAtUnix)
    {
        lock (_lock)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Pruning runs only once more than 1024 nonces are held, and removes only entries
            // whose expiry is over a minute past, so a replay within the ticket's tolerance window
            // is still caught.
            if (_seen.Count > 1024)
                foreach (var n in _seen.Where(kv => kv.Value < now - 60).Select(kv => kv.Key).ToList())
                    _seen.Remove(n);

            // The check and the insert sit under one lock, so two concurrent uses of the same
            // nonce cannot both succeed.
            if (_seen.ContainsKey(nonce)) return false;
            _seen[nonce] = expiresAtUnix;
            return true;
        }
    }
}

/// <summary>Lejet që mund të japë një biletë.</summary>
public static class Permissions
{
    public const string View      = "view";
    public const string Control   = "control";
    public const string Clipboard = "clipboard";
    public const string Files     = "files";
    public const string Restart   = "restart";

    public static readonly string[] All = [View, Control, Clipboard, Files, Restart];
}
