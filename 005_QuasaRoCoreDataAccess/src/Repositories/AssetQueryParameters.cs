/*
 * Holds the pieces of an asset query in one object whose properties are read-only: a select
 * statement, an optional WHERE fragment with its SqlParameters, the id column name, and id filters
 * as a minimum, a maximum and a list.
 */
using System.Collections.Generic;
using System.Data.SqlClient;

namespace QuasaRo.Core.DataAccess.Repositories
{
    internal class AssetQueryParameters
    {
        /// <summary>
        /// Chains to the full constructor with null for both whereSql and parameters, so readers of
        /// WhereSql and SqlParameters must allow null.
        /// </summary>
        public AssetQueryParameters(string selectSql, string idField, int? minId, int? maxId, System.Collections.Generic.IList<int> inId)
            : this(selectSql, null, null, idField, minId, maxId, inId) { }


        /// <summary>
        /// Stores each argument as given, without null checks or copying, so later changes to the
        /// passed lists show through SqlParameters and InId.
        /// </summary>
        public AssetQueryParameters(string selectSql, string whereSql, System.Collections.Generic.IList<System.Data.SqlClient.SqlParameter> parameters, string idField, int? minId, int? maxId, System.Collections.Generic.IList<int> inId)
        {
            SelectSql = selectSql;
            SqlParameters = parameters;
            WhereSql = whereSql;
            IdField = idField;
            MinId = minId;
            MaxId = maxId;
            InId = inId;
        }


        public System.Collections.Generic.IList<System.Data.SqlClient.SqlParameter> SqlParameters { get; }


        public string SelectSql { get; }


        public string WhereSql { get; }


        public int? MinId { get; }


        public int? MaxId { get; }


        public System.Collections.Generic.IList<int> InId { get; }


        public string IdField { get; }
    }
}
