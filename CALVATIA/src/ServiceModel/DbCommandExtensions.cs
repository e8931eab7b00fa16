/*
 * Extension helpers for IDbCommand that build a typed, @-prefixed parameter and stream rows
 * lazily, so the reader opens on first enumeration and closes when it ends.
 */
using System.Collections.Generic;
using System.Data;

namespace CALVATIA.ServiceModel
{
	public static class DbCommandExtensions
	{
		public static IDbDataParameter CreateParameter(this IDbCommand cmd, string name, DbType type, object value)
		{
			var parameter = cmd.CreateParameter();
			parameter.SourceColumn = name;
			parameter.ParameterName = $"@{name}";
			parameter.DbType = type;
			// A C# null is sent as DBNull, so the database receives SQL NULL.
			parameter.Value = value ?? System.DBNull.Value;
			return parameter;
		}
		public static IEnumerable<IDataRecord> EnumerateRecords(this IDbCommand cmd)
		{
			using(var reader = cmd.ExecuteReader())
			{
				while(reader.Read())
				{
					// The same reader is yielded every time, so copy values out before moving on.
					yield return reader;
				}
			}
		}
		public static IEnumerable<T> EnumerateRecords<T>(this IDbCommand cmd, System.Func<IDataRecord, T> func)
		{
			using(var reader = cmd.ExecuteReader())
			{
				while(reader.Read())
				{
					yield return func(reader);
				}
			}
		}
	}
}
