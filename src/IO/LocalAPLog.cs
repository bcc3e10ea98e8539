/*
 * Keeps an encrypted local queue of operation log entries as XML and tries to send the whole queue
 * to the database on every write. WriteApLog decrypts and loads the queue file from the current
 * directory, trims it to the configured limit, and appends a new entry built by MakeNewNode. It
 * then hands the entries to sendApLog, which loads them into a DataTable and passes that table as
 * one parameter to a stored procedure. On success the queue file is deleted; otherwise the updated
 * document is serialized, encrypted with AES-GCM and written back, so the entries are retried on
 * the next call. If anything in that path throws, the old file is kept under a timestamped name
 * and a new file holding only the current entry replaces it.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using Cylarex.Ralritec.SecureFrontia2.DB;
using Cylarex.Ralritec.SecureFrontia2.Security;

namespace Cylarex.Ralritec.SecureFrontia2.IO
{
    public class LocalAPLog
    {
        /// <summary>
        /// The key string and the file name are the same for every instance, so all instances read
        /// and write one queue file, and any instance can decrypt what another wrote.
        /// </summary>
        private static string AES_Key = "AES_KEY_PLACEHOLDER";
        private static string FILE_NAME = "APControllLog.txt";
        /// <summary>
        /// 0 means no limit; otherwise this is the number of stored entries at which the oldest one
        /// is dropped before a new one is added.
        /// </summary>
        private int _limit;

        private CodingAesGcm aes;

        /// <summary> ローカルAP制御ログテーブル </summary>
        private DataTable logTable;
        /// <summary>APごとのロック </summary>
        private object obj = new object();

        private const int UpperLimit = 100;

        public LocalAPLog(int limit = 0)
        {
            // Clamped into the range 0 to 100. For example, 150 becomes 100, -5 becomes 0 (no
            // limit), and 30 stays 30.
            _limit = limit;
            //100件を超える場合は制限値に設定
            if (_limit > UpperLimit)
            {
                _limit = UpperLimit;
            }
            //0件未満の場合は制限値なしに設定
            else if (_limit < 0)
            {
                _limit = 0;
            }

            // Uses the default keySize of 0, so the key string's UTF-8 bytes are fitted to 16
            // bytes, which selects AES-128.
            aes = new CodingAesGcm(AES_Key);
        }

        #region Private

        /// <summary>
        ///  新規にローカルAP制御ログテーブル形式テーブルを作成する
        /// </summary>
        private void MakeNewTable()
        {
            // The column order must match the order of the values passed to Rows.Add in sendApLog.
            this.logTable = new DataTable("LocalAPLog");
            this.logTable.Columns.Add("PCNAME");
            this.logTable.Columns.Add("操作日時");
            this.logTable.Columns.Add("個人コード");
            this.logTable.Columns.Add("画面No");
            this.logTable.Columns.Add("処理実行No");
            this.logTable.Columns.Add("keyデータ");
        }

        /// <summary>
        /// プロシージャ実行
        /// </summary>
        /// <param name="nodeList">送信するlog要素</param>
        /// <returns>0:成功 それ以外:失敗</returns>
        private int sendApLog(System.Xml.XmlNodeList nodeList, string server, string database, string user, string password)
        {
            // Returns whatever ExecuteProc returns, or -1 when any step throws. That includes a
            // missing child element or a dateTime that does not match the expected pattern.
            int retCode = 0;
            try
            {
                //ローカルAP制御ログテーブル形式テーブルを作る
                this.MakeNewTable();

                //ローカルAP制御ログテーブルテーブルに情報をセット
                foreach (XmlNode node in nodeList)
                {
                    // Each child looked up by name must exist, or InnerText is read on null and
                    // throws. In the date format, '/' stands for the current culture's date
                    // separator, so stored dates must use that separator.
                    this.logTable.Rows.Add(
                        node.SelectSingleNode("pcName").InnerText,
                        DateTime.ParseExact(node.SelectSingleNode("dateTime").InnerText, "yyyy/MM/dd HH:mm:ss", CultureInfo.CurrentCulture),
                        node.SelectSingleNode("personCode").InnerText,
                        node.SelectSingleNode("screenNo").InnerText,
                        node.SelectSingleNode("workNo").InnerText,
                        node.SelectSingleNode("keyData").InnerText);
                }

                //データベース操作
                using (MssqlAccess acc = new MssqlAccess(server, database, user, password, 2000, 2000))
                {
                    // The whole table goes as the single @log parameter. Because its value is a
                    // DataTable, the SqlParameter built from it becomes a table-valued parameter.
                    DBParam param = new DBParam();
                    //パラメータの設定
                    param.Clear();
                    //ローカルAP制御ログテーブル形式テーブル
                    param.Add("@log", this.logTable, ParamDirection.Input);

                    //データベースオープン
                    acc.QuickOpen(ResultStoreID.IntermediateFile);
                    acc.OpenConnection();
                    //ログ出力実行
                    retCode = acc.ExecuteProc("PRC_LocalAPLog_D120_Insert", param);
                    acc.CloseConnection();
                }
            }
            catch (Exception)
            {
                // Any failure, including while opening the connection, is folded into -1, so
                // WriteApLog keeps the queue file.
                retCode = -1;
            }
            finally
            {
                // Runs after both success and failure, so no table survives between calls;
                // MakeNewTable builds a fresh one each time.
                this.logTable.Clear();
                this.logTable = null;
            }

            return retCode;
        }

        #endregion
        public void WriteApLog(string dateTime, string personCode, string screenNo, string workNo, string keyData, string server, string database, string user, string password)
        {
            // Serializes the read, change and write of the queue file within one instance.
            // Separate instances have separate locks even though they share the file.
            lock (this.obj)
            {
                //ファイルの作成
                string logFilePath = Path.Combine(Directory.GetCurrentDirectory(), FILE_NAME);

                try
                {
                    XmlDocument xDoc = new XmlDocument();
                    // A null resolver keeps LoadXml from fetching external DTDs or entities named
                    // in the decrypted text.
                    xDoc.XmlResolver = null;

                    //XMLの取得　ファイルが暗号化してあるのでファイルを読み込んで復号して使う
                    if (File.Exists(logFilePath) == true)
                    {
                        // The file holds a 16-byte nonce followed by the ciphertext and tag.
                        // Decryption throws if the tag does not match, which sends control to the
                        // recovery branch below.
                        byte[] encXml = File.ReadAllBytes(logFilePath);
                        encXml = aes.AesGcmDecrypt(encXml);
                        string xml = Encoding.UTF8.GetString(encXml);
                        xDoc.LoadXml(xml);
                    }
                    //ファイルが存在していなかったらRoot要素を作る
                    else
                    {
                        xDoc.AppendChild(xDoc.CreateXmlDeclaration("1.0", "UTF-8", ""));
                        xDoc.AppendChild(xDoc.CreateNode(XmlNodeType.Element, "root", ""));
                    }

                    //log要素の数が制限値以上の場合は、一番古いlog要素を削除する
                    if (_limit > 0 && (xDoc.SelectNodes("root/log").Count >= _limit))
                    {
                        // Removes one entry per call: the first child of root, which is the oldest
                        // because new entries are appended at the end. For example, with a limit
                        // of 3 and 3 stored entries, this leaves 2, and the new entry brings the
                        // count back to 3.
                        XmlNode root = xDoc.SelectSingleNode("root");
                        root.RemoveChild(root.ChildNodes[0]);
                    }

                    //今回作るノード
                    XmlNode newNode = this.MakeNewNode(xDoc, dateTime, personCode, screenNo, workNo, keyData);

                    XmlNode rootNode = xDoc.SelectSingleNode("root");
                    // Selected after the trimming above, so an entry that was removed is not sent.
                    XmlNodeList xnl = xDoc.SelectNodes("root/log");

                    //既存のXMLにノードを挿入
                    rootNode.AppendChild(newNode);

                    // A non-zero result means the batch was not accepted, so the whole document,
                    // the new entry included, is written back for the next attempt.
                    if (this.sendApLog(xnl, server, database, user, password) != 0)
                    {
                        //DB処理失敗時の処理
                        string xml = this.GetXmlDocString(xDoc);
                        byte[] encXml = aes.AesGcmEncrypt(Encoding.UTF8.GetBytes(xml));
                        File.WriteAllBytes(logFilePath, encXml);
                    }
                    else
                    {
                        //存在してる場合は削除する
                        File.Delete(Path.Combine(Directory.GetCurrentDirectory(), FILE_NAME));
                    }
                }
                catch (Exception)
                {
                    //停止時のログなので、気合で何とかする
                    try
                    {
                        //処理に失敗した場合の処理を行う
                        //書き込み終了後、前回の処理が失敗ファイルの値を上書きしないように、リネームする
                        if (File.Exists(logFilePath))
                        {
                            // Keeps the failing file under a name with a yyyyMMddHHmmss suffix
                            // instead of overwriting it.
                            File.Copy(logFilePath, logFilePath + "_" + DateTime.Now.ToString("yyyyMMddHHmmss"));
                            File.Delete(logFilePath);
                        }

                        // Starts over with a document holding only the current entry; earlier
                        // entries remain only in the copied file.
                        XmlDocument newDoc = new XmlDocument();
                        newDoc.AppendChild(newDoc.CreateXmlDeclaration("1.0", "UTF-8", ""));
                        newDoc.AppendChild(newDoc.CreateNode(XmlNodeType.Element, "root", ""));

                        XmlNode newNode = this.MakeNewNode(newDoc, dateTime, personCode, screenNo, workNo, keyData);

                        XmlNode rootNode = newDoc.SelectSingleNode("root");

                        rootNode.AppendChild(newNode);

                        string xml = this.GetXmlDocString(newDoc);
                        byte[] encXml = aes.AesGcmEncrypt(Encoding.UTF8.GetBytes(xml));

                        File.WriteAllBytes(logFilePath, encXml);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// XMLドキュメント文字列を取得する
        /// </summary>
        private string GetXmlDocString(XmlDocument xml)
        {
            try
            {
                using (StringWriter sw = new StringWriter())
                using (XmlWriter xw = XmlWriter.Create(sw))
                {
                    xml.WriteTo(xw);
                    xw.Flush();
                    // Flushed first so buffered output reaches the StringWriter before its text is
                    // read.
                    return sw.GetStringBuilder().ToString();
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 新規ノード作成
        /// </summary>
        private XmlNode MakeNewNode(XmlDocument xml, string dateTime, string personCode, string screenNo, string workNo, string keyData)
        {
            //今回作るノード
            XmlNode newNode = xml.CreateNode(XmlNodeType.Element, "log", "");
            //新たにノードを作る
            XmlNode node = xml.CreateNode(XmlNodeType.Element, "pcName", "");
            // The host name is read at write time rather than passed in, so every entry records
            // the machine that queued it.
            node.InnerText = System.Net.Dns.GetHostName();
            newNode.AppendChild(node);

            // These element names must match the ones sendApLog reads with SelectSingleNode.
            node = xml.CreateNode(XmlNodeType.Element, "dateTime", "");
            node.InnerText = dateTime;
            newNode.AppendChild(node);

            node = xml.CreateNode(XmlNodeType.Element, "personCode", "");
            node.InnerText = personCode;
            newNode.AppendChild(node);

            node = xml.CreateNode(XmlNodeType.Element, "screenNo", "");
            node.InnerText = screenNo;
            newNode.AppendChild(node);

            node = xml.CreateNode(XmlNodeType.Element, "workNo", "");
            node.InnerText = workNo;
            newNode.AppendChild(node);

            node = xml.CreateNode(XmlNodeType.Element, "keyData", "");
            node.InnerText = keyData;
            newNode.AppendChild(node);

            return newNode;
        }
    }
}
