using System;
using System.IO;
using System.Linq;
using System.Text;
using Cylarex.Ralritec.SecureFrontia2.Security;
using Xunit;

namespace Security.Tests
{
    public class CodingAesGcmTests
    {
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("暗号化するデータ");

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void BytesRoundTripForEachKeySize(int keySize)
        {
            // The same passphrase must round-trip with each of the sizes 0, 1 and 2.
            CodingAesGcm aes = new CodingAesGcm("key", keySize);
            Assert.Equal(Data, aes.AesGcmDecrypt(aes.AesGcmEncrypt(Data)));
        }

        [Fact]
        public void ChangedByteOrOtherKeyThrows()
        {
            byte[] encrypted = new CodingAesGcm("key").AesGcmEncrypt(Data);
            Assert.ThrowsAny<Exception>(() => new CodingAesGcm("other key").AesGcmDecrypt(encrypted));
            // Flipping the lowest bit of the last byte must make decryption throw rather than
            // return altered data.
            encrypted[encrypted.Length - 1] ^= 1;
            Assert.ThrowsAny<Exception>(() => new CodingAesGcm("key").AesGcmDecrypt(encrypted));
        }

        [Fact]
        public void LongKeysDifferingInLeadingBytesDoNotReadEachOther()
        {
            // These keys differ only in their first 16 characters, so those characters must count
            // in the derived key.
            byte[] encrypted = new CodingAesGcm("abcdefghijklmnop_SAME_TAIL").AesGcmEncrypt(Data);
            Assert.ThrowsAny<Exception>(() => new CodingAesGcm("ABCDEFGHIJKLMNOP_SAME_TAIL").AesGcmDecrypt(encrypted));
        }

        [Fact]
        public void StringRoundTrip()
        {
            CodingAesGcm aes = new CodingAesGcm("key");
            Assert.Equal("暗号化する文字列", aes.AesGcmDecryptString(aes.AesGcmEncryptString("暗号化する文字列")));
        }

        [Fact]
        public void FileLargerThanOneChunkRoundTripsOverLongerOldFiles()
        {
            string dir = TempDir.Create();
            // With a chunk size of 16, these 100 bytes make 7 chunks: 6 full chunks and one of 4
            // bytes.
            byte[] content = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(Path.Combine(dir, "plain"), content);
            // Both outputs are pre-filled with 1000 bytes, so the test fails if encryption or
            // decryption leaves old bytes past the new end.
            File.WriteAllBytes(Path.Combine(dir, "enc"), new byte[1000]);
            File.WriteAllBytes(Path.Combine(dir, "dec"), new byte[1000]);
            CodingAesGcm aes = new CodingAesGcm("key");

            aes.AesGcmEncrypt(new FileInfo(Path.Combine(dir, "plain")), new FileInfo(Path.Combine(dir, "enc")), 16);
            aes.AesGcmDecrypt(new FileInfo(Path.Combine(dir, "enc")), new FileInfo(Path.Combine(dir, "dec")));

            Assert.Equal(content, File.ReadAllBytes(Path.Combine(dir, "dec")));
        }
    }

    public class CodingDesTests
    {
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("暗号化するデータ");

        [Fact]
        public void DesRoundTrip()
        {
            CodingDes des = new CodingDes("desKey", "iv");
            Assert.Equal(Data, des.DecryptByte(des.EncryptByte(Data)));
        }

        [Fact]
        public void TripleDesRoundTrip()
        {
            // The key is 24 characters long, the same length as the key in the example program.
            CodingTripleDes des = new CodingTripleDes("0123456789abcdefghijklmn", "iv");
            Assert.Equal(Data, des.DecryptByte(des.EncryptByte(Data)));
        }

        [Fact]
        public void LongKeysDifferingInLeadingBytesEncryptApart()
        {
            // The keys differ only in their first 8 characters and must still give different
            // ciphertext.
            Assert.NotEqual(
                new CodingDes("abcdefgh12345678", "iv").EncryptByte(Data),
                new CodingDes("ABCDEFGH12345678", "iv").EncryptByte(Data));
        }
    }

    internal static class TempDir
    {
        public static string Create()
        {
            // Each call makes a new uniquely named folder, and the tests never delete it.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }
    }
}
