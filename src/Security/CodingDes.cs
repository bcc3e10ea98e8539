/*
 * Encrypts and decrypts byte arrays with DES through one DESCryptoServiceProvider held by the
 * instance. The public constructors fit the key and IV to the provider's sizes with
 * ResizeBytesArray. Each call copies the current mode, key, IV and padding into the provider
 * before creating a transform, so changes to DesMode or Padding take effect on the next call.
 * Derived classes such as CodingTripleDes use the protected constructor and fields to supply their
 * own key, IV and algorithm.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Cylarex.Ralritec.SecureFrontia2.Security
{
    public class CodingDes
    {
        /// <summary>
        /// Set only by constructors; the DesKey getter returns this same array rather than a copy.
        /// </summary>
        protected byte[] _key;

        public byte[] DesKey
        {
            get { return _key; }
        }

        protected byte[] _iv;

        public byte[] DesIV
        {
            get { return _iv; }
        }

        /// <summary>
        /// デフォルト値はCBC
        /// </summary>
        protected CipherMode _mode = CipherMode.CBC;

        public CipherMode DesMode
        {
            get { return _mode; }
            set { _mode = value; }
        }

        /// <summary>
        /// デフォルトはPKCS#7
        /// </summary>
        protected PaddingMode _padding = PaddingMode.PKCS7;

        public PaddingMode Padding
        {
            get { return _padding; }
            set { _padding = value; }
        }

        /// <summary>
        /// Created along with the instance. Its default Key and IV lengths, 8 bytes each for DES,
        /// set the target sizes in the constructors.
        /// </summary>
        private DESCryptoServiceProvider des = new DESCryptoServiceProvider();

        /// <summary>
        /// Leaves _key and _iv null; a derived class must assign them before EncryptByte or
        /// DecryptByte runs.
        /// </summary>
        protected CodingDes()
        {
        }

        /// <summary>
        /// コンストラクタ
        /// key:byte型の配列
        /// iv:byte型の配列
        /// </summary>
        public CodingDes(byte[] bytKey, byte[] bytIV)
        {
            // Keys longer than 8 bytes are XOR-folded and shorter ones are zero-padded. For
            // example, a 10-byte key has bytes 8 and 9 XORed into positions 0 and 1.
            _key = ResizeBytesArray(bytKey, des.Key.Length);
            _iv = ResizeBytesArray(bytIV, des.IV.Length);
        }

        /// <summary>
        /// コンストラクタ
        /// key:string型の配列
        /// iv:string型の配列
        /// </summary>
        public CodingDes(string strKey, string strIV)
        {
            // Strings are converted with UTF-8, so a non-ASCII character counts as several bytes
            // toward the 8.
            _key = ResizeBytesArray(Encoding.UTF8.GetBytes(strKey), des.Key.Length);
            _iv = ResizeBytesArray(Encoding.UTF8.GetBytes(strIV), des.IV.Length);
        }

        /// <summary>
        /// byte配列の暗号
        /// </summary>
        public virtual byte[] EncryptByte(byte[] target)
        {
            try
            {
                //コード
                des.Mode = _mode;
                // Setting these on every call keeps the shared provider in step with the current
                // properties. The provider throws CryptographicException for a key that DES
                // classes as weak.
                des.Key = _key;
                des.IV = _iv;
                des.Padding = _padding;

                //暗号化
                byte[] bytAfter = null;
                using (MemoryStream ms = new MemoryStream())
                using (CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(target, 0, target.Length);
                    // FlushFinalBlock adds the padding. With PKCS7 the output is the input rounded
                    // up to the next multiple of 8, so 13 bytes become 16 and 16 bytes become 24.
                    cs.FlushFinalBlock();

                    //戻り値用に暗号化データ格納
                    bytAfter = ms.ToArray();
                }

                return bytAfter;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// byte配列の復号
        /// </summary>
        public virtual byte[] DecryptByte(byte[] target)
        {
            try
            {
                //コード
                des.Mode = _mode;
                des.Key = _key;
                des.IV = _iv;
                des.Padding = _padding;

                //復号化
                byte[] bytAfter = null;
                using (MemoryStream ms = new MemoryStream())
                using (CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(target, 0, target.Length);
                    // Padding is removed on the final block, so a wrong key or IV, or corrupted
                    // data, usually surfaces here as a CryptographicException for bad padding.
                    cs.FlushFinalBlock();
                    bytAfter = ms.ToArray();
                }

                return bytAfter;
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
            byte[] newBytes = new byte[newSize];

            try
            {
                // Same rule as in CodingAesGcm: short input is zero-padded, and long input is
                // folded by XORing every byte in, wrapping around every newSize bytes.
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
