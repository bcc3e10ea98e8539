using System.IO;
using System.Text;
using Cylarex.Ralritec.SecureFrontia2.IO;
using Xunit;

namespace Security.Tests
{
    public class ErrLogFileTests
    {
        private static string Read(string path)
        {
            // The log files are expected to be written in Shift_JIS.
            return File.ReadAllText(path, Encoding.GetEncoding("Shift_JIS"));
        }

        [Fact]
        public void LinesReachErr0AsShiftJisThenRotateToErr1()
        {
            string dir = TempDir.Create();
            ErrLogFile log = new ErrLogFile(dir);
            log.WriteLog("一行目");
            // Each line carries a prefix ending in a comma before the text.
            Assert.Contains(",一行目", Read(Path.Combine(dir, "err0.log")));

            // With a limit of 1 byte, err0.log is already full, so the next line goes to err1.log
            // and err0.log keeps only the first line.
            log.MaxFileSize = 1;
            log.WriteLog("二行目");
            Assert.Contains(",二行目", Read(Path.Combine(dir, "err1.log")));
            Assert.DoesNotContain("二行目", Read(Path.Combine(dir, "err0.log")));
        }

        [Fact]
        public void ConstructorsWithNamesWriteIntoTheGivenFolder()
        {
            string dir = TempDir.Create();
            new ErrLogFile(dir, "app_").WriteLog("prefix");
            new ErrLogFile(dir, "trace", 1000).WriteLog("named");

            Assert.Contains(",prefix", Read(Path.Combine(dir, "app_err0.log")));
            // A prefix is placed before "err0.log", while a name given with a size replaces "err"
            // entirely.
            Assert.Contains(",named", Read(Path.Combine(dir, "trace0.log")));
        }
    }

    public class SystemFileTests
    {
        [Fact]
        public void ExistMoveOverTargetAndDelete()
        {
            string dir = TempDir.Create();
            File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
            File.WriteAllText(Path.Combine(dir, "b.txt"), "b");
            SystemFile file = new SystemFile(dir, "a.txt");

            Assert.True(file.ExistFile());
            Assert.Equal(File.GetLastWriteTime(Path.Combine(dir, "a.txt")), file.GetLastWriteTime());

            // Moving onto an existing file replaces its content.
            file.MoveFile(Path.Combine(dir, "b.txt"));
            Assert.False(file.ExistFile());
            Assert.Equal("a", File.ReadAllText(Path.Combine(dir, "b.txt")));

            // The object still names a.txt after the move, so FileName must be pointed at the
            // target before deleting it.
            file.FileName = "b.txt";
            file.DeleteFile();
            Assert.False(File.Exists(Path.Combine(dir, "b.txt")));
        }

        [Fact]
        public void LastWriteTimeOfMissingFileThrows()
        {
            // A missing file throws DirectoryNotFoundException, not FileNotFoundException.
            Assert.Throws<DirectoryNotFoundException>(() => new SystemFile(TempDir.Create(), "missing.txt").GetLastWriteTime());
        }
    }
}
