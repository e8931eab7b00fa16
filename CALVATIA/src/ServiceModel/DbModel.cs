/*
 * Reads typed values from data records and gives subclasses one lazily created command on a shared
 * connection. DbExecute opens the connection if it is closed, resets that command and passes it to
 * a callback. DbTransactionExecute swaps in a command bound to a new transaction, then commits or
 * rolls back by the callback's result and discards that command.
 */
using System;
using System.Data;
using System.Runtime.CompilerServices;

namespace CALVATIA.ServiceModel
{
	public static class IDataRecordExtensions
	{
		public static T GetValueOrDefault<T>(this IDataRecord record, int index)
		{
			// A negative index or a DBNull value gives default(T), for example null for int? or 0
			// for int.
			if(index < 0)
				return default;
			else if(record.IsDBNull(index))
				return default;

			var t = typeof(T);
			// Nullable<T> is unwrapped, so int? is read through GetInt32 and the boxed int then
			// unboxes into int?.
			if(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>))
				t = Nullable.GetUnderlyingType(t);

			switch(t.ToString())
			{
				case "System.String": return (T)(object)record.GetString(index);
				case "System.Boolean": return (T)(object)record.GetBoolean(index);
				case "System.Int16": return (T)(object)record.GetInt16(index);
				case "System.Int32": return (T)(object)record.GetInt32(index);
				case "System.Int64": return (T)(object)record.GetInt64(index);
				case "System.Byte": return (T)(object)record.GetByte(index);
				case "System.Decimal": return (T)(object)record.GetDecimal(index);
				case "System.Single": return (T)(object)record.GetFloat(index);
				case "System.Double": return (T)(object)record.GetDouble(index);
				case "System.DateTime": return (T)(object)record.GetDateTime(index);
				case "System.Guid": return (T)(object)record.GetGuid(index);
			}
			// Types not listed, such as TimeSpan or byte[], fall back to default(T) rather than
			// throwing.
			return default;
		}
	}

	public abstract class DbModel : IDisposable
	{
		private IDbCommand _cmd;

		protected DbModel()
			: this(null) { }

		protected DbModel(IDbConnection connection)
		{
			this.DbConnection = connection;
		}

		public IDbConnection DbConnection { get; }
		public IDbCommand DbCommand
		{
			get
			{
				if(this.DbConnection == null)
					return null;
				// The command is created on first read and reused, so all callers share one
				// command object.
				_cmd = _cmd ?? this.DbConnection.CreateCommand();
				return _cmd;
			}
			set
			{
				if(_cmd != null)
					_cmd.Dispose();
				_cmd = value;
			}
		}
		public virtual T DbExecute<T>(Func<IDbCommand, T> function, [CallerMemberName]string memberName = "")
		{
			if(function == null)
				throw new ArgumentNullException(nameof(function));
			if(this.DbConnection == null)
				throw new System.NullReferenceException(nameof(this.DbConnection));
			if(DbConnection.State == ConnectionState.Closed)
				DbConnection.Open();
			// Clearing the parameters and text keeps leftovers from the previous use of the shared
			// command out of this call.
			DbCommand.Parameters.Clear();
			DbCommand.CommandText = "";
			DbCommand.CommandType = CommandType.Text;
			return function(this.DbCommand);
		}
		public virtual bool DbTransactionExecute(Func<bool> function, [CallerMemberName]string memberName = "")
		{
			if(function == null)
				throw new ArgumentNullException(nameof(function));
			if(DbConnection == null)
				throw new NullReferenceException(nameof(DbConnection));
			if(DbConnection.State == ConnectionState.Closed)
				DbConnection.Open();
			using(var tx = DbConnection.BeginTransaction(IsolationLevel.ReadCommitted))
			{
				try
				{
					// Callbacks reach this transactional command through DbCommand, including
					// nested DbExecute calls.
					_cmd?.Dispose();
					_cmd = DbConnection.CreateCommand();
					_cmd.Transaction = tx;

					if(function())
					{
						tx.Commit();
						return true;
					}
					// A false result rolls back quietly, while an exception rolls back and
					// rethrows.
					tx.Rollback();
					return false;
				}
				catch(Exception)
				{
					tx.Rollback();
					throw;
				}
				finally
				{
					_cmd.Dispose();
					// With the field null, the next DbCommand read creates a fresh command that
					// has no transaction.
					_cmd = null;
				}
			}
		}
		public virtual void Dispose()
		{
			if(_cmd != null)
			{
				_cmd.Dispose();
				_cmd = null;
			}
		}
	}
}
