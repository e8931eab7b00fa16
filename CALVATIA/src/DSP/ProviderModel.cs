/*
 * Maps database rows to Provider entities with an int key, ordered by No ascending by default.
 * Column ordinals are cached by name on the first record and reused for later ones.
 */
using CALVATIA.DSP.Entities;
using System.Collections.Generic;
using System.Data;
using System.Text;
using CALVATIA.ServiceModel;

namespace CALVATIA.DSP
{
	public class ProviderModel : EntityDbModel<Provider, int>
	{
		private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("No", SortOrder.ASC) };

		/// <summary>
		/// Cache of column name to ordinal for this instance, so every record mapped must share one
		/// column layout. Six columns are cached, well under the capacity of 16.
		/// </summary>
		private Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

		protected ProviderModel()
		{
		}

		public ProviderModel(IDbConnection dbConnection) : base(dbConnection)
		{
		}

		protected override OrderBy[] DefaultOrderBys
		{
			get { return _defaultOrderBys; }
		}

		protected override Provider ToEntity(IDataRecord record)
		{
			if (record == null)
			{
				return null;
			}

			// No is cached and read first because the Provider constructor needs it before any
			// property can be set.
			if (!this._indexies.ContainsKey("No")) { this._indexies.Add("No", record.GetOrdinal("No")); }

			var item = new Provider(record.GetInt32(this._indexies["No"]));

			if (!this._indexies.ContainsKey("Name")) { this._indexies.Add("Name", record.GetOrdinal("Name")); }
			item.Name = record.GetString(this._indexies["Name"]);

			if (!this._indexies.ContainsKey("AETitle")) { this._indexies.Add("AETitle", record.GetOrdinal("AETitle")); }
			// All six columns use the record's own typed getters, with no default-value path, so
			// every row must hold a value in each.
			item.AETitle = record.GetString(this._indexies["AETitle"]);

			if (!this._indexies.ContainsKey("Port")) { this._indexies.Add("Port", record.GetOrdinal("Port")); }
			item.Port = record.GetInt32(this._indexies["Port"]);

			if (!this._indexies.ContainsKey("IsAnonymous")) { this._indexies.Add("IsAnonymous", record.GetOrdinal("IsAnonymous")); }
			item.IsAnonymous = record.GetBoolean(this._indexies["IsAnonymous"]);

			if (!this._indexies.ContainsKey("AllowAnonymousUsers")) { this._indexies.Add("AllowAnonymousUsers", record.GetOrdinal("AllowAnonymousUsers")); }
			item.AllowAnonymousUsers = record.GetBoolean(this._indexies["AllowAnonymousUsers"]);

			return item;
		}
	}
}
