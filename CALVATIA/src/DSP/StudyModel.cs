/*
 * Reads Study entities keyed by StudyInstanceUID and searches them through the Instances table.
 * ToEntity maps a row of nineteen columns to a Study, caching each column ordinal on first use.
 * Search selects from Studies only those studies with at least one Instances row matching the
 * caller's query. It orders and optionally pages that selection, then reuses the same command for
 * a COUNT of all matching studies. Without an explicit order, the newest study date and time come
 * first.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace CALVATIA.DSP
{
    public class StudyModel : EntityDbModel<Study, String>
    {
        /// <summary>
        /// Date, then time, both descending, so the latest studies are listed first and studies on
        /// the same date are ordered by time.
        /// </summary>
        private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("StudyDate", SortOrder.DESC), new OrderBy("StudyTime", SortOrder.DESC) };

        /// <summary>
        /// Uses the default capacity and grows to the nineteen columns ToEntity caches. It assumes
        /// every record seen by this instance has the first record's layout.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>();

        /// <summary>
        /// Lets a subclass create the model without a connection; the public constructor passes the
        /// connection to EntityDbModel.
        /// </summary>
        protected StudyModel()
        {
        }

        public StudyModel(IDbConnection dbConnection)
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
        protected override Study ToEntity(IDataRecord record)
        {
            // Null record in, null entity out.
            if (record == null)
            {
                return null;
            }

            // Study is built empty, and its key comes from the StudyInstanceUID property set next.
            var entity = new Study();

            if (!_indexies.ContainsKey("StudyInstanceUID"))
            {
                _indexies.Add("StudyInstanceUID", record.GetOrdinal("StudyInstanceUID"));
            }

            // StudyInstanceUID uses GetString directly, so a row without it cannot become an
            // entity.
            entity.StudyInstanceUID = record.GetString(_indexies["StudyInstanceUID"]);

            if (!_indexies.ContainsKey("SpecificCharacterSet"))
            {
                _indexies.Add("SpecificCharacterSet", record.GetOrdinal("SpecificCharacterSet"));
            }

            // From here through ModalitiesInStudy, all fourteen text fields are read through
            // GetValueOrDefault<String> and stored as they come, so dates, times, age and sex stay
            // unparsed strings.
            entity.SpecificCharacterSet = record.GetValueOrDefault<String>(_indexies["SpecificCharacterSet"]);

            if (!_indexies.ContainsKey("PatientID"))
            {
                _indexies.Add("PatientID", record.GetOrdinal("PatientID"));
            }

            entity.PatientID = record.GetValueOrDefault<String>(_indexies["PatientID"]);

            if (!_indexies.ContainsKey("PatientName"))
            {
                _indexies.Add("PatientName", record.GetOrdinal("PatientName"));
            }

            entity.PatientName = record.GetValueOrDefault<String>(_indexies["PatientName"]);

            if (!_indexies.ContainsKey("PatientComments"))
            {
                _indexies.Add("PatientComments", record.GetOrdinal("PatientComments"));
            }

            entity.PatientComments = record.GetValueOrDefault<String>(_indexies["PatientComments"]);

            if (!_indexies.ContainsKey("PatientBirthDate"))
            {
                _indexies.Add("PatientBirthDate", record.GetOrdinal("PatientBirthDate"));
            }

            entity.PatientBirthDate = record.GetValueOrDefault<String>(_indexies["PatientBirthDate"]);

            if (!_indexies.ContainsKey("PatientSex"))
            {
                _indexies.Add("PatientSex", record.GetOrdinal("PatientSex"));
            }

            entity.PatientSex = record.GetValueOrDefault<String>(_indexies["PatientSex"]);

            if (!_indexies.ContainsKey("PatientAge"))
            {
                _indexies.Add("PatientAge", record.GetOrdinal("PatientAge"));
            }

            entity.PatientAge = record.GetValueOrDefault<String>(_indexies["PatientAge"]);

            if (!_indexies.ContainsKey("StudyDescription"))
            {
                _indexies.Add("StudyDescription", record.GetOrdinal("StudyDescription"));
            }

            entity.StudyDescription = record.GetValueOrDefault<String>(_indexies["StudyDescription"]);

            if (!_indexies.ContainsKey("StudyID"))
            {
                _indexies.Add("StudyID", record.GetOrdinal("StudyID"));
            }

            entity.StudyID = record.GetValueOrDefault<String>(_indexies["StudyID"]);

            if (!_indexies.ContainsKey("StudyDate"))
            {
                _indexies.Add("StudyDate", record.GetOrdinal("StudyDate"));
            }

            entity.StudyDate = record.GetValueOrDefault<String>(_indexies["StudyDate"]);

            if (!_indexies.ContainsKey("StudyTime"))
            {
                _indexies.Add("StudyTime", record.GetOrdinal("StudyTime"));
            }

            entity.StudyTime = record.GetValueOrDefault<String>(_indexies["StudyTime"]);

            if (!_indexies.ContainsKey("AccessionNumber"))
            {
                _indexies.Add("AccessionNumber", record.GetOrdinal("AccessionNumber"));
            }

            entity.AccessionNumber = record.GetValueOrDefault<String>(_indexies["AccessionNumber"]);

            if (!_indexies.ContainsKey("InstitutionName"))
            {
                _indexies.Add("InstitutionName", record.GetOrdinal("InstitutionName"));
            }

            entity.InstitutionName = record.GetValueOrDefault<String>(_indexies["InstitutionName"]);

            if (!_indexies.ContainsKey("ModalitiesInStudy"))
            {
                _indexies.Add("ModalitiesInStudy", record.GetOrdinal("ModalitiesInStudy"));
            }

            entity.ModalitiesInStudy = record.GetValueOrDefault<String>(_indexies["ModalitiesInStudy"]);

            if (!_indexies.ContainsKey("NumberOfStudyRelatedSeries"))
            {
                _indexies.Add("NumberOfStudyRelatedSeries", record.GetOrdinal("NumberOfStudyRelatedSeries"));
            }

            // Both related-count columns are read through GetValueOrDefault<Int32> rather than
            // GetInt32.
            entity.NumberOfStudyRelatedSeries = record.GetValueOrDefault<Int32>(_indexies["NumberOfStudyRelatedSeries"]);

            if (!_indexies.ContainsKey("NumberOfStudyRelatedInstances"))
            {
                _indexies.Add("NumberOfStudyRelatedInstances", record.GetOrdinal("NumberOfStudyRelatedInstances"));
            }

            entity.NumberOfStudyRelatedInstances = record.GetValueOrDefault<Int32>(_indexies["NumberOfStudyRelatedInstances"]);

            if (!_indexies.ContainsKey("Edited"))
            {
                _indexies.Add("Edited", record.GetOrdinal("Edited"));
            }

            // Edited is read with GetDateTime and is expected to be non-null.
            entity.Edited = record.GetDateTime(_indexies["Edited"]);

            if (!_indexies.ContainsKey("ReportStatus"))
            {
                _indexies.Add("ReportStatus", record.GetOrdinal("ReportStatus"));
            }

            // ReportStatus is cast from a raw integer with no range check; an undefined value is
            // kept as-is in the enum.
            entity.ReportStatus = (ReportStatus)record.GetInt32(_indexies["ReportStatus"]);

            return entity;
        }

        #endregion

        #region 목록 조회/검색

        /// <summary>
        /// 모델에 설정되어 있는 테이블을 이용하여 지정한 페이징 정보와 쿼리 정보, 정렬 기준에 따라 데이터를 가져옵니다.
        /// </summary>
        /// <param name="offset">검색을 시작할 인덱스를 지정합니다.</param>
        /// <param name="limit">반환할 결과의 최대 개수를 지정합니다. -1일 경우 전체를 가져옵니다.</param>
        /// <param name="query">검색에 사용할 쿼리 정보를 지정합니다.</param>
        /// <param name="orderBys">검색에 사용할 정렬 기준을 지정합니다.</param>
        /// <returns>성공적으로 획득한 SearchedItems 를 반환합니다.</returns>
        public override SearchedItems<Study> Search(int offset, int limit, QueryBase query, OrderBy[] orderBys)
        {
            return DbExecute(
                cmd =>
                {
                    // The query text is placed inside both SQL statements below; its values are
                    // bound as parameters from GetParameters.
                    var qstr = query.ToString();

                    // With no query text, an empty result with count 0 is returned and the
                    // database is not queried.
                    if (string.IsNullOrEmpty(qstr))
                    {
                        return new SearchedItems<Study>(new Study[0], 0, offset, 0);
                    }

                    // Grouping by StudyInstanceUID lists each study once, however many of its
                    // instances match.
                    var where = " WHERE StudyInstanceUID IN (SELECT StudyInstanceUID FROM Instances WHERE " + qstr + " GROUP BY StudyInstanceUID)";
                    var orderByClause = "";

                    // A non-empty caller ordering replaces the default completely; null or empty
                    // falls back to date and time descending.
                    if (orderBys != null && orderBys.Length > 0)
                    {
                        orderByClause = " ORDER BY " + String.Join(",", orderBys.Select(o => o.ToString()));
                    }
                    else
                    {
                        orderByClause = " ORDER BY " + String.Join(",", DefaultOrderBys.Select(o => o.ToString()));
                    }


                    var selectQueryString = "SELECT * FROM Studies" + where + orderByClause;

                    // Limit -1, or any value below it, means no row cap. Offset 0 with limit 25
                    // gives OFFSET 0 ROWS FETCH NEXT 25 ROWS ONLY. Offset 40 with limit -1 gives
                    // only OFFSET 40 ROWS. Offset 0 with limit -1 adds nothing. The ORDER BY added
                    // above is always present, which OFFSET requires.
                    if (offset > 0 || limit > -1)
                    {
                        selectQueryString += " OFFSET @offset ROWS";
                        cmd.Parameters.Add(cmd.CreateParameter("offset", DbType.Int32, offset));

                        if (limit > -1)
                        {
                            selectQueryString += " FETCH NEXT @limit ROWS ONLY";
                            cmd.Parameters.Add(cmd.CreateParameter("limit", DbType.Int32, limit));
                        }
                    }

                    cmd.CommandText = selectQueryString;

                    // 쿼리에서 사용되는 매개변수를 IDbCommand에 추가합니다.
                    foreach (var qp in query.GetParameters())
                    {
                        cmd.Parameters.Add(cmd.CreateParameter(qp.Name, qp.DbType, qp.Value));
                    }

                    // ToArray reads every row before the command text is changed for the count.
                    var resultItems = new SearchedItems<Study>(cmd.EnumerateRecords<Study>(ToEntity).ToArray());

                    // Counts matching studies across Instances, ignoring paging. The same command
                    // and parameters are reused, so the total reflects the same filter as the
                    // page.
                    cmd.CommandText = "SELECT COUNT(*) FROM (SELECT StudyInstanceUID FROM Instances WHERE " + qstr + " GROUP BY StudyInstanceUID) x";

                    var cnt = cmd.ExecuteScalar();

                    // A null scalar counts as 0; otherwise the value is unboxed and must be an
                    // Int32.
                    resultItems.Count = cnt == null ? 0 : (int)cnt;

                    resultItems.Offset = offset;
                    // Set to the number of items actually returned, not to the limit requested.
                    resultItems.Limit = resultItems.Items.Length;

                    return resultItems;
                },
                "Search");
        }

        #endregion

        #endregion
    }
}
