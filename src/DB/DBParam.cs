using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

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

    /// <summary> データベースのパラメータ一覧 </summary>
    public class DBParam : List<Parameter>
    {
        /// <summary> パラメータを追加する </summary>
        public void Add(string name, object value, ParamDirection direction)
        {
            this.Add(new Parameter { name = name, value = value, direction = direction });
        }

        /// <summary>
        /// SqlClientのパラメータに変換する。DataTableの値はテーブル値パラメータになる
        /// </summary>
        internal SqlParameter[] ToSqlParameters()
        {
            return this.Select(p => new SqlParameter(p.name, p.value)
            {
                Direction = p.direction == ParamDirection.Output ? ParameterDirection.Output
                    : p.direction == ParamDirection.InputOutput ? ParameterDirection.InputOutput
                    : ParameterDirection.Input
            }).ToArray();
        }
    }
}
