/*
 * Encrypts and decrypts byte arrays, Base64 strings and whole files with AES in GCM mode through
 * BouncyCastle. Every encryption draws a fresh random 16-byte nonce and returns the nonce followed
 * by the ciphertext and a 128-bit tag. Every byte decryption splits the nonce off the front in the
 * same way. The file methods write a 4-byte big-endian chunk size and then encrypt each chunk of
 * the input as a separate nonce-prefixed message, which the file decryptor reads back chunk by
 * chunk. Either constructor fits the key to 16, 24 or 32 bytes with ResizeBytesArray.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace Cylarex.Ralritec.SecureFrontia2.Security
{
    /// <summary>
    /// AES GCMモードでの暗号化／復号化を行う
    /// </summary>
    public class CodingAesGcm
    {
        /// <summary> AESの鍵を格納 </summary>
        private byte[] Key { get; set; }
        /// <summary> 鍵の長さ </summary>
        private int KeySize { get; set; }
        /// <summary> IVのサイズ </summary>
        private const int GCM_NONCE_LEN = 16;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="keySize">0:16バイト 1:24バイト 2:32バイト</param>
        public CodingAesGcm(string keyStr, int keySize = 0)
        {
            // keySize 1 selects 24 bytes and 2 selects 32. Every other value, including 0 and
            // negative numbers, selects 16.
            switch (keySize)
            {
                case 1:
                    this.KeySize = 24;
                    break;
                case 2:
                    this.KeySize = 32;
                    break;
                default:
                    this.KeySize = 16;
                    break;
            }

            // The string's UTF-8 bytes are zero-padded or XOR-folded to KeySize bytes.
            this.Key = ResizeBytesArray(System.Text.Encoding.UTF8.GetBytes(keyStr), this.KeySize);
        }

        public CodingAesGcm(byte[] keyArray, int keySize = 0)
        {
            switch (keySize)
            {
                case 1:
                    this.KeySize = 24;
                    break;
                case 2:
                    this.KeySize = 32;
                    break;
                default:
                    this.KeySize = 16;
                    break;
            }

            this.Key = ResizeBytesArray(keyArray, this.KeySize);
        }

        private static byte[] IntToBytes(int i)
        {
            // Produces big-endian bytes on any machine. For example, 1048576 becomes 00 10 00 00.
            return BitConverter.GetBytes(IPAddress.HostToNetworkOrder(i));
        }

        private static int BytesToInt(byte[] b)
        {
            return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(b, 0));
        }

        /// <summary>
        /// 暗号化する際に使用するIVを作ります。
        /// </summary>
        public byte[] AesGenerateNonce()
        {
            var nonceValue = new byte[GCM_NONCE_LEN];
            // A new random nonce on every call; the provider object is created just for this call.
            new RNGCryptoServiceProvider().GetBytes(nonceValue);
            return nonceValue;
        }

        /// <summary>
        /// 復号
        /// </summary>
        public string AesGcmDecryptString(string target)
        {
            try
            {
                // The input must be the Base64 form that AesGcmEncryptString produces; text that
                // is not valid Base64 throws FormatException.
                var encryptValue = Convert.FromBase64String(target);

                return Encoding.UTF8.GetString(this.AesGcmDecrypt(encryptValue));
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 復号
        /// </summary>
        public byte[] AesGcmDecrypt(byte[] payload)
        {
            try
            {
                //IVとデータの分離
                byte[] nonce = new byte[GCM_NONCE_LEN];
                // A payload shorter than 16 bytes gives a negative array size and throws
                // OverflowException. A payload of exactly 16 bytes leaves an empty message, which
                // then fails in DoFinal because no tag is present.
                byte[] msg = new byte[payload.Length - GCM_NONCE_LEN];

                Buffer.BlockCopy(payload, 0, nonce, 0, GCM_NONCE_LEN);
                Buffer.BlockCopy(payload, GCM_NONCE_LEN, msg, 0, payload.Length - GCM_NONCE_LEN);
                return AesGcmDecrypt(msg, nonce);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 復号
        /// </summary>
        private byte[] AesGcmDecrypt(byte[] payload, byte[] nonce)
        {
            try
            {
                var cipher = new GcmBlockCipher(new AesEngine());
                // The 128-bit tag length matches the 16 bytes the encryptor appends. The nonce
                // must be the one taken from the payload prefix.
                var parameters = new AeadParameters(new KeyParameter(this.Key,0,KeySize), 128, nonce);

                cipher.Init(false, parameters);
                // For decryption the output size is the input length minus the 16-byte tag. For
                // example, 116 bytes of ciphertext and tag give 100 bytes of plaintext.
                byte[] bytes = new byte[cipher.GetOutputSize(payload.Length)];
                int length = cipher.ProcessBytes(payload, 0, payload.Length, bytes, 0);
                // DoFinal checks the tag and throws InvalidCipherTextException when the key, nonce
                // or data do not match, so altered input never returns plaintext.
                cipher.DoFinal(bytes, length);

                return bytes;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// ファイル復号
        /// </summary>
        /// <param name="input"></param>
        /// <param name="output"></param>
        public void AesGcmDecrypt(FileInfo input, FileInfo output)
        {
            try
            {
                using (Stream encryptedStream = input.OpenRead())
                using (Stream decryptedStream = output.Open(FileMode.Create, FileAccess.Write))
                {
                    int bytesRead;
                    byte[] data;
                    // The first 4 bytes hold the chunk size, written in big-endian order by the
                    // file encryptor.
                    byte[] temp = new byte[4];

                    //BufferSize
                    encryptedStream.Read(temp, 0, temp.Length);

                    // Each encrypted chunk is the plain chunk plus 16 nonce bytes and 16 tag
                    // bytes. For example, the default 1048576 gives reads of 1048608 bytes, and
                    // only the last chunk may be shorter.
                    data = new byte[BytesToInt(temp) + GCM_NONCE_LEN + 16];

                    while ((bytesRead = encryptedStream.Read(data, 0, data.Length)) > 0)
                    {
                        if (data.Length > bytesRead)
                        {
                            // The buffer is shrunk to the bytes actually read, so the final short
                            // chunk is decrypted without stale bytes left from the previous one.
                            Array.Resize(ref data, bytesRead);
                        }
                        byte[] decrypted = AesGcmDecrypt(data);
                        decryptedStream.Write(decrypted, 0, decrypted.Length);
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 暗号
        /// </summary>
        public byte[] AesGcmEncrypt(byte[] payload)
        {
            try
            {
                // Each call gets its own nonce, so encrypting the same bytes twice gives different
                // output.
                return AesGcmEncrypt(payload, AesGenerateNonce());
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 暗号
        /// </summary>
        public string AesGcmEncryptString(string target)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(target);
                var encryptBytes = this.AesGcmEncrypt(bytes, this.AesGenerateNonce());

                return Convert.ToBase64String(encryptBytes);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 暗号
        /// </summary>
        private byte[] AesGcmEncrypt(byte[] payload, byte[] nonce)
        {
            try
            {
                var cipher = new GcmBlockCipher(new AesEngine());
                var parameters = new AeadParameters(new KeyParameter(this.Key, 0, KeySize), 128, nonce);
                cipher.Init(true, parameters);

                // The encryption output is the payload length plus the 16-byte tag. For example,
                // 100 bytes give 116, and 132 once the nonce is prefixed.
                byte[] bytes = new byte[cipher.GetOutputSize(payload.Length)];
                int length = cipher.ProcessBytes(payload, 0, payload.Length, bytes, 0);
                cipher.DoFinal(bytes, length);

                // Prefixing the nonce is what lets AesGcmDecrypt(byte[]) recover it from the first
                // 16 bytes.
                return nonce.Concat(bytes).ToArray();
            }
            catch
            {
                throw;
            }
        }

        public void AesGcmEncrypt(FileInfo input, FileInfo output)
        {
            try
            {
                // Uses 1 MiB chunks. The size is stored in the file header, so decryption needs no
                // size argument.
                AesGcmEncrypt(input, output, 1024 * 1024);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// ファイル暗号
        /// </summary>
        public void AesGcmEncrypt(FileInfo input, FileInfo output, int bufferSize)
        {
            try
            {
                using (Stream inputStream = input.OpenRead())
                using (Stream outputStream = output.Open(FileMode.Create, FileAccess.Write))
                {
                    // The header comes first: the chunk size in big-endian order, which the file
                    // decryptor reads to size its reads. An empty input produces a file holding
                    // only this header.
                    outputStream.Write(IntToBytes(bufferSize), 0, 4);
                    int bytesRead;
                    byte[] data = new byte[bufferSize];

                    while ((bytesRead = inputStream.Read(data, 0, data.Length)) > 0)
                    {
                        if (data.Length > bytesRead)
                        {
                            // Only a short read shrinks the buffer, normally on the final chunk.
                            // For example, a 2.5 MiB input with 1 MiB chunks is encrypted as
                            // chunks of 1, 1 and 0.5 MiB.
                            Array.Resize(ref data, bytesRead);
                        }

                        byte[] encrypted = AesGcmEncrypt(data);
                        outputStream.Write(encrypted, 0, encrypted.Length);
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 鍵の長さを変える
        /// </summary>
        protected byte[] ResizeBytesArray(byte[] bytes, int newSize)
        {
            // Starts zero-filled, so a short input leaves trailing zero bytes.
            byte[] newBytes = new byte[newSize];

            try
            {
                // Input up to newSize bytes is copied to the front. Longer input is XOR-folded,
                // with byte i landing at position i mod newSize. For example, 20 bytes into 16:
                // bytes 0-15 fill positions 0-15, then bytes 16-19 are XORed into positions 0-3.
                if (bytes.Length <= newSize)
                {
                    //配列サイズが足りなかったら前半に値を入れる
                    for (var i = 0; i < bytes.Length; i++)
                    {
                        newBytes[i] = bytes[i];
                    }
                }
                else
                {
                    var j = 0;

                    //配列サイズが多い場合は後半をXOR演算する
                    for (var i = 0; i < bytes.Length; i++)
                    {
                        newBytes[j++] ^= bytes[i];

                        //最後まで来たら0に戻す
                        if (j >= newBytes.Length)
                        {
                            j = 0;
                        }
                    }
                }

                return newBytes;
            }
            catch
            {
                throw;
            }
        }
    }
}
