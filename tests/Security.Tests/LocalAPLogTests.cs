using System;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Cylarex.Ralritec.SecureFrontia2.IO;
using Cylarex.Ralritec.SecureFrontia2.Security;
using SqlServer;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// LocalAPLog keeps its file in the working directory, so each test moves there first.
    /// </summary>
    public class LocalAPLogTests : IDisposable
    {
        private const string FileName = "APControllLog.txt";
        private const string DateTimeText = "2026/12/01 09:30:00";
        private readonly string previousDirectory = Directory.GetCurrentDirectory();
        private readonly int port;
        private readonly string server;

        public LocalAPLogTests()
        {
            // The working directory is process-wide, and Dispose restores it after each test.
            Directory.SetCurrentDirectory(TempDir.Create());
            // A port that was free a moment ago: nothing listens there until a test starts the stand-in.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            server = "127.0.0.1," + port;
            listener.Stop();
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousDirectory);
        }

        private void Write(LocalAPLog log, string personCode)
        {
            log.WriteApLog(DateTimeText, personCode, "D120", "1", "key" + personCode, server, "db", "user", "password");
        }

        private static string Decrypt(string path)
        {
            // The key is read from the private static field AES_Key, so renaming that field breaks
            // these tests.
            string key = (string)typeof(LocalAPLog).GetField("AES_Key", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return Encoding.UTF8.GetString(new CodingAesGcm(key).AesGcmDecrypt(File.ReadAllBytes(path)));
        }

        [Fact]
        public void UnsentRecordStaysEncryptedAndLimitKeepsTheLast()
        {
            // A limit of 2 keeps only the last two unsent records, so the third write drops P1.
            LocalAPLog log = new LocalAPLog(2);
            Write(log, "P1");
            // The pending file must never hold the XML as plain text.
            Assert.DoesNotContain("<root", Encoding.UTF8.GetString(File.ReadAllBytes(FileName)));

            Write(log, "P2");
            Write(log, "P3");
            string xml = Decrypt(FileName);
            Assert.DoesNotContain("P1", xml);
            Assert.Contains("<personCode>P2</personCode>", xml);
            Assert.Contains("<personCode>P3</personCode>", xml);
        }

        [Fact]
        public void FileThatDoesNotDecryptIsSetAside()
        {
            // A file that fails to decrypt is renamed with "_" and 14 digits appended, and a new
            // file is started.
            File.WriteAllText(FileName, "not encrypted");
            Write(new LocalAPLog(), "P1");

            string kept = Directory.GetFiles(".", FileName + "_*").Single();
            Assert.Matches(@"_\d{14}$", kept);
            Assert.Equal("not encrypted", File.ReadAllText(kept));
            Assert.Contains("<personCode>P1</personCode>", Decrypt(FileName));
        }

        [Fact]
        public void PendingRecordsReachTheDatabaseWhenItAnswers()
        {
            LocalAPLog log = new LocalAPLog();
            Write(log, "P1");
            Assert.True(File.Exists(FileName));

            // The pool holds the failed connect for a few seconds, as a later process would not.
            SqlConnection.ClearAllPools();
            // The server starts only after P1 has failed to reach it, so P1 is still pending when
            // P2 is written.
            TdsServer database = new TdsServer(port);
            new Thread(database.Run) { IsBackground = true }.Start();
            try
            {
                Write(log, "P2");
            }
            finally
            {
                database.Stop();
            }

            // The date reaches the database as a DateTime, so the expected text is parsed and
            // formatted in the current culture, as the server side shows it.
            string sent = DateTime.ParseExact(DateTimeText, "yyyy/MM/dd HH:mm:ss", CultureInfo.CurrentCulture).ToString(CultureInfo.CurrentCulture);
            Assert.Equal(
                new[] { "P1", "P2" }.Select(p => string.Join("\t", "PRC_LocalAPLog_D120_Insert", Dns.GetHostName(), sent, p, "D120", "1", "key" + p)),
                database.Rows);
            Assert.False(File.Exists(FileName));
        }
    }
}
