/*
 * Converts template folder rows into TemplateFolder entities keyed by the integer No column. Each
 * folder carries its parent, name, account, sort position and counts of child folders and items.
 * By default folders are listed by OrderNo ascending. Column ordinals are looked up by name on the
 * first record and cached for the life of the instance.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace CALVATIA.DSP
{
    public class TemplateFolderModel : EntityDbModel<TemplateFolder, Int32>
    {
        /// <summary>
        /// OrderNo ascending is the fallback sort; the same array is returned on every
        /// DefaultOrderBys read.
        /// </summary>
        private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("OrderNo", SortOrder.ASC) };

        /// <summary>
        /// Ordinal cache filled as ToEntity first meets each column; later records must match the
        /// first record's layout.
        /// </summary>
        private Dictionary<string, int> _indexies = new Dictionary<string, int>(16);

        protected TemplateFolderModel()
        {
        }

        public TemplateFolderModel(IDbConnection dbConnection)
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
        protected override TemplateFolder ToEntity(IDataRecord record)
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
            var entity = new TemplateFolder(record.GetInt32(_indexies["No"]));

            if (!_indexies.ContainsKey("Parent"))
            {
                _indexies.Add("Parent", record.GetOrdinal("Parent"));
            }

            // Parent is read with GetInt32, so every row must carry a non-null integer parent
            // value.
            entity.Parent = record.GetInt32(_indexies["Parent"]);

            if (!_indexies.ContainsKey("Name"))
            {
                _indexies.Add("Name", record.GetOrdinal("Name"));
            }

            // Name alone goes through GetValueOrDefault; Account, OrderNo and both counts use
            // typed getters and must hold values.
            entity.Name = record.GetValueOrDefault<String>(_indexies["Name"]);

            if (!_indexies.ContainsKey("Account"))
            {
                _indexies.Add("Account", record.GetOrdinal("Account"));
            }

            entity.Account = record.GetString(_indexies["Account"]);

            if (!_indexies.ContainsKey("OrderNo"))
            {
                _indexies.Add("OrderNo", record.GetOrdinal("OrderNo"));
            }

            entity.OrderNo = record.GetInt32(_indexies["OrderNo"]);

            if (!_indexies.ContainsKey("FolderCount"))
            {
                _indexies.Add("FolderCount", record.GetOrdinal("FolderCount"));
            }

            // FolderCount and ItemCount are taken from the result set as given and not computed
            // here.
            entity.FolderCount = record.GetInt32(_indexies["FolderCount"]);

            if (!_indexies.ContainsKey("ItemCount"))
            {
                _indexies.Add("ItemCount", record.GetOrdinal("ItemCount"));
            }

            entity.ItemCount = record.GetInt32(_indexies["ItemCount"]);

            return entity;
        }

        #endregion

        #endregion
    }
}
