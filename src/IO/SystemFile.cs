/*
 * Wraps one file addressed by a directory and a name, and offers an existence check, the
 * last-write time, deletion and moving. The directory is normalized to end in a backslash whenever
 * it is assigned, so every method builds the full path as FilePath followed directly by FileName.
 */
using System;
using System.IO;

namespace Cylarex.Ralritec.SecureFrontia2.IO
{
    /// <summary>
    /// システム内で使うファイル制御を行う
    /// </summary>
    public class SystemFile
    {
        /// <summary> ファイル名 </summary>
        private string fileName;
        /// <summary> FilePath </summary>
        private string filePath;
        /// <summary> エンコード名 </summary>
        private string encodingName = "Shift_JIS";

        #region コンストラクタ

        /// <summary>
        /// コンストラクタ SystemFileクラスの初期化を行う
        /// (データベースファイル用)
        /// </summary>
        public SystemFile(string path, string name)
        {
            // Assigned through the property so that getPath normalizes it.
            this.FileName = name;
            this.FilePath = path;
        }

        #endregion

        #region プロパティ

        public string EncodingName
        {
            get { return encodingName; }
            set { encodingName = value; }
        }
        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }
        public string FilePath
        {
            get { return filePath; }
            // Every assignment goes through getPath, so an empty or null directory throws here
            // rather than at file access.
            set { filePath = getPath(value); }
        }

        #endregion

        #region Private

        /// <summary>
        /// パスを加工して、返却する
        /// </summary>
        /// <param name="path">パス</param>
        /// <returns>末尾に区切り文字の付いたパスを返す</returns>
        private string getPath(string path)
        {
            string filePath = path;

            // Only a backslash is treated as a separator. For example, data becomes data\, and
            // data\ is kept as it is.
            if (filePath[filePath.Length - 1] != '\\')
            {
                filePath += "\\";
            }

            return filePath;
        }

        #endregion


        #region Public

        /// <summary>
        /// ファイルの更新時刻を取得する
        /// </summary>
        /// <returns>ファイルの更新時刻</returns>
        public DateTime GetLastWriteTime()
        {
            DateTime lastWriteTime;

            if (this.ExistFile())
            {
                lastWriteTime = File.GetLastWriteTime(FilePath + FileName);
            }
            else
            {
                // A missing file is reported as a DirectoryNotFoundException, with the combined
                // path in the message.
                throw new DirectoryNotFoundException(FilePath + FileName + "が見つかりません。");
            }

            return lastWriteTime;
        }

        /// <summary>
        /// ファイルが存在するかチェックする
        /// </summary>
        /// <returns>true:存在する false:存在しない</returns>
        public bool ExistFile()
        {
            return File.Exists(FilePath + FileName);
        }

        /// <summary>
        /// ファイルを削除する
        /// </summary>
        public void DeleteFile()
        {
            try
            {
                // File.Delete does nothing when the file is absent, but it throws when the
                // directory itself does not exist.
                File.Delete(FilePath + FileName);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// ファイルを移動する
        /// </summary>
        public void MoveFile(string toFilePath)
        {
            try
            {
                //ファイルが存在していたら削除する
                if (File.Exists(toFilePath))
                {
                    // File.Move does not overwrite an existing target, so any file already there
                    // is deleted first. toFilePath must be a full file path, not a directory.
                    File.Delete(toFilePath);
                }
                File.Move(this.FilePath + this.FileName, toFilePath);
            }
            catch
            {
                throw;
            }
        }

        #endregion
    }
}
