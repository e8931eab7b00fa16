/*
 * Turns report rows into Report entities keyed by the integer No column, and sorts by No ascending
 * when no order is given. ToEntity resolves each column ordinal once per model instance and caches
 * it. It then builds the entity from the key and fills the remaining fields.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace CALVATIA.DSP
{
    public class ReportModel : EntityDbModel<Report, Int32>
    {
        /// <summary>
        /// One ascending key, so reports come back in No order by default; the same array is
        /// returned on each DefaultOrderBys read.
        /// </summary>
        private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("No", SortOrder.ASC) };

        /// <summary>
        /// Ordinal cache shared by all ToEntity calls on this instance; the first record's layout
        /// is assumed for every later one.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

        protected ReportModel()
        {
        }

        public ReportModel(IDbConnection dbConnection)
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
        protected override Report ToEntity(IDataRecord record)
        {
            if (record == null)
            {
                return null;
            }

            if (!_indexies.ContainsKey("No"))
            {
                _indexies.Add("No", record.GetOrdinal("No"));
            }

            // No is the key and must be readable as a 32-bit integer.
            var entity = new Report(record.GetInt32(_indexies["No"]));

            if (!_indexies.ContainsKey("StudyInstanceUID"))
            {
                _indexies.Add("StudyInstanceUID", record.GetOrdinal("StudyInstanceUID"));
            }

            entity.StudyInstanceUID = record.GetString(_indexies["StudyInstanceUID"]);

            if (!_indexies.ContainsKey("Name"))
            {
                _indexies.Add("Name", record.GetOrdinal("Name"));
            }

            // Name is the only field here read through GetValueOrDefault; the others use typed
            // getters directly.
            entity.Name = record.GetValueOrDefault<string>(_indexies["Name"]);

            if (!_indexies.ContainsKey("Status"))
            {
                _indexies.Add("Status", record.GetOrdinal("Status"));
            }

            // The integer is cast straight to ReportStatus with no range check, so a value with no
            // matching enum member is kept as that raw number.
            entity.Status = (ReportStatus)record.GetInt32(_indexies["Status"]);

            if (!_indexies.ContainsKey("DocumentCount"))
            {
                _indexies.Add("DocumentCount", record.GetOrdinal("DocumentCount"));
            }

            // DocumentCount is read with GetInt32, so the result set must carry it as a non-null
            // integer column.
            entity.DocumentCount = record.GetInt32(_indexies["DocumentCount"]);

            return entity;
        }

        #endregion

        #endregion
    }
}
