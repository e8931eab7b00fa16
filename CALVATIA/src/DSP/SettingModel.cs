/*
 * Maps database records to Setting entities, sorted by No by default. No and Account are read
 * first because the constructor needs them, and Value is set afterwards. Each column ordinal is
 * cached by name on first use within the instance.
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
	public class SettingModel : EntityDbModel<Setting, Int32>
	{
		private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("No", SortOrder.ASC) };
		/// <summary>
		/// Ordinals are cached per instance, so the layout found in the first record is reused for
		/// every later one.
		/// </summary>
		private Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

		protected SettingModel() { }
		public SettingModel(IDbConnection dbConnection) : base(dbConnection) { }

		protected override OrderBy[] DefaultOrderBys
		{
			get { return _defaultOrderBys; }
		}

		protected override Setting ToEntity(IDataRecord record)
		{
			if (record == null)
			{
				return null;
			}

			if (!_indexies.ContainsKey("No"))
			{
				_indexies.Add("No", record.GetOrdinal("No"));
			}
			var no = record.GetInt32(_indexies["No"]);
			if (!_indexies.ContainsKey("Account"))
			{
				_indexies.Add("Account", record.GetOrdinal("Account"));
			}
			var account = record.GetString(_indexies["Account"]);
			var entity = new Setting(no, account);
			if (!_indexies.ContainsKey("Value"))
			{
				_indexies.Add("Value", record.GetOrdinal("Value"));
			}
			entity.Value = record.GetValueOrDefault<String>(_indexies["Value"]);

			return entity;
		}
	}
}
