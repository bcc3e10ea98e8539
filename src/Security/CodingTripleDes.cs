using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Cylarex.Ralritec.SecureFrontia2.Security
{
    public class CodingTripleDes : CodingDes
    {
        /// <summary>
        /// The base class constructor leaves _key and _iv null, so these constructors must set both
        /// before use.
        /// </summary>
        private TripleDESCryptoServiceProvider triple_des = new TripleDESCryptoServiceProvider();

        /// <summary>
        /// コンストラクタ
        /// key:byte型の配列
        /// iv:byte型の配列
        /// </summary>
        public CodingTripleDes(byte[] bytKey, byte[] bytIV)
        {
            // The Triple DES provider's default key is 24 bytes and its IV is 8 bytes, so inputs
            // are folded to those sizes. A key of 8 bytes or fewer would leave subkeys two and
            // three both zero, which the provider rejects as weak, so it takes a 16-byte key.
            _key = ResizeBytesArray(bytKey, bytKey.Length <= 8 ? 16 : triple_des.Key.Length);
            _iv = ResizeBytesArray(bytIV, triple_des.IV.Length);
        }

        /// <summary>
        /// コンストラクタ
        /// key:string型の配列
        /// iv:string型の配列
        /// </summary>
        public CodingTripleDes(string strKey, string strIV)
            : this(Encoding.UTF8.GetBytes(strKey), Encoding.UTF8.GetBytes(strIV))
        {
        }

        /// <summary>
        /// Overrides the base method so the Triple DES provider is used. The base DES provider is
        /// still created but stays unused by this class.
        /// </summary>
        public override byte[] EncryptByte(byte[] target)
        {
            try
            {
                //コード
                triple_des.Mode = _mode;
                triple_des.Key = _key;
                triple_des.IV = _iv;
                triple_des.Padding = _padding;

                //暗号化
                byte[] bytAfter = null;
                using (MemoryStream ms = new MemoryStream())
                using (CryptoStream cs = new CryptoStream(ms, triple_des.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(target, 0, target.Length);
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

        public override byte[] DecryptByte(byte[] target)
        {
            try
            {
                //コード
                triple_des.Mode = _mode;
                triple_des.Key = _key;
                triple_des.IV = _iv;
                triple_des.Padding = _padding;

                //復号化
                byte[] bytAfter = null;
                using (MemoryStream ms = new MemoryStream())
                using (CryptoStream cs = new CryptoStream(ms, triple_des.CreateDecryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(target, 0, target.Length);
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
    }
}
