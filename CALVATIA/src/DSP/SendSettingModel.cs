/*
 * Builds SendSetting entities from database rows, keyed by the integer No column and sorted by No
 * ascending by default. Each setting holds a name, called and calling AE titles, an IP address, a
 * port and an account. Column ordinals are resolved by name from the first record and cached in
 * the instance for reuse on every later record.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace CALVATIA.DSP
{
    public class SendSettingModel : EntityDbModel<SendSetting, Int32>
    {
        /// <summary>
        /// Ascending No is the fallback order; the same array instance is handed out on each
        /// DefaultOrderBys read.
        /// </summary>
        private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("No", SortOrder.ASC) };

        /// <summary>
        /// Filled the first time ToEntity meets each column and reused afterwards, so every record
        /// converted by this instance must share one column layout.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

        protected SendSettingModel()
        {
        }

        public SendSettingModel(IDbConnection dbConnection)
            : base(dbConnection)
        {
        }

        #region RealModelDefine

        protected override OrderBy[] DefaultOrderBys
        {
            get { return _defaultOrderBys; }
        }

        #region ToEntity 구현

        /// <summary>
        /// 이 데이터베이스 모델에서 지정된 레코드를 엔터티 개체로 변환합니다.
        /// </summary>
        /// <param name="record">IDataRecord</param>
        /// <returns>변환된 엔터티 개체를 반환합니다.</returns>
        protected override SendSetting ToEntity(IDataRecord record)
        {
            if (record == null)
            {
                // Null in gives null out, with no columns read.
                return null;
            }

            if (!_indexies.ContainsKey("No"))
            {
                _indexies.Add("No", record.GetOrdinal("No"));
            }

            var entity = new SendSetting(record.GetInt32(_indexies["No"]));

            if (!_indexies.ContainsKey("Name"))
            {
                _indexies.Add("Name", record.GetOrdinal("Name"));
            }

            // Every field in this method uses a typed getter and none uses GetValueOrDefault, so
            // each column is expected to be non-null in the result set.
            entity.Name = record.GetString(_indexies["Name"]);

            if (!_indexies.ContainsKey("CalledAETitle"))
            {
                _indexies.Add("CalledAETitle", record.GetOrdinal("CalledAETitle"));
            }

            // The called and calling AE titles are kept as plain strings, with no trimming or
            // length check here.
            entity.CalledAETitle = record.GetString(_indexies["CalledAETitle"]);

            if (!_indexies.ContainsKey("CallingAETitle"))
            {
                _indexies.Add("CallingAETitle", record.GetOrdinal("CallingAETitle"));
            }

            entity.CallingAETitle = record.GetString(_indexies["CallingAETitle"]);

            if (!_indexies.ContainsKey("IPAddress"))
            {
                _indexies.Add("IPAddress", record.GetOrdinal("IPAddress"));
            }

            entity.IPAddress = record.GetString(_indexies["IPAddress"]);

            if (!_indexies.ContainsKey("Port"))
            {
                _indexies.Add("Port", record.GetOrdinal("Port"));
            }

            // Port is read as a 32-bit integer, and no range check is applied.
            entity.Port = record.GetInt32(_indexies["Port"]);

            if (!_indexies.ContainsKey("Account"))
            {
                _indexies.Add("Account", record.GetOrdinal("Account"));
            }

            entity.Account = record.GetString(_indexies["Account"]);

            return entity;
        }

        #endregion

        #endregion
    }
}
