/*
 * Reads Series entities keyed by SeriesInstanceUID and searches them through the Instances table.
 * ToEntity maps a row to a Series using column ordinals cached on first use. Search builds a
 * SELECT on Series that keeps only series with at least one matching Instances row, then orders
 * and pages it. A second COUNT query on the same command reports how many series match in total.
 * The default order is series date, then time, then number, all ascending.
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
    public class SeriesModel : EntityDbModel<Series, String>
    {
        /// <summary>
        /// Three keys, so series with the same date and time still come out in SeriesNumber order.
        /// </summary>
        private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("SeriesDate", SortOrder.ASC), new OrderBy("SeriesTime", SortOrder.ASC), new OrderBy("SeriesNumber", SortOrder.ASC) };

        /// <summary>
        /// Ordinal cache shared by every ToEntity call on this instance; the first record's layout
        /// is assumed for all later ones.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

        protected SeriesModel()
        {
        }

        public SeriesModel(IDbConnection dbConnection)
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
        protected override Series ToEntity(IDataRecord record)
        {
            if (record == null)
            {
                return null;
            }

            // Series is built without a key argument; its key is set as the SeriesInstanceUID
            // property just below.
            var entity = new Series();

            if (!_indexies.ContainsKey("SeriesInstanceUID"))
            {
                _indexies.Add("SeriesInstanceUID", record.GetOrdinal("SeriesInstanceUID"));
            }

            entity.SeriesInstanceUID = record.GetString(_indexies["SeriesInstanceUID"]);

            if (!_indexies.ContainsKey("StudyInstanceUID"))
            {
                _indexies.Add("StudyInstanceUID", record.GetOrdinal("StudyInstanceUID"));
            }

            entity.StudyInstanceUID = record.GetString(_indexies["StudyInstanceUID"]);

            if (!_indexies.ContainsKey("SpecificCharacterSet"))
            {
                _indexies.Add("SpecificCharacterSet", record.GetOrdinal("SpecificCharacterSet"));
            }

            entity.SpecificCharacterSet = record.GetValueOrDefault<string>(_indexies["SpecificCharacterSet"]);

            if (!_indexies.ContainsKey("SeriesNumber"))
            {
                _indexies.Add("SeriesNumber", record.GetOrdinal("SeriesNumber"));
            }

            // SeriesNumber is read as a nullable Int32, while NumberOfSeriesRelatedInstances below
            // is read as a plain Int32.
            entity.SeriesNumber = record.GetValueOrDefault<Int32?>(_indexies["SeriesNumber"]);

            if (!_indexies.ContainsKey("SeriesDate"))
            {
                _indexies.Add("SeriesDate", record.GetOrdinal("SeriesDate"));
            }

            entity.SeriesDate = record.GetValueOrDefault<string>(_indexies["SeriesDate"]);

            if (!_indexies.ContainsKey("SeriesTime"))
            {
                _indexies.Add("SeriesTime", record.GetOrdinal("SeriesTime"));
            }

            entity.SeriesTime = record.GetValueOrDefault<string>(_indexies["SeriesTime"]);

            if (!_indexies.ContainsKey("SeriesDescription"))
            {
                _indexies.Add("SeriesDescription", record.GetOrdinal("SeriesDescription"));
            }

            entity.SeriesDescription = record.GetValueOrDefault<string>(_indexies["SeriesDescription"]);

            if (!_indexies.ContainsKey("Modality"))
            {
                _indexies.Add("Modality", record.GetOrdinal("Modality"));
            }

            entity.Modality = record.GetValueOrDefault<string>(_indexies["Modality"]);

            if (!_indexies.ContainsKey("BodypartExamined"))
            {
                _indexies.Add("BodypartExamined", record.GetOrdinal("BodypartExamined"));
            }

            entity.BodypartExamined = record.GetValueOrDefault<string>(_indexies["BodypartExamined"]);

            if (!_indexies.ContainsKey("NumberOfSeriesRelatedInstances"))
            {
                _indexies.Add("NumberOfSeriesRelatedInstances", record.GetOrdinal("NumberOfSeriesRelatedInstances"));
            }

            entity.NumberOfSeriesRelatedInstances = record.GetValueOrDefault<Int32>(_indexies["NumberOfSeriesRelatedInstances"]);

            if (!_indexies.ContainsKey("Edited"))
            {
                _indexies.Add("Edited", record.GetOrdinal("Edited"));
            }

            // Edited uses GetDateTime directly, so the column is expected to be non-null.
            entity.Edited = record.GetDateTime(_indexies["Edited"]);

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
        public override SearchedItems<Series> Search(int offset, int limit, QueryBase query, OrderBy[] orderBys)
        {
            return DbExecute(
                cmd =>
                {
                    // The query text is placed inside both SQL statements below, and its values
                    // are bound separately from GetParameters.
                    var qstr = query.ToString();

                    // An empty query returns no items, a count of 0 and the requested offset,
                    // without running any SQL.
                    if (string.IsNullOrEmpty(qstr))
                    {
                        return new SearchedItems<Series>(new Series[0], 0, offset, 0);
                    }

                    // The subquery groups by SeriesInstanceUID, so each matching series is
                    // selected once however many of its instances match.
                    var where = " WHERE SeriesInstanceUID IN (SELECT SeriesInstanceUID FROM Instances WHERE " + qstr + " GROUP BY SeriesInstanceUID)";
                    var orderByClause = "";

                    // Caller orderings replace the defaults entirely rather than being merged with
                    // them.
                    if (orderBys != null && orderBys.Length > 0)
                    {
                        orderByClause = " ORDER BY " + String.Join(",", orderBys.Select(o => o.ToString()));
                    }
                    else
                    {
                        orderByClause = " ORDER BY " + String.Join(",", DefaultOrderBys.Select(o => o.ToString()));
                    }


                    var selectQueryString = "SELECT * FROM Series" + where + orderByClause;

                    // OFFSET is added whenever paging is requested, and FETCH NEXT only when limit
                    // is not -1. For offset 20 and limit 10 the tail is OFFSET 20 ROWS FETCH NEXT
                    // 10 ROWS ONLY; for offset 0 and limit -1 no paging clause is added. OFFSET
                    // needs an ORDER BY, and one is always present.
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

                    // ToArray drains the results before CommandText is replaced for the count
                    // query.
                    var resultItems = new SearchedItems<Series>(cmd.EnumerateRecords<Series>(ToEntity).ToArray());

                    // Counts distinct matching series from Instances, not rows of Series. It
                    // reuses the same command and its parameters, including offset and limit,
                    // which this text does not reference.
                    cmd.CommandText = "SELECT COUNT(*) FROM (SELECT SeriesInstanceUID FROM Instances WHERE " + qstr + " GROUP BY SeriesInstanceUID) x";

                    var cnt = cmd.ExecuteScalar();

                    // The cast unboxes, so the scalar must come back as an Int32.
                    resultItems.Count = cnt == null ? 0 : (int)cnt;

                    resultItems.Offset = offset;
                    // Limit reports how many items were actually returned: asking for 10 and
                    // getting 3 gives 3.
                    resultItems.Limit = resultItems.Items.Length;

                    return resultItems;
                },
                "Search");
        }

        #endregion

        #endregion
    }
}
