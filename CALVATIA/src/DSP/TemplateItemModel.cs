/*
 * Converts template item rows into TemplateItem entities keyed by the integer No column. Each item
 * holds its parent, name, Findings, Impression and Comments text, an account and a sort position.
 * Items are listed by OrderNo ascending unless the caller gives another order. Column ordinals are
 * resolved once per instance from the first record and cached for every later one.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace CALVATIA.DSP
{
    public class TemplateItemModel : EntityDbModel<TemplateItem, Int32>
    {
        /// <summary>
        /// OrderNo ascending is the fallback sort; the same array instance is returned each time
        /// DefaultOrderBys is read.
        /// </summary>
        private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("OrderNo", SortOrder.ASC) };

        /// <summary>
        /// Shared ordinal cache, so every record converted by this instance must have the same
        /// column layout as the first.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

        protected TemplateItemModel()
        {
        }

        public TemplateItemModel(IDbConnection dbConnection)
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
        protected override TemplateItem ToEntity(IDataRecord record)
        {
            // A null record returns null without reading any columns.
            if (record == null)
            {
                return null;
            }

            if (!_indexies.ContainsKey("No"))
            {
                _indexies.Add("No", record.GetOrdinal("No"));
            }

            // No is the key and must be readable as a 32-bit integer.
            var entity = new TemplateItem(record.GetInt32(_indexies["No"]));

            if (!_indexies.ContainsKey("Parent"))
            {
                _indexies.Add("Parent", record.GetOrdinal("Parent"));
            }

            // Parent uses GetInt32, so every item row must carry a non-null integer parent.
            entity.Parent = record.GetInt32(_indexies["Parent"]);

            if (!_indexies.ContainsKey("Name"))
            {
                _indexies.Add("Name", record.GetOrdinal("Name"));
            }

            entity.Name = record.GetValueOrDefault<String>(_indexies["Name"]);

            if (!_indexies.ContainsKey("Findings"))
            {
                _indexies.Add("Findings", record.GetOrdinal("Findings"));
            }

            // Findings, Impression and Comments are the same three text fields that DocumentModel
            // reads, and here too they go through GetValueOrDefault.
            entity.Findings = record.GetValueOrDefault<String>(_indexies["Findings"]);

            if (!_indexies.ContainsKey("Impression"))
            {
                _indexies.Add("Impression", record.GetOrdinal("Impression"));
            }

            entity.Impression = record.GetValueOrDefault<String>(_indexies["Impression"]);

            if (!_indexies.ContainsKey("Comments"))
            {
                _indexies.Add("Comments", record.GetOrdinal("Comments"));
            }

            entity.Comments = record.GetValueOrDefault<String>(_indexies["Comments"]);

            if (!_indexies.ContainsKey("Account"))
            {
                _indexies.Add("Account", record.GetOrdinal("Account"));
            }

            // Account and OrderNo use typed getters and are expected to hold values in every row.
            entity.Account = record.GetString(_indexies["Account"]);

            if (!_indexies.ContainsKey("OrderNo"))
            {
                _indexies.Add("OrderNo", record.GetOrdinal("OrderNo"));
            }

            entity.OrderNo = record.GetInt32(_indexies["OrderNo"]);

            return entity;
        }

        #endregion

        #endregion
    }
}
