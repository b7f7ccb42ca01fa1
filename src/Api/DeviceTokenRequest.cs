/*
 * Pairs a device ID with a nonce and signature bytes; the name and app version default to null.
 */
namespace NorvoRio.Remote.Core.Api;

public sealed record DeviceTokenRequest(
    string DeviceId,
    string Nonce,
    byte[] Signature,
    string? Name = null,
    string? AppVersion = null);
