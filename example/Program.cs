using System;
using System.IO;
using System.Linq;
using System.Text;
using Cylarex.Ralritec.SecureFrontia2.IO;
using Cylarex.Ralritec.SecureFrontia2.Security;

namespace Example
{
    /// <summary>
    /// Example.exe SERVER TEXT FILE: calls each job of the library once and prints the results.
    /// SERVER is host,port of the SQL Server that LocalAPLog pushes its records to.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            string server = args[0], text = args[1], file = Path.GetFullPath(args[2]);

            CodingAesGcm aes = new CodingAesGcm("example key");
            string encrypted = aes.AesGcmEncryptString(text);
            Console.WriteLine("AES-GCM: " + encrypted + " -> " + aes.AesGcmDecryptString(encrypted));

            // The .enc and .dec files are written beside the source file, and the .dec is compared
            // byte for byte with the source below.
            aes.AesGcmEncrypt(new FileInfo(file), new FileInfo(file + ".enc"));
            aes.AesGcmDecrypt(new FileInfo(file + ".enc"), new FileInfo(file + ".dec"));
            Console.WriteLine("AES-GCM file: " + file + ".enc -> " + file + ".dec, same: "
                + File.ReadAllBytes(file).SequenceEqual(File.ReadAllBytes(file + ".dec")));

            // RoundTrip takes a CodingDes, so CodingTripleDes must derive from CodingDes to be
            // passed here.
            RoundTrip("DES", new CodingDes("example!", "12345678"), text);
            RoundTrip("3DES", new CodingTripleDes("example triple des key!!", "12345678"), text);

            new ErrLogFile().WriteLog(text);
            Console.WriteLine("ErrLogFile: err0.log in " + Directory.GetCurrentDirectory());

            SystemFile systemFile = new SystemFile(Path.GetDirectoryName(file), Path.GetFileName(file) + ".dec");
            Console.WriteLine("SystemFile: exists " + systemFile.ExistFile() + ", written " + systemFile.GetLastWriteTime());
            // After the move the object still names the .dec file, so ExistFile reports false
            // until FileName is switched to the moved name.
            systemFile.MoveFile(file + ".moved");
            Console.WriteLine("SystemFile: moved to " + file + ".moved, exists " + systemFile.ExistFile());
            systemFile.FileName = Path.GetFileName(file) + ".moved";
            systemFile.DeleteFile();
            Console.WriteLine("SystemFile: deleted, exists " + systemFile.ExistFile());

            // The date uses the "yyyy/MM/dd HH:mm:ss" form that the LocalAPLog tests parse. When
            // SERVER does not answer, the record stays in APControllLog.txt in the working
            // directory.
            new LocalAPLog().WriteApLog(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), "0001", "D120", "1", text, server, "SecureFrontia", "sa", "password");
            Console.WriteLine("LocalAPLog: APControllLog.txt pending " + File.Exists("APControllLog.txt"));
        }

        /// <summary> Encrypts the text with DES or Triple DES and decrypts it again </summary>
        private static void RoundTrip(string name, CodingDes des, string text)
        {
            byte[] encrypted = des.EncryptByte(Encoding.UTF8.GetBytes(text));
            Console.WriteLine(name + ": " + Convert.ToBase64String(encrypted) + " -> " + Encoding.UTF8.GetString(des.DecryptByte(encrypted)));
        }
    }
}
