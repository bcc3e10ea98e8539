using System.Data.SqlClient;

namespace Cylarex.Ralritec.SecureFrontia2.DB
{
    /// <summary>
    /// Input is the first member, so a default Parameter has Input direction.
    /// </summary>
    public enum ParamDirection
    {
        /// <summary>
        /// 入力のみ
        /// </summary>
        Input,

        /// <summary>
        /// 出力のみ
        /// </summary>
        Output,

        /// <summary>
        /// 入出力
        /// </summary>
        InputOutput,
    }

    /// <summary> データベースのパラメータ型 </summary>
    public struct Parameter
    {
        /// <summary> パラメータ名 </summary>
        public string name;

        /// <summary> パラメータ値 </summary>
        public object value;

        /// <summary> パラメータ方向 </summary>
        public ParamDirection direction;
    }
}
