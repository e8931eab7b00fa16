/*
 * Maps database rows to Password entities, ordered by Id ascending by default.
 */
using CALVATIA.DSP.Entities;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using CALVATIA.ServiceModel;

namespace CALVATIA.DSP
{
	public class PasswordModel : EntityDbModel<Password, string>
	{
		private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("Id", SortOrder.ASC) };

		protected PasswordModel()
		{
		}
		public PasswordModel(IDbConnection dbConnection) : base(dbConnection)
		{
		}

		protected override OrderBy[] DefaultOrderBys
		{
			get { return _defaultOrderBys; }
		}

		protected override Password ToEntity(IDataRecord record)
		{
			if (record == null)
			{
				return null;
			}
			// Unlike the other models here, ordinals are looked up by name on every record. Id
			// goes through the constructor and Value is set afterwards.
			var item = new Password(record.GetString(record.GetOrdinal("Id")))
			{
				Value = record.GetString(record.GetOrdinal("Value"))
			};
			return item;
		}
	}
}
