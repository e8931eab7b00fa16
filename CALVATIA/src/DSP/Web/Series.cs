/*
 * Exposes series search, lookup, edit and delete as LightNode HTTP operations, each wrapping its
 * work in Run from ApiContractBase and handing storage to ApiHandler. Errors reach the caller by
 * throwing ReturnStatusCodeException with an HTTP status. Edit and Delete first require the signed
 * account's authority to reach Authority.Admin, then a non-empty uid, then an existing series,
 * while the read operations check only the uid. Edit loads the series, changes the given fields on
 * it and saves it through UpdateSeries with the signed id.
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
    /// シリーズに関する操作を行います。
    /// </summary>
    public class Series : ApiContractBase
    {
        /// <summary>
        /// シリーズを検索します。
        /// </summary>
        /// <param name="offset">検索範囲の最初位置。</param>
        /// <param name="limit">検索件数。</param>
        /// <param name="studyInstanceUID">検査のUID。</param>
        /// <param name="seriesInstanceUID">シリーズのUID。</param>
        /// <param name="sopInstanceUID"></param>
        /// <param name="patientID">患者ID。</param>
        /// <param name="studyID">検査ID。</param>
        /// <param name="accessionNumber">検査番号。</param>
        /// <param name="bodypartExamined">撮影部位。</param>
        /// <param name="seriesDescription">シリーズの説明。</param>
        /// <param name="seriesNumber">シリーズの番号</param>
        /// <param name="modality">モダリティ。</param>
        /// <param name="sender">画像の送信元。</param>
        /// <param name="method">画像の送信方法。</param>
        /// <returns></returns>
        [Get]
        public Task<SearchedItems<Entities.Series>> Search(int offset, int limit, string studyInstanceUID, string seriesInstanceUID, string sopInstanceUID, string patientID, string studyID, string accessionNumber, string bodypartExamined, string seriesDescription, string seriesNumber, string modality, string sender, string method, string[] orderby)
        {
            return base.Run(() =>
            {
                // Each filter string is passed to QueryCreator.Create; the criteria name
                // properties of both series and instance entities, and the collected queries are
                // combined with AndQuery, so a series must match all of them.
                var queries = new List<QueryBase>();
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.Series.StudyInstanceUID), studyInstanceUID));
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.Series.SeriesInstanceUID), seriesInstanceUID));
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.Instance.SOPInstanceUID), sopInstanceUID));
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.Instance.PatientID), patientID));
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.Series.Modality), modality));
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.Instance.StudyID), studyID));
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.Instance.AccessionNumber), accessionNumber));
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.Series.BodypartExamined), bodypartExamined));
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.Series.SeriesDescription), seriesDescription));
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.Series.SeriesNumber), seriesNumber));
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.Instance.Sender), sender));
                queries.AddIfNotNull(QueryCreator.Create(nameof(Entities.Instance.Method), method));
                // With no filter collected, an empty array with count 0 and the caller's offset is
                // returned without asking the handler, so an unfiltered call never lists every
                // series.
                if (queries.Count == 0)
                    return new SearchedItems<Entities.Series>(new Entities.Series[] { }, 0, offset);
                else
                    return ApiHandler.SearchSeries(offset, limit, new AndQuery(queries.ToArray()), QueryCreator.CreateOrderBy(orderby));
            });
        }

        /// <summary>
        /// 指定したUIDのシリーズを取得します。
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        [Get]
        public Task<Entities.Series> Find(string uid)
        {
            return base.Run(() =>
            {
                // A null or empty uid is refused with 400 before any lookup is made.
                if (string.IsNullOrEmpty(uid))
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
                return ApiHandler.FindSeries(uid);
            });
        }

        /// <summary>
        /// 指定したUIDを持つ検査に属するシリーズを取得します。
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        [Get]
        public Task<Entities.Series[]> FromStudy(string uid, string[] orderby)
        {
            return base.Run(() =>
            {
                // Same uid check as Find; orderby is turned into an order specification by
                // QueryCreator and passed to the handler.
                if (string.IsNullOrEmpty(uid))
                    throw new ReturnStatusCodeException(System.Net.HttpStatusCode.BadRequest);
                return ApiHandler.FindSeriesFromStudy(uid, QueryCreator.CreateOrderBy(orderby));
            });
        }

        /// <summary>
        /// 指定したUIDを持つシリーズを編集します。
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        [Put]
        public Task<Entities.Study> Edit(string uid, string seriesNumber, string bodypartExamined, string seriesDescription, string modality)
        {
            return Run(() =>
            {
                // The authority check comes first, so an account below Admin gets 401 even when
                // the uid is empty or unknown.
                if (SignedAccount.Authority < Authority.Admin)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                if (string.IsNullOrEmpty(uid))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                var series = ApiHandler.FindSeries(uid);
                if (series == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }
                else
                {
                    // A null argument leaves a field unchanged; for the series number an empty
                    // string clears it, and other text must parse as an int, e.g. "12" stores 12
                    // while "abc" gives 400 before anything is saved.
                    if (seriesNumber != null)
                    {
                        if (seriesNumber == "")
                        {
                            series.SeriesNumber = null;
                        }
                        else
                        {
                            int sn = 0;
                            if (!int.TryParse(seriesNumber, out sn))
                                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                            series.SeriesNumber = sn;
                        }
                    }
                    // Unlike the series number, an empty string here is stored as given rather
                    // than cleared.
                    if (bodypartExamined != null)
                        series.BodypartExamined = bodypartExamined;
                    if (seriesDescription != null)
                        series.SeriesDescription = seriesDescription;
                    if (modality != null)
                        series.Modality = modality;

                    // Changes exist only on the loaded object until UpdateSeries saves them under
                    // the signed id; a null study from it is reported as 500, otherwise the
                    // updated study is returned.
                    var study = ApiHandler.UpdateSeries(SignedId, series);
                    if (study == null)
                        throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                    else
                        return study;
                }
            });
        }

        /// <summary>
        /// 指定したUIDを持つシリーズを削除します。
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        [Delete]
        public Task Delete(string uid)
        {
            return Run(() =>
            {
                // Same order of checks as Edit: authority, then uid, then existence.
                if (SignedAccount.Authority < Authority.Admin)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                if (string.IsNullOrEmpty(uid))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                // Looking the series up first makes an unknown uid give 404 instead of reaching
                // DeleteSeries.
                var series = ApiHandler.FindSeries(uid);
                if (series == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                ApiHandler.DeleteSeries(SignedId, uid);
            });
        }
    }
}
