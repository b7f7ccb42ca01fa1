/*
 * Packs a relay session grant (session, role, expiry, nonce and a byte-rate cap) into a token
 * whose JSON payload is authenticated with HMAC-SHA256 under a shared secret.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NorvoRio.Remote.Core.Security
{
    public sealed record RelayToken(string SessionId, string Role, long ExpiresAt, string Nonce, long MaxBytesPerSecond)
    {
        // Format: <base64url(json)>.<base64url(hmac)>
        public string Sign(byte[] secret)
        {
            var payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(this));
            // The MAC covers the base64url payload text rather than the raw JSON, so checking it
            // needs only the part before the dot.
            var mac = HMACSHA256.HashData(secret, Encoding.ASCII.GetBytes(payload));
            return payload + "." + Base64Url.EncodeToString(mac);
        }
    }
}
