/*
 * Turns rows of a document query into Document entities keyed by a Guid, and sorts by Edited,
 * newest first, when no order is given. EntityDbModel does the data access, and this class adds
 * the default order and the per-row conversion in ToEntity. The first record seen looks up each
 * column ordinal by name and caches it in a per-instance dictionary. Every later record reuses
 * those cached ordinals.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace CALVATIA.DSP
{
    public class DocumentModel : EntityDbModel<Document, Guid>
    {
        /// <summary>
        /// Descending, so the most recently edited documents come first. DefaultOrderBys returns
        /// this same array instance on every read, so changing its elements changes the default
        /// order for this model.
        /// </summary>
        private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("Edited", SortOrder.DESC) };

        /// <summary>
        /// Maps column names to ordinals and is filled lazily by ToEntity. It assumes every record
        /// this instance converts has the same column layout as the first one.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

        /// <summary>
        /// Lets a subclass create the model without a connection; the public constructor hands the
        /// connection to EntityDbModel.
        /// </summary>
        protected DocumentModel()
        {
        }

        public DocumentModel(IDbConnection dbConnection)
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
        protected override Document ToEntity(IDataRecord record)
        {
            // A null record gives a null entity instead of an exception.
            if (record == null)
            {
                return null;
            }

            if (!_indexies.ContainsKey("Id"))
            {
                _indexies.Add("Id", record.GetOrdinal("Id"));
            }

            // Id is read with GetGuid, so the column must hold a uniqueidentifier value; it
            // becomes the key passed to the Document constructor.
            var entity = new Document(record.GetGuid(_indexies["Id"]));

            if (!_indexies.ContainsKey("Report"))
            {
                _indexies.Add("Report", record.GetOrdinal("Report"));
            }

            entity.Report = record.GetInt32(_indexies["Report"]);

            if (!_indexies.ContainsKey("Findings"))
            {
                _indexies.Add("Findings", record.GetOrdinal("Findings"));
            }

            // Findings, Impression and Comments are read through GetValueOrDefault, while Report,
            // Account and Edited use the typed getters directly and so are expected to hold
            // values.
            entity.Findings = record.GetValueOrDefault<string>(_indexies["Findings"]);

            if (!_indexies.ContainsKey("Impression"))
            {
                _indexies.Add("Impression", record.GetOrdinal("Impression"));
            }

            entity.Impression = record.GetValueOrDefault<string>(_indexies["Impression"]);

            if (!_indexies.ContainsKey("Comments"))
            {
                _indexies.Add("Comments", record.GetOrdinal("Comments"));
            }

            entity.Comments = record.GetValueOrDefault<string>(_indexies["Comments"]);

            if (!_indexies.ContainsKey("Account"))
            {
                _indexies.Add("Account", record.GetOrdinal("Account"));
            }

            entity.Account = record.GetString(_indexies["Account"]);

            if (!_indexies.ContainsKey("Edited"))
            {
                _indexies.Add("Edited", record.GetOrdinal("Edited"));
            }

            entity.Edited = record.GetDateTime(_indexies["Edited"]);

            return entity;
        }

        #endregion

        #endregion
    }
}
