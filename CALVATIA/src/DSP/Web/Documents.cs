/*
 * Exposes document records over HTTP, one LightNode operation per public method, each running its
 * body inside Run. Each operation checks its input first and throws ReturnStatusCodeException with
 * a status code before it calls ApiHandler. Documents are identified by a Guid string and reports
 * by a positive number. Create, Edit and Update copy only the text fields that are not null, so a
 * null field is left as it was while an empty string overwrites it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using LightNode.Server;
using CALVATIA.ServiceModel;
using CALVATIA.DSP.Entities;

namespace CALVATIA.DSP.Web
{
    public class Documents : ApiContractBase
    {
        [Get]
        public Task<SearchedItems<Document>> Search(int offset, int limit,string id = null, int? report = null, string account = null, string[] orderby = null)
        {
            return Run(() =>
            {
                // Each filter is built by QueryCreator.Create and kept only when AddIfNotNull
                // receives a non-null query, so only the given parameters narrow the search; the
                // kept filters go into one AndQuery.
                var qs = new List<QueryBase>();
                qs.AddIfNotNull(QueryCreator.Create("Report", report));
                qs.AddIfNotNull(QueryCreator.Create("Account", account));
                qs.AddIfNotNull(QueryCreator.Create("Id", id));

                // A search with no filter at all is answered with NotFound rather than an
                // unfiltered listing, even when offset and limit are valid.
                if (qs.Count == 0) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                return ApiHandler.SearchDocuments(offset, limit, new AndQuery(qs.ToArray()), QueryCreator.CreateOrderBy(orderby));
            });
        }

        [Get]
        public Task<Document[]> FromReport(int? no, string[] orderby = null)
        {
            return Run(() =>
            {
                // Rejects a missing report number and any value below 1, e.g. 0 or -3, with
                // BadRequest before any lookup.
                if (no == null || no < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                return ApiHandler.FindDocumentsFromReport(no.Value, QueryCreator.CreateOrderBy(orderby));
            });
        }

        [Get]
        public Task<Document> Find(string id)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(id)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                var guid = Guid.Empty;
                // The id must parse as a Guid: "abc" gives BadRequest, so ApiHandler.FindDocument
                // only receives a parsed Guid.
                if (!Guid.TryParse(id, out guid)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                return ApiHandler.FindDocument(guid);
            });
        }

        [Post]
        public Task<Document> Create(int? report, string findings, string impression, string comments)
        {
            return Run(() =>
            {
                if (report == null || report.Value < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // The report must exist before a document can point to it; a well-formed but
                // unknown number gives NotFound.
                if (ApiHandler.FindReport(report.Value) == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                                
                var doc = new Document();
                doc.Report = report.Value;
                // The author is set from the signed-in account, not from any request value.
                doc.Account = SignedAccount.Id;
                if (findings != null) doc.Findings = findings;
                if (impression != null) doc.Impression = impression;
                if (comments != null) doc.Comments = comments;

                // AddDocument signals failure with Guid.Empty, which becomes InternalServerError;
                // on success the document is read back by its new id so the response shows what
                // was stored.
                var docId = ApiHandler.AddDocument(doc);

                if (docId == Guid.Empty)                
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

                return ApiHandler.FindDocument(docId);
            });
        }

        [Put]
        public Task<Document> Edit(string id, string findings, string impression, string comments)
        {
            return Run(() =>
            {
                //check id
                if (string.IsNullOrEmpty(id)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                var guid = Guid.Empty;
                if (!Guid.TryParse(id, out guid)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                //exist check
                var doc = ApiHandler.FindDocument(guid);
                if (doc == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // Unlike Update, Edit does no owner check: the caller becomes the document's
                // account, then the record is saved through AddDocument and read back by the id it
                // returns.
                doc.Account = SignedAccount.Id;
                if (findings != null) doc.Findings = findings;
                if (impression != null) doc.Impression = impression;
                if (comments != null) doc.Comments = comments;

                var docId = ApiHandler.AddDocument(doc);

                if (docId == Guid.Empty)
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);

                return ApiHandler.FindDocument(docId);
            });
        }

        [Patch]
        public Task Update(string id, string findings, string impression, string comments)
        {
            return Run(() =>
            {
                //check id
                if (string.IsNullOrEmpty(id)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                var guid = Guid.Empty;
                if (!Guid.TryParse(id, out guid)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                //exist check
                var doc = ApiHandler.FindDocument(guid);
                // A missing document is NotFound; after that only the owning account may patch it,
                // with both ids lower-cased first, so "Alice" and "alice" match and any other
                // account gets Unauthorized.
                if (doc == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                //check account before updating
                if (doc.Account.ToLower() != SignedAccount.Id.ToLower()) 
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (findings != null) doc.Findings = findings;
                if (impression != null) doc.Impression = impression;
                if (comments != null) doc.Comments = comments;

                // A false result from UpdateDocument becomes InternalServerError; on success the
                // task completes with no body.
                if (!ApiHandler.UpdateDocument(doc))
                    throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
            });
        }
    }
}
