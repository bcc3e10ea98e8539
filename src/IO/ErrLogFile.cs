/*
 * Appends timestamped text lines to a pair of rotating log files. Each constructor fixes both
 * paths once through setFilePath, from either a prefix plus err0.log and err1.log or a given base
 * name plus 0.log and 1.log. On every write, WriteLog asks getFileName which of the two to use, so
 * the choice follows the files' current sizes and access times. Writes are serialized per instance
 * by a lock, and any failure while writing is swallowed so logging never throws to the caller.
 */
using System;
using System.IO;
using System.Text;

namespace Cylarex.Ralritec.SecureFrontia2.IO
{
    /// <summary>
    /// SF2_EXE起動直後から、SF2_ADMIN終了直後までのログ情報を保
    /// 存するファイル制御を行う
    /// </summary>
    public class ErrLogFile
    {
        #region 入出力用の生成

        /// <summary> エンコードの設定 </summary>
        private const string ENCODING_NAME = "Shift_JIS";
        /// <summary> メモリ情報ログファイル名 </summary>
        private const string ERR0_FILENAME = "err0.log";
        /// <summary> メモリ情報ログファイル名 </summary>
        private const string ERR1_FILENAME = "err1.log";
        /// <summary> メモリ情報ログファイルのパス </summary>
        private string err0Dir;
        /// <summary> メモリ情報ログファイルのパス </summary>
        private string err1Dir;

        #endregion

        #region プール管理

        /// <summary> メモリ情報ログファイル1件の最大サイズ </summary>
        private long _maxFileSize = 5000000L;
        /// <summary>
        /// Guards WriteLog for this instance only; two instances pointed at the same files do not
        /// share it.
        /// </summary>
        private object thisLock = new object();

        #endregion

        /// <summary> メモリ情報ログファイル1件の最大サイズ プロパティ</summary>
        public long MaxFileSize
        {
            get { return _maxFileSize; }
            // A new value applies from the next getFileName call. A file whose size equals the cap
            // already counts as full, because the checks use >=.
            set { _maxFileSize = value; }
        }

        /// <summary> ファイルの先頭文字列 </summary>
        private string fileNameHedder = string.Empty;
        /// <summary> ファイル名 </summary>
        private string assign_filename = string.Empty;

