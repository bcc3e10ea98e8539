using System;
using System.Data;
using System.Data.SqlClient;

namespace Cylarex.Ralritec.SecureFrontia2.DB
{
    /// <summary> 結果の保存先 </summary>
    public enum ResultStoreID
    {
        /// <summary> 中間ファイル </summary>
        IntermediateFile,
    }

    /// <summary>
    /// SQL Serverへのアクセスを行う (System.Data.SqlClient, SQL Server認証)
    /// </summary>
    public class MssqlAccess : IDisposable
    {
        /// <summary> 接続文字列 </summary>
        private string connectionString;
        /// <summary> コマンドタイムアウト(秒) </summary>
        private int commandTimeout;
        /// <summary> 接続 </summary>
        private SqlConnection connection;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="connectTimeout">接続タイムアウト(ミリ秒)</param>
        /// <param name="commandTimeout">コマンドタイムアウト(ミリ秒)</param>
        public MssqlAccess(string server, string database, string user, string password, int connectTimeout, int commandTimeout)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = server;
            builder.InitialCatalog = database;
            builder.UserID = user;
            builder.Password = password;
            builder.Encrypt = false;
            // Both timeouts arrive in milliseconds and are rounded up to whole seconds before they
            // reach SqlClient.
            builder.ConnectTimeout = ToSeconds(connectTimeout);
            this.connectionString = builder.ConnectionString;
            this.commandTimeout = ToSeconds(commandTimeout);
        }

        /// <summary>
        /// ミリ秒を秒に切り上げる (SqlClientは秒で数え、0は無制限になるので最低1秒)
        /// </summary>
        private static int ToSeconds(int milliseconds)
        {
            // For example, 1 and 1000 give 1, 1001 gives 2, and 0 or a negative value gives 1.
            return Math.Max(1, (milliseconds + 999) / 1000);
        }

        /// <summary>
        /// 接続を準備する。結果を読み返さないので保存先は使わない
        /// </summary>
        public void QuickOpen(ResultStoreID storeId)
        {
            // Only the connection object is created here, and storeId is never read. This must run
            // before OpenConnection, ExecuteProc, CloseConnection and Dispose have anything to act
            // on.
            this.connection = new SqlConnection(this.connectionString);
        }

        /// <summary> データベースオープン </summary>
        public void OpenConnection()
        {
            this.connection.Open();
        }

        /// <summary> データベースクローズ </summary>
        public void CloseConnection()
        {
            this.connection.Close();
        }

        /// <summary>
        /// ストアドプロシージャを実行する
        /// </summary>
        /// <returns>プロシージャの戻り値</returns>
        public int ExecuteProc(string procName, DBParam param)
        {
            // The using block disposes only the command. The connection stays open for further
            // calls until CloseConnection or Dispose.
            using (SqlCommand cmd = new SqlCommand(procName, this.connection))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = this.commandTimeout;
                cmd.Parameters.AddRange(param.ToSqlParameters());
                // The return-value parameter is added after the caller's parameters, so no name
                // from DBParam may be @RETURN_VALUE.
                SqlParameter ret = cmd.Parameters.Add("@RETURN_VALUE", SqlDbType.Int);
                ret.Direction = ParameterDirection.ReturnValue;
                cmd.ExecuteNonQuery();
                // The value is only filled in once ExecuteNonQuery has returned.
                return (int)ret.Value;
            }
        }

        /// <summary> 接続を破棄する </summary>
        public void Dispose()
        {
            // This allows Dispose to run even when QuickOpen never did.
            if (this.connection != null)
            {
                this.connection.Dispose();
            }
        }
    }
}
