using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;

using CALVATIA.DICOM3;

using CALVATIA.ServiceModel;

using CALVATIA.DSP.Entities;

namespace CALVATIA.DSP
{
	/// <summary>
	/// User에 대한 관리 기능을 제공합니다.
	/// </summary>
	public class UserModel : EntityDbModel<User, int>
	{
		#region 생성자

		private OrderBy[] _defaultOrderBys = new OrderBy[]
		{
			new OrderBy("No", SortOrder.ASC),
		};

		/// <summary>
		/// Caches column ordinals by name for this instance, filled from the first record read.
		/// Every later record must share that column layout; a query returning the columns in
		/// another order would read the wrong fields.
		/// </summary>
		private Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

		/// <summary>
		/// 필드 초기화가 없는 생성자,
		/// json 역직렬화를 위해 사용됩니다.
		/// </summary>
		protected UserModel()
		{
		}

		/// <summary>
		/// DBMS에 접근할 수 있는 DB Connection을 매개 변수로 받는 생성자
		/// </summary>
		/// <param name="dbConnection">DBMS에 접근할 수 있는 DB Connection</param>
		public UserModel(IDbConnection dbConnection)
			: base(dbConnection)
		{
		}

		#endregion

		#region EntityDbModel

		/// <summary>
		/// 기본 정렬 규칙을 재정의합니다. 번호 오름차순으로 정렬합니다.
		/// </summary>
		protected override OrderBy[] DefaultOrderBys
		{
			get
			{
				return _defaultOrderBys;
			}
		}

		/// <summary>
		/// 재정의 필수, DataReader를 엔티티로 변환하는 방법을 정의합니다.
		/// </summary>
		/// <param name="record">DataReader</param>
		/// <returns>엔티티</returns>
		protected override User ToEntity(IDataRecord record)
		{
			// A null record maps to a null entity instead of throwing.
			if (record == null)
			{
				return null;
			}

			if (!this._indexies.ContainsKey("No"))
			{
				this._indexies.Add("No", record.GetOrdinal("No"));
			}
			// GetInt32 and GetString throw on DBNull, so the No, Provider, Name, AETitle, Port and
			// IPAddress columns must never hold null.
			int no = record.GetInt32(this._indexies["No"]);

			if (!this._indexies.ContainsKey("Provider"))
			{
				this._indexies.Add("Provider", record.GetOrdinal("Provider"));
			}
			int provider = record.GetInt32(this._indexies["Provider"]);

			var result = new User(no, provider);


			if (!this._indexies.ContainsKey("Name"))
			{
				this._indexies.Add("Name", record.GetOrdinal("Name"));
			}
			result.Name = record.GetString(this._indexies["Name"]);

			if (!this._indexies.ContainsKey("AETitle"))
			{
				this._indexies.Add("AETitle", record.GetOrdinal("AETitle"));
			}
			result.AETitle = record.GetString(this._indexies["AETitle"]);

			if (!this._indexies.ContainsKey("Port"))
			{
				this._indexies.Add("Port", record.GetOrdinal("Port"));
			}
			result.Port = record.GetInt32(this._indexies["Port"]);

			if (!this._indexies.ContainsKey("IPAddress"))
			{
				this._indexies.Add("IPAddress", record.GetOrdinal("IPAddress"));
			}
			result.IPAddress = record.GetString(this._indexies["IPAddress"]);

			return result;
		}

		#endregion

		#region 공급자, AETitle으로 User 찾기

		/// <summary>
		/// 공급자, AETitle로 User을 찾습니다.
		/// </summary>
		/// <param name="provider">공급자</param>
		/// <param name="aeTitle">AETitle</param>
		/// <returns>User 목록</returns>
		public virtual IEnumerable<User> FindFromAETitle(int provider, ApplicationEntity aeTitle)
		{
			// Provider numbers start at 1. Zero or a negative value throws before any database
			// access.
			if (provider < 1)
			{
				throw new ArgumentException("provider");
			}
			if (aeTitle == null)
			{
				throw new ArgumentNullException("aeTitle");
			}

			return this.DbExecute<User[]>((cmd) =>
			{
				string query = "SELECT * FROM Users WHERE Provider = @Provider AND AETitle = @AETitle";

				cmd.CommandText = query;

				cmd.Parameters.Add(cmd.CreateParameter("Provider", DbType.Int32, provider));
				cmd.Parameters.Add(cmd.CreateParameter("AETitle", DbType.String, (string)aeTitle));

				var result = new List<User>();
				foreach (var item in cmd.EnumerateRecords<User>(this.ToEntity))
				{
					// The SQL already filtered by title, but this C# comparison is ordinal. It
					// drops rows the database matched only loosely, for example under a
					// case-insensitive collation.
					if (item.AETitle == (string)aeTitle)
					{
						result.Add(item);
					}
				}
				// Returns an empty array, never null, when no station matches.
				return result.ToArray();
			}, "FindFromAETitle");
		}

		#endregion
	}
}