        #region コンストラクタ

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ErrLogFile()
        {
            // Uses the process's current directory as it is at construction time, with no prefix,
            // so the files are err0.log and err1.log there.
            this.setFilePath(Directory.GetCurrentDirectory());
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ErrLogFile(string path, string fileNameHedder)
        {
            // Must be set before setFilePath runs, because that method reads it while building
            // both paths.
            this.fileNameHedder = fileNameHedder;
            this.setFilePath(path);
        }

        /// <summary>
        /// コンストラクタ ログファイル名と最大ファイルサイズを指定できる
        /// </summary>
        public ErrLogFile(string path, string fileName, int fileSize)
        {
            // Set before setFilePath so that method takes the named-file branch. For example, path
            // logs and name trace give logs\trace0.log and logs\trace1.log.
            this.assign_filename = fileName;
            this.setFilePath(path);
            // Overrides the 5000000-byte default; because the argument is an int, this constructor
            // cannot set a cap above int.MaxValue.
            _maxFileSize = fileSize;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ErrLogFile(string path)
        {
            this.setFilePath(path);
        }

        #endregion

        /// <summary>
        /// FilePathの設定 ファイル名のみは固定
        /// </summary>
        private void setFilePath(string path)
        {
            // A non-empty assigned name wins over the prefix. For example, prefix app_ with path
            // logs yields logs\app_err0.log and logs\app_err1.log.
            if (assign_filename == string.Empty)
            {
                this.err0Dir = this.getPath(path) + this.fileNameHedder + ERR0_FILENAME;
                this.err1Dir = this.getPath(path) + this.fileNameHedder + ERR1_FILENAME;
            }
            else
            {
                this.err0Dir = this.getPath(path) + this.assign_filename + "0.log";
                this.err1Dir = this.getPath(path) + this.assign_filename + "1.log";
            }
        }

        #region WriteLog

        /// <summary>
        /// ログファイルにデータを出力する
        /// </summary>
        /// <param name="message">書き込むログ内容</param>
        public void WriteLog(string message)
        {
            lock (this.thisLock)
            {
                try
                {
                    // The writer is opened in append mode and closed on every call, so no handle
                    // is held between writes. getFileName runs inside the lock, so choosing the
                    // file and writing to it happen together.
                    using (StreamWriter sw = new StreamWriter(
                        this.getFileName(), true, Encoding.GetEncoding(ENCODING_NAME)))
                    {
                        // DateTime.Now is read twice, so the date and time parts come from two
                        // separate readings. Both are formatted in the current culture, and a
                        // comma separates them from the message.
                        string logMessage = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString();
                        logMessage += "," + message;

                        sw.WriteLine(logMessage);
                    }
                }
                catch
                {
                    //ログ書込み失敗時は何事もなかったのように振る舞う
                }
            }
        }

        /// <summary>
        /// ログファイルにデータを出力する
        /// </summary>
        /// <param name="ex">書き込む例外</param>
        public void WriteLog(Exception ex)
        {
            if (ex != null)
            {
                // The message and stack trace are joined by a space; a null exception writes
                // nothing at all.
                this.WriteLog(ex.Message + " " + ex.StackTrace);
            }
        }

        #endregion

        #region Private

        /// <summary>
        /// データファイル名を取得する
        /// </summary>
        /// <returns name="filePath">ファイルパス</returns>
        private string getFileName()
        {
            // Picks the target file. err0 is used while it is missing or under the cap; then err1
            // while it is missing or under the cap. When both are full, the one with the earlier
            // last access time is deleted and becomes the target. For example, with a cap of 100,
            // err0 at 120 bytes and err1 at 40 bytes, err1 is chosen. A size check before each
            // write means a file can exceed the cap by one line.
            try
            {
                string filePath;
                if (File.Exists(err0Dir))
                {
                    FileInfo fi0 = new FileInfo(err0Dir);
                    //maxFileSizeに達するまでは0に書く
                    if (fi0.Length >= _maxFileSize)
                    {
                        if (File.Exists(err1Dir))
                        {
                            FileInfo fi1 = new FileInfo(err1Dir);
                            if (fi1.Length >= _maxFileSize)
                            {
                                //アクセス時間の早いファイルを削除する
                                if (File.GetLastAccessTime(err0Dir) > File.GetLastAccessTime(err1Dir))
                                {
                                    // err0 was accessed more recently, so err1 is the older file.
                                    // On equal times the else branch chooses err0 instead.
                                    filePath = err1Dir;
                                }
                                else
                                {
                                    filePath = err0Dir;
                                }
                                // Deleting the file makes the StreamWriter create it afresh, so
                                // logging restarts there from an empty file, and later writes fall
                                // back to the err0-first order.
                                File.Delete(filePath);
                            }
                            else
                            {
                                filePath = err1Dir;
                            }
                        }
                        else
                        {
                            filePath = err1Dir;
                        }
                    }
                    else
                    {
                        filePath = err0Dir;
                    }
                }
                else
                {
                    filePath = err0Dir;
                }

                return filePath;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// パスを加工して、返却する
        /// </summary>
        /// <param name="path">パス</param>
        /// <returns>末尾に区切り文字の付いたパスを返す</returns>
        private string getPath(string path)
        {
            string filePath = path;

            // An empty path throws IndexOutOfRangeException here and a null path throws
            // NullReferenceException. Only a backslash counts as a separator, so a trailing slash
            // still gets a backslash appended.
            if (filePath[filePath.Length - 1] != '\\')
            {
                filePath += "\\";
            }

            return filePath;
        }

        #endregion
    }
}
