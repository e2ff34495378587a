/*
 * Tests AlsanorMachineSigner. Ed25519 keys are kept in keys/client_ed25519.key under the app base
 * folder; a 64-byte file is rebuilt from its 32-byte seed and any other unknown size is replaced
 * with a fresh 96-byte key. The tests also cover body signing, canonical JSON, hex conversion and
 * the machine fingerprint. Signatures are checked independently with BouncyCastle.
 */
using System.Security.Cryptography;
using System.Text;
using Alsanor.Security;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Xunit;

namespace BriveRio.Tests;

public class SignerTests
{
    /// <summary>
    /// Each access creates the keys folder if needed and returns the file path; tests delete the
    /// file to force a given state.
    /// </summary>
    private static string KeyFile =>
        Path.Combine(Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "keys")).FullName, "client_ed25519.key");

    private static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        var verifier = new Ed25519Signer();
        // Init with false sets the signer up for verifying with the public key.
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
        verifier.BlockUpdate(message, 0, message.Length);
        return verifier.VerifySignature(signature);
    }

    [Fact]
    public void KeyFile_CreatedInNewLayout_ThenReloaded()
    {
        // Deleting the file forces LoadOrCreateKeys to generate new keys.
        File.Delete(KeyFile);
        var first = AlsanorMachineSigner.LoadOrCreateKeys();
        var stored = File.ReadAllBytes(KeyFile);
        // 96 bytes: the 64-byte private key (32-byte seed followed by 32-byte public key), then
        // the 32-byte public key again.
        Assert.Equal(96, stored.Length);
        Assert.Equal(first.PrivateKey, stored[..64]);
        Assert.Equal(first.PublicKey, stored[64..]);

        var again = AlsanorMachineSigner.LoadOrCreateKeys();
        Assert.Equal(first.PrivateKey, again.PrivateKey);
        Assert.Equal(first.PublicKey, again.PublicKey);
    }

    [Fact]
    public void KeyFile_OldLayoutRebuiltFromSeed_UnknownSizeReplaced()
    {
        // The seed is bytes 1..32; the 64-byte file pairs it with 32 zero bytes, and the loader
        // derives the public key from the seed, giving private = seed + public.
        var seed = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        var pub = new Ed25519PrivateKeyParameters(seed, 0).GeneratePublicKey().GetEncoded();
        try
        {
            File.WriteAllBytes(KeyFile, seed.Concat(new byte[32]).ToArray());
            var old = AlsanorMachineSigner.LoadOrCreateKeys();
            Assert.Equal(pub, old.PublicKey);
            Assert.Equal(seed.Concat(pub), old.PrivateKey);

            // A 10-byte file is replaced by a fresh 96-byte one whose first 32 bytes derive its
            // public key.
            File.WriteAllBytes(KeyFile, new byte[10]);
            var fresh = AlsanorMachineSigner.LoadOrCreateKeys();
            Assert.Equal(96, File.ReadAllBytes(KeyFile).Length);
            Assert.Equal(fresh.PublicKey, new Ed25519PrivateKeyParameters(fresh.PrivateKey, 0).GeneratePublicKey().GetEncoded());
        }
        finally
        {
            File.Delete(KeyFile);
        }
    }

    [Fact]
    public void SignBody_SignsSha256OfBodyWhenAsked_ElseTheBody_RejectsShortKey()
    {
        var keys = AlsanorMachineSigner.LoadOrCreateKeys();
        var body = Encoding.UTF8.GetBytes("{\"productId\":\"TALLER\"}");

        // With signSha256 true, the signature covers the SHA-256 digest of the body, so it
        // verifies over the digest and fails over the raw body.
        var overDigest = AlsanorMachineSigner.SignBody(body, keys.PrivateKey, signSha256: true);
        Assert.True(Verify(keys.PublicKey, SHA256.HashData(body), overDigest));
        Assert.False(Verify(keys.PublicKey, body, overDigest));

        var overBody = AlsanorMachineSigner.SignBody(body, keys.PrivateKey, signSha256: false);
        Assert.True(Verify(keys.PublicKey, body, overBody));

        // A 32-byte key is rejected; signing takes the 64-byte private key.
        Assert.Throws<ArgumentException>(() => AlsanorMachineSigner.SignBody(body, new byte[32], true));
    }

    [Fact]
    public void SerializeCanonical_SortsKeysOrdinallyAtEveryDepth_KeepsArrayOrder()
    {
        // Ordinal order puts "B" (0x42) before "a" (0x61) and "b"; nested objects inside arrays
        // are sorted too, while the array keeps its order [{...},3].
        var json = AlsanorMachineSigner.SerializeCanonical(new
        {
            b = 1,
            a = new { d = 2, c = new object[] { new { z = 1, y = 2 }, 3 } },
            B = "x"
        });
        Assert.Equal("{\"B\":\"x\",\"a\":{\"c\":[{\"y\":2,\"z\":1},3],\"d\":2},\"b\":1}", json);
    }

    [Fact]
    public void Hex_RoundTripsInEitherCase_OddLengthRejected()
    {
        // Output is lowercase, mixed-case input parses, and "abc" has an odd length so it is
        // rejected.
        Assert.Equal("abcd01", AlsanorMachineSigner.BytesToHex(new byte[] { 0xAB, 0xCD, 0x01 }));
        Assert.Equal(new byte[] { 0xAB, 0xCD, 0x01 }, AlsanorMachineSigner.HexToBytes("ABcd01"));
        Assert.Throws<ArgumentException>(() => AlsanorMachineSigner.HexToBytes("abc"));
    }

    [Fact]
    public void MachineFingerprint_IsStableSha256Hex()
    {
        // 64 lowercase hex characters are the 32 bytes of a SHA-256 digest, and a second call
        // gives the same value.
        var fp = AlsanorMachineSigner.ComputeMachineFp();
        Assert.Matches("^[0-9a-f]{64}$", fp);
        Assert.Equal(fp, AlsanorMachineSigner.ComputeMachineFp());
    }
}
