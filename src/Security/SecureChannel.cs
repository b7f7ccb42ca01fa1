/*
 * Sets up mutually authenticated TLS 1.2 or 1.3 over an existing stream, with each side presenting
 * a self-signed ECDSA P-256 identity. CreateIdentityPfx creates the certificate and CreateIdentity
 * loads it. ClientAsync and ServerAsync run their side of the handshake and both end in Finish,
 * which records SHA-256 hashes of the local and peer certificates together with the negotiated
 * protocol and cipher suite. The handshake rejects only a missing peer certificate, so the peer's
 * hash in SecureSession is what tells one peer from another.
 */
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace NorvoRio.Remote.Core.Security
{
    /// <summary>
    /// Holds the SslStream, which was opened with leaveInnerStreamOpen false, so disposing it also
    /// closes the network stream.
    /// </summary>
    public sealed record SecureSession(
        SslStream Stream, byte[] LocalCertHash, byte[] RemoteCertHash, SslProtocols Protocol, string Cipher)
    {
        // Viewer hash first, host hash second, so both ends derive the same bytes
        public byte[] ChannelBinding(bool weAreViewer)
            => weAreViewer
                ? [.. LocalCertHash, .. RemoteCertHash]
                : [.. RemoteCertHash, .. LocalCertHash];
    }

    public static class SecureChannel
    {
        private const SslProtocols Protocols = SslProtocols.Tls12 | SslProtocols.Tls13;

        public static X509Certificate2 CreateIdentity(string subject)
            => X509CertificateLoader.LoadPkcs12(CreateIdentityPfx(subject), null, X509KeyStorageFlags.DefaultKeySet);

        /// <summary>Create an identity and return it PKCS#12-encoded, so callers can persist the *same* identity
        /// they register (via <see cref="X509CertificateLoader.LoadPkcs12"/>), rather than a fresh throwaway.</summary>
        public static byte[] CreateIdentityPfx(string subject)
        {
            using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var req = new CertificateRequest($"CN={subject}", ecdsa, HashAlgorithmName.SHA256);
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
            // Marks the certificate for both server and client authentication, so one identity can
            // play either role.
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid("1.3.6.1.5.5.7.3.1"), new Oid("1.3.6.1.5.5.7.3.2") }, false));
            // The start of validity is set one day back, so a peer whose clock is somewhat behind
            // still finds it valid.
            using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            // The PFX has no password and carries the private key; the key and the certificate are
            // disposed once the export is done.
            return cert.Export(X509ContentType.Pfx);
        }

        /// <summary>
        /// Hashes the DER encoding, so both ends compute the same bytes for the same certificate.
        /// </summary>
        public static byte[] Hash(X509Certificate cert) => SHA256.HashData(cert.GetRawCertData());

        public static async Task<SecureSession> ClientAsync(Stream network, X509Certificate2 identity, CancellationToken ct)
        {
            // Accepts any certificate the peer presents, since a self-signed certificate would
            // fail chain and name checks.
            var ssl = new SslStream(network, leaveInnerStreamOpen: false,
                userCertificateValidationCallback: (_, cert, _, _) => cert is not null);
            // On a handshake failure or cancellation, the SslStream and the network stream under
            // it are disposed before the exception is rethrown.
            try
            {
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = "norvorio-remote",                       // pin is used instead of hostname
                    ClientCertificates = new X509CertificateCollection { identity },
                    LocalCertificateSelectionCallback = (_, _, _, _, _) => identity,
                    EnabledSslProtocols = Protocols,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck, // self-signed
                    AllowRenegotiation = false
                }, ct);
                return Finish(ssl, identity);
            }
            catch { await ssl.DisposeAsync(); throw; }
        }

        public static async Task<SecureSession> ServerAsync(Stream network, X509Certificate2 identity, CancellationToken ct)
        {
            var ssl = new SslStream(network, leaveInnerStreamOpen: false,
                userCertificateValidationCallback: (_, cert, _, _) => cert is not null);
            try
            {
                // Requiring a client certificate means Finish finds a remote certificate on this
                // side too.
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = identity,
                    ClientCertificateRequired = true,
                    EnabledSslProtocols = Protocols,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                    AllowRenegotiation = false
                }, ct);
                return Finish(ssl, identity);
            }
            catch { await ssl.DisposeAsync(); throw; }
        }

        private static SecureSession Finish(SslStream ssl, X509Certificate2 identity)
        {
            // Refuses to build a session when no peer certificate is present.
            var remote = ssl.RemoteCertificate ?? throw new AuthenticationException("Pala tjetër nuk dha certifikatë.");
            return new SecureSession(ssl, Hash(identity), Hash(remote), ssl.SslProtocol, ssl.NegotiatedCipherSuite.ToString());
        }
    }
}
