/*
 * Converts a DateTime into a Unix timestamp and maps CLR types to SQL Server parameter types.
 * ToUnixTime measures the distance from a fixed UTC epoch. The nested SqlHelper fills its lookup
 * table once in its static constructor, and GetDbType reads that table after unwrapping
 * Nullable<T>.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.TorvoNia
{
    /// <summary>
    /// Extensions API TorvoNia
    /// </summary>
    public static class TorvoNiaExtensions
    {
        #region Fields
        private static readonly DateTime UnixBaseTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        #endregion
        #region Extenders
        /// <summary>
        /// Subtract ignores DateTimeKind, so the caller must pass a UTC value for the result to
        /// count from the epoch. The cast truncates toward zero: 1.7 s after the epoch gives 1, or
        /// 1700 with inMilliseconds.
        /// </summary>
        public static long ToUnixTime(this DateTime utcDateTime, bool inMilliseconds = false)
        {
            if (inMilliseconds)
            {
                return (long)utcDateTime.Subtract(UnixBaseTime).TotalMilliseconds;
            }
            return (long)utcDateTime.Subtract(UnixBaseTime).TotalSeconds;
        }

        internal static class SqlHelper
        {
            private static readonly Dictionary<Type, System.Data.SqlDbType> TypeMap;

            static SqlHelper()
            {
                // Several CLR types can share one SQL type, as string and char[] both give
                // NVarChar.
                TypeMap = new Dictionary<Type, System.Data.SqlDbType>
                {
                    {typeof (string), System.Data.SqlDbType.NVarChar},
                    {typeof (char[]), System.Data.SqlDbType.NVarChar},
                    {typeof (byte), System.Data.SqlDbType.TinyInt},
                    {typeof (short), System.Data.SqlDbType.SmallInt},
                    {typeof (int), System.Data.SqlDbType.Int},
                    {typeof (long), System.Data.SqlDbType.BigInt},
                    {typeof (byte[]), System.Data.SqlDbType.Image},
                    {typeof (bool), System.Data.SqlDbType.Bit},
                    {typeof (DateTime), System.Data.SqlDbType.DateTime2},
                    {typeof (DateTimeOffset), System.Data.SqlDbType.DateTimeOffset},
                    {typeof (decimal), System.Data.SqlDbType.Money},
                    {typeof (float), System.Data.SqlDbType.Real},
                    {typeof (double), System.Data.SqlDbType.Float},
                    {typeof (TimeSpan), System.Data.SqlDbType.Time}
                };
            }

            public static System.Data.SqlDbType GetDbType(Type clrType)
            {
                // An int? becomes int here, while a non-nullable type yields null and is kept as
                // it is. A type missing from the table, such as Guid, reaches the throw below.
                clrType = Nullable.GetUnderlyingType(clrType) ?? clrType;

                if (TypeMap.ContainsKey(clrType))
                {
                    return TypeMap[clrType];
                }

                throw new ArgumentException(clrType.FullName + " is not a supported .NET class");
            }
        }
        #endregion
    }
}
