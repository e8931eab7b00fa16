/*
 * Maps database records to Account entities for the generic entity model, sorting by Id by
 * default. The column ordinals for Id, Name and Authority are looked up by name on first use
 * within an instance and then cached. Every later record read by the same instance reuses them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using CALVATIA.DSP.Entities;
using System.Data.Common;
using CALVATIA.ServiceModel;

namespace CALVATIA.DSP
{
	public class AccountModel : EntityDbModel<Account, string>
	{
		private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("Id", SortOrder.ASC) };
		/// <summary>
		/// Cache of column ordinals by name; it relies on every record read by this instance having
		/// the same column layout.
		/// </summary>
		private Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

		protected AccountModel() { }
		public AccountModel(IDbConnection dbConnection) : base(dbConnection) { }

		protected override OrderBy[] DefaultOrderBys
		{
			get { return _defaultOrderBys; }
		}

		protected override Account ToEntity(IDataRecord record)
		{
			if (record == null)
			{
				return null;
			}

			if (!_indexies.ContainsKey("Id"))
			{
				_indexies.Add("Id", record.GetOrdinal("Id"));
			}
			var entity = new Account(record.GetString(_indexies["Id"]));

			if (!_indexies.ContainsKey("Name"))
			{
				_indexies.Add("Name", record.GetOrdinal("Name"));
			}
			entity.Name = record.GetValueOrDefault<String>(_indexies["Name"]);
			if (!_indexies.ContainsKey("Authority"))
			{
				_indexies.Add("Authority", record.GetOrdinal("Authority"));
			}
			entity.Authority = record.GetInt32(_indexies["Authority"]);

			return entity;
		}
	}
}
