/*
 * xUnit tests for StrongName's hex helpers, key file readers, RSA conversions, token computation
 * and container install, using key.snk and key.pfx from the working directory. Malformed blobs
 * come from KeyWith, which changes one byte of a copy of the shared key.
 */
namespace NetEncryptor.Tests
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using Xunit;

    public class StrongNameTests
    {
        // key.snk was made with Mono's `sn -k`; `sn -tp key.snk` prints this token.
        private const string KeyToken = "9A7CF63376272DD3";
        /// <summary>
        /// Read once and shared by every test, so it must stay unmodified; KeyWith clones it before
        /// changing a byte.
        /// </summary>
        private static readonly byte[] Key = File.ReadAllBytes("key.snk");

        private static byte[] KeyWith(int offset, byte value)
        {
            byte[] blob = (byte[])Key.Clone();
            blob[offset] = value;
            return blob;
        }

        [Fact]
        public void HexRoundTrips()
        {
            // Output is upper case with two digits per byte, so 0x00 and 0x0F keep their leading
            // zero.
            Assert.Equal("00AB0F", StrongName.ToHex(new byte[] { 0x00, 0xAB, 0x0F }));
            Assert.Equal("", StrongName.ToHex(new byte[0]));
            // Lower and upper case digits are both accepted.
            Assert.Equal(new byte[] { 0x00, 0xAB, 0x0F }, StrongName.FromHex("00ab0F"));
            Assert.Empty(StrongName.FromHex(""));
        }

        [Fact]
        public void FromHexRejectsBadText()
        {
            Assert.Throws<FormatException>(() => StrongName.FromHex("0G"));
            // An odd digit count, three here, fails with a range error rather than a format error.
            Assert.Throws<ArgumentOutOfRangeException>(() => StrongName.FromHex("ABC"));
        }

        [Fact]
        public void ReadSnkFileGivesTheFileOrRejectsIt()
        {
            Assert.Equal(Key, StrongName.ReadSnkFile("key.snk"));
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, KeyWith(0, 0x06));
            Assert.Throws<CryptographicException>(() => StrongName.ReadSnkFile(path));
            File.Delete(path);
        }

        [Fact]
        public void ConvertToRSAGivesAKeyThatSigns()
        {
            using (RSACryptoServiceProvider rsa = StrongName.ConvertToRSA(Key))
            {
                Assert.Equal(1024, rsa.KeySize);
                byte[] data = { 1, 2, 3 };
                // Signing needs the private key, so a successful sign and verify shows the private
                // part was imported.
                byte[] signature = rsa.SignData(data, "SHA1");
                Assert.True(rsa.VerifyData(data, "SHA1", signature));
            }
        }

        [Theory]
        [InlineData(0, 0x06)]  // type
        [InlineData(1, 0x03)]  // version
        [InlineData(5, 0xA4)]  // algorithm
        [InlineData(11, 0x31)] // magic "RSA1"
        public void ConvertToRSARejectsABadHeader(int offset, byte value)
        {
            // Each case corrupts one header field, and ConvertToRSA must throw instead of
            // importing it.
            Assert.Throws<CryptographicException>(() => StrongName.ConvertToRSA(KeyWith(offset, value)));
        }

        [Fact]
        public void ConvertToStrongNameRoundTrips()
        {
            // Converting to RSA and back must reproduce the .snk bytes exactly.
            Assert.Equal(Key, StrongName.ConvertToStrongName(StrongName.ConvertToRSA(Key)));
        }

        [Fact]
        public void ReadPfxFileGivesThePrivateKey()
        {
            byte[] blob = StrongName.ReadPfxFile("key.pfx", "secret");
            RSA cert = (RSA)new X509Certificate2("key.pfx", "secret").PublicKey.Key;
            // Only the modulus is compared, because the certificate exposes just the public key.
            Assert.Equal(cert.ExportParameters(false).Modulus, StrongName.ConvertToRSA(blob).ExportParameters(false).Modulus);
            Assert.Throws<CryptographicException>(() => StrongName.ReadPfxFile("key.pfx", "wrong"));
        }

        [Fact]
        public void GetPublicKeyTokenMatchesSn()
        {
            Assert.Equal(KeyToken, StrongName.GetPublicKeyToken(Key));
        }

        [Fact]
        public void GetPublicKeyTokenRejectsAnotherBlob()
        {
            var e = Assert.Throws<InvalidOperationException>(() => StrongName.GetPublicKeyToken(KeyWith(0, 0x06)));
            Assert.Contains("2148073475", e.Message); // NTE_BAD_KEY
        }

        [Fact]
        public void StrongNameKeyInstallTakesANameOnce()
        {
            string name = Guid.NewGuid().ToString();
            Assert.True(StrongName.StrongNameKeyInstall(name, Key, Key.Length));
            // A second install under the same name returns false instead of replacing the key.
            Assert.False(StrongName.StrongNameKeyInstall(name, Key, Key.Length));
            // A corrupted blob under a fresh name is also refused with false, not an exception.
            Assert.False(StrongName.StrongNameKeyInstall(Guid.NewGuid().ToString(), KeyWith(0, 0x06), Key.Length));
        }
    }
}
