/*
 * Maps CLR types to SQL Server parameter types through a table filled once in the static
 * constructor, falling back to NVarChar for any unlisted type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace ZalsaNex {
    public sealed class SqlHelper {
        private static Dictionary<Type, SqlDbType> sqlDataTypeDic;

        /// <summary>
        /// Runs once before first use; afterwards the table is only read.
        /// </summary>
        static SqlHelper() {
            sqlDataTypeDic = new Dictionary<Type, SqlDbType>();

            sqlDataTypeDic[typeof(String)] = SqlDbType.NVarChar;
            sqlDataTypeDic[typeof(Char[])] = SqlDbType.NVarChar;
            sqlDataTypeDic[typeof(Byte)] = SqlDbType.TinyInt;
            sqlDataTypeDic[typeof(Int16)] = SqlDbType.SmallInt;
            sqlDataTypeDic[typeof(Int32)] = SqlDbType.Int;
            sqlDataTypeDic[typeof(Int64)] = SqlDbType.BigInt;
            sqlDataTypeDic[typeof(Byte[])] = SqlDbType.Image;
            sqlDataTypeDic[typeof(Boolean)] = SqlDbType.Bit;
            sqlDataTypeDic[typeof(DateTime)] = SqlDbType.DateTime2;
            sqlDataTypeDic[typeof(Decimal)] = SqlDbType.Decimal;
            sqlDataTypeDic[typeof(Single)] = SqlDbType.Real;
            // Double shares the Decimal mapping with Decimal, while Single gets Real.
            sqlDataTypeDic[typeof(Double)] = SqlDbType.Decimal;
            sqlDataTypeDic[typeof(TimeSpan)] = SqlDbType.Time;
        }

        public static SqlDbType GetDbType(Type type) {
            if (sqlDataTypeDic.ContainsKey(type))
                return sqlDataTypeDic[type];

            // Nullable forms such as int? also land here, because typeof(int?) is a different key
            // from typeof(int).
            return SqlDbType.NVarChar;
        }

        /// <summary>
        /// GetDbType&lt;long&gt;() returns BigInt, the same as GetDbType(typeof(long)).
        /// </summary>
        public static SqlDbType GetDbType<T>() {
            return GetDbType(typeof(T));
        }
    }
}
