using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace NorvoRio.Remote.Core.Security;

/// <summary>
/// Autentikim ku fjalëkalimi s'shkon kurrë mbi rrjet — as i hashuar.
///
/// SRP-6a me grupin standard RFC 5054 (2048-bit) dhe SHA-256. Pas llogaritjes së sekretit
/// të përbashkët, të dy palët shkëmbejnë konfirmime HMAC të lidhura me kanalin, kështu që
/// secila pohon tjetrën.
/// </summary>
public static class SrpAuth
{
    private static readonly Srp6GroupParameters Group = Srp6StandardGroups.rfc5054_2048;

    /// <summary>Identiteti publik i SRP. S'është sekret: vetëm `username` në protokoll.</summary>
    private const string Identity = "norvorio-remote-support";

    private static byte[] Confirm(byte[] key, string label, byte[] channelBinding)
    {
        // The label keeps the viewer and host confirmations distinct, so one side's value cannot
        // be echoed back as the other's.
        var tag = Encoding.ASCII.GetBytes("PDR-SRP-" + label);
        var msg = new byte[tag.Length + channelBinding.Length];
        tag.CopyTo(msg, 0);
        // Appending the channel binding ties the confirmation to this connection; a value captured
        // on another channel will not match.
        channelBinding.CopyTo(msg, tag.Length);
        return HMACSHA256.HashData(key, msg);
    }

    /// <summary>Normalizon fjalëkalimin: pa hapësira e viza, me shkronja të mëdha.</summary>
    public static string Normalize(string password) =>
        password.Replace(" ", "").Replace("-", "").Trim().ToUpperInvariant();

    /// <summary>Gjeneron fjalëkalim të përkohshëm me 8 shenja (pa 0/O/1/I, i lehtë për t'u diktuar).</summary>
    public static string GenerateTemporaryPassword()
    {
        // 31 symbols without 0, O, 1 and I; eight picks give 31^8, about 8.5e11 possible
        // passwords.
        const string alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
        Span<char> chars = stackalloc char[8];
        for (int i = 0; i < chars.Length; i++)
            chars[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
        return new string(chars);
    }

    public sealed class Server
    {
        private readonly byte[] _salt;
        private readonly byte[] _channelBinding;
        private readonly Srp6Server _srp = new();
        private readonly BigInteger _b;
        private byte[]? _key;

        public Server(string password, byte[] channelBinding)
        {
            _channelBinding = channelBinding;
            // A fresh salt per server instance means a verifier from one session says nothing
            // about another, even for the same password.
            _salt = RandomNumberGenerator.GetBytes(32);

            // v = g^x mod N, ku x = H(salt, I, fjalëkalimi i normalizuar)
            var gen = new Srp6VerifierGenerator();
            gen.Init(Group, new Sha256Digest());
            var v = gen.GenerateVerifier(
                _salt,
                Encoding.UTF8.GetBytes(Identity),
                Encoding.UTF8.GetBytes(Normalize(password)));

            _srp.Init(Group, v, new Sha256Digest(), new SecureRandom());
            _b = _srp.GenerateServerCredentials();
        }

        /// <summary>Fillesa nga serveri: kripa dhe B.</summary>
        public (byte[] Salt, byte[] ServerPublic) Start() => (_salt, _b.ToByteArrayUnsigned());

        /// <summary>
        /// Merr A-në, llogarit të njëjtin `S`, dhe verifikon se klienti ka fjalëkalimin e
        /// njëjtë pa e nxjerrë atë. Kthen konfirmimin e host-it, ose `null` nëse A s'është
        /// e vlefshme ose konfirmimi i shikuesit s'përputhet.
        /// </summary>
        public byte[]? Finish(byte[] clientPublic, byte[] viewerConfirm)
        {
            BigInteger s;
            // A value of A that is zero modulo N would force the secret; BouncyCastle rejects it
            // with a CryptoException, which ends the handshake here.
            try { s = _srp.CalculateSecret(new BigInteger(1, clientPublic)); }
            catch (CryptoException) { return null; }       // A ≡ 0 (mod N)

            // The raw secret S is hashed into a 32-byte key before use, giving both sides the same
            // fixed-length HMAC key.
            _key = SHA256.HashData(s.ToByteArrayUnsigned());
            // The host checks the viewer's proof first and only then reveals its own, so a wrong
            // password yields nothing that confirms the host's secret.
            if (!CryptographicOperations.FixedTimeEquals(Confirm(_key, "viewer", _channelBinding), viewerConfirm))
                return null;
            return Confirm(_key, "host", _channelBinding);
        }

        public byte[]? SessionKey => _key;
    }

    /// <summary>Ana e shikuesit të protokollit.</summary>
    public sealed class Client
    {
        private readonly byte[] _channelBinding;
        private readonly Srp6Client _srp = new();
        private byte[]? _key;

        public Client(byte[] channelBinding)
        {
            _channelBinding = channelBinding;
            _srp.Init(Group, new Sha256Digest(), new SecureRandom());
        }

        /// <summary>
        /// Merr kripën dhe B-në, llogarit A-në dhe sekretin e përbashkët, dhe kthen A-në
        /// bashkë me konfirmimin e shikuesit.
        /// </summary>
        public (byte[] ClientPublic, byte[] ViewerConfirm) Respond(string password, byte[] salt, byte[] b)
        {
            var a = _srp.GenerateClientCredentials(
                salt,
                Encoding.UTF8.GetBytes(Identity),
                Encoding.UTF8.GetBytes(Normalize(password)));

            // BouncyCastle's client rejects a B that is zero modulo N by throwing; the exception
            // passes to the caller.
            BigInteger s = _srp.CalculateSecret(new BigInteger(1, b));
            _key = SHA256.HashData(s.ToByteArrayUnsigned());

            return (a.ToByteArrayUnsigned(), Confirm(_key, "viewer", _channelBinding));
        }

        /// <returns>true nëse host-i e njeh të njëjtin fjalëkalim.</returns>
        public bool VerifyHost(byte[] hostConfirm) =>
            _key is not null && CryptographicOperations.FixedTimeEquals(
                Confirm(_key, "host", _channelBinding), hostConfirm);
    }
}
