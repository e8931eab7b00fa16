/*
 * Exposes report operations as web API endpoints: paged search, lookup by number, listing by
 * study, creation and partial update. Each endpoint hands its work to the base class's Run, and
 * rejects bad input by throwing ReturnStatusCodeException with an HTTP status. Numbers below 1
 * count as invalid throughout. Create first confirms the study exists, then adds the report and
 * reads it back by its new number.
 */
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    /// <summary>
    /// レポートに関する操作を行います。
    /// </summary>
    public class Reports : ApiContractBase
    {
        /// <summary>
        /// レポートを検索します。
        /// </summary>
        /// <param name="offset">検索範囲の最初位置。</param>
        /// <param name="limit">検索件数。</param>
        /// <param name="studyInstanceUID">検査のUID。</param>
        /// <param name="no">レポート番号。</param>
        /// <param name="name">表題。</param>
        /// <param name="status">状態。</param>
        /// <returns></returns>
        [Get]
        public Task<SearchedItems<Report>> Search(int offset, int limit, string studyInstanceUID, int? no, string name, int? status, string[] orderby)
        {
            return base.Run(() =>
            {
                var queries = new List<QueryBase>();
                // Each filter goes in through AddIfNotNull. For example, with only
                // studyInstanceUID and status given, the list holds two entries and both must
                // match.
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.Report.StudyInstanceUID), studyInstanceUID));
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.Report.No), no));
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.Report.Name), name));
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.Report.Status), status));
                // When no filter ends up in the list, the paged unfiltered listing is used.
                // Otherwise the filters are joined in one AndQuery, so every given criterion
                // applies.
                if (queries.Count == 0)
                    return ApiHandler.AllReports(offset, limit, QueryCreator.CreateOrderBy(orderby));
                else
                    return ApiHandler.SearchReports(offset, limit, new AndQuery(queries.ToArray()), QueryCreator.CreateOrderBy(orderby));
            });
        }

        /// <summary>
        /// 指定した番号のレポートを取得します。
        /// </summary>
        /// <param name="no"></param>
        /// <returns></returns>
        [Get]
        public Task<Report> Find(int? no)
        {
            return base.Run(() =>
            {
                // A missing number, 0 or a negative number gives 400 before any lookup.
                if (!no.HasValue || no.Value < 1)
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
                // No 404 is raised here; whatever FindReport returns is passed back as is.
                return ApiHandler.FindReport(no.Value);
            });
        }

        /// <summary>
        /// 指定した検査に属するレポートを取得します。
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        [Get]
        public Task<Report[]> FromStudy(string uid)
        {
            return base.Run(() =>
            {
                // A null or empty study UID gives 400.
                if (string.IsNullOrEmpty(uid))
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
                return ApiHandler.FindReportsFromStudy(uid);
            });
        }

        /// <summary>
        /// レポートを作成します。
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        [Post]
        public Task<Report> Create(string uid, string name)
        {
            return base.Run(() =>
            {
                if (string.IsNullOrEmpty(uid))
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
                // An unknown study also gives 400, not 404.
                if (ApiHandler.FindStudy(uid) == null)
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
                var report = new Report();
                report.StudyInstanceUID = uid;
                // A null name keeps the new Report's default, while an empty string is assigned.
                if (name != null)
                    report.Name = name;
                var no = ApiHandler.AddReport(report);
                // AddReport's result is the new report's number; a value below 1 counts as failure
                // and gives 500.
                if (no < 1)
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.InternalServerError);
                // The report is read back, so the response shows the stored record rather than the
                // local object.
                return ApiHandler.FindReport(no);
            });
        }

        /// <summary>
        /// 指定した番号のレポートを更新します。
        /// </summary>
        /// <param name="no"></param>
        /// <param name="name"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        [Patch]
        public Task Update(int? no, string name, ReportStatus? status)
        {
            return Run(() =>
            {
                if (!no.HasValue || no.Value < 1)
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
                var report = ApiHandler.FindReport(no.Value);
                // Only a found report is changed; a missing one gives 404.
                if (report == null)
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.NotFound);
                // Patch semantics: a null status or name keeps the stored value. Because only null
                // is tested, an empty name does overwrite.
                if (status.HasValue)
                    report.Status = status.Value;
                if (name != null)
                    report.Name = name;
                // A false result from UpdateReport gives 500.
                if (!ApiHandler.UpdateReport(report))
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.InternalServerError);
            });
        }
    }
}
