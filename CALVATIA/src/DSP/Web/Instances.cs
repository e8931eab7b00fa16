/*
 * Serves instance records through a multipart upload import, a metadata lookup by uid, a filtered
 * search, lookups by study or series uid, and admin-only edit and delete. Every operation runs its
 * body through Run and checks its input first. Rejected input makes it throw
 * ReturnStatusCodeException with a status; the data work is handed to ApiHandler. Import, Edit and
 * Delete require an Authority of at least Admin and pass SignedId along to ApiHandler. Import
 * stages the uploaded files on disk in a per-account temp folder and deletes each one only after
 * it imports successfully.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net.Http;
using System.IO;
using LightNode.Server;
using CALVATIA.ServiceModel;
using CALVATIA.DSP.Entities;

namespace CALVATIA.DSP.Web
{
    public class Instances : ApiContractBase
    {
        [Post]
        public Task<ImportResult[]> Import()
        {
            // The body is async so the multipart read can be awaited; Authority values compare by
            // order, so anything below Admin is refused and Admin or any higher value passes.
            return Run(async () =>
            {
                //check authority
                if (SignedAccount.Authority < Authority.Admin)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                //Header check
                var header = Environment["owin.RequestHeaders"] as IDictionary<string, string[]>;
                // Only the first Content-Type value is checked, lower-cased, so
                // "Multipart/Form-Data; boundary=x" passes while "application/json" or a missing
                // header gives BadRequest.
                if (!header.ContainsKey("Content-Type") || header["Content-Type"] == null || header["Content-Type"].Length == 0 || !header["Content-Type"][0].ToLower().Contains("multipart/form-data"))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                //get stream
                var requestStream = Environment["owin.RequestBody"] as Stream;
                if (requestStream == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                //Extract received stream as request contents
                var httpContent = new StreamContent(requestStream);
                // The raw OWIN body stream carries no headers, so the request's Content-Type,
                // including its boundary, is copied onto the StreamContent; ReadAsMultipartAsync
                // needs it to split the parts.
                httpContent.Headers.TryAddWithoutValidation("Content-Type", header["Content-Type"][0]);

                //check temp directory
                var tempDir = Path.Combine(ApiHandler.GetTempFolder(), SignedId, "Import");
                // Staging uses the temp folder, then a subfolder per SignedId, then Import, so
                // uploads by different accounts land in different directories.
                if (!Directory.Exists(tempDir))
                    Directory.CreateDirectory(tempDir);

                //The file is temporarily saved in the aforementioned temp directory.
                var filesReadToProvider = new MultipartFormDataStreamProvider(tempDir);
                // MultipartFormDataStreamProvider writes each file part to a local file in
                // tempDir; FileData then lists those files with their part headers.
                await httpContent.ReadAsMultipartAsync(filesReadToProvider);

                //Results container
                var retVals = new List<ImportResult>();
                foreach (var file in filesReadToProvider.FileData)
                {
                    //Imports saved file(s)
                    var result = ApiHandler.Import(file.LocalFileName, file.Headers.ContentDisposition.FileName, SignedId, DBMethod.Upload);
                    // The data is read from the staged local copy and the client's file name comes
                    // from the part's Content-Disposition header; a successful import removes the
                    // staged file, while a failed one stays in the temp folder and is logged.
                    if (result.Status == ImportStatus.Success)
                        File.Delete(file.LocalFileName);
                    else
                    {
                        var msg = "FailedToSaveData: " + ApiHandler.GetImportStatusMessage(result.Status);
                        if (result.Exception != null)
                        {
                            // A BackupErrorException wraps several exceptions, so each inner one
                            // is logged under the same message; a failure without any exception is
                            // only a warning.
                            if (result.Exception is BackupErrorException)
                            {
                                foreach (var ex in (result.Exception as BackupErrorException).Exceptions)
                                    Error(msg, ex);
                            }
                            else
                                Error(msg, result.Exception);
                        }
                        else
                            Warning(msg);
                    }
                    // Every result, success or failure, is returned, one per uploaded file in
                    // FileData order.
                    retVals.Add(result);
                }
                return retVals.ToArray();
            });
        }

        [Get]
        public Task<ElementItem[]> MetaData(string uid)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(uid)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                var items = ApiHandler.GetMetaData(uid);
                // A null from GetMetaData means the uid is unknown and becomes NotFound.
                if (items == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                return items;
            });
        }

        [Get]
        public Task<SearchedItems<Instance>> Search(int offset, int limit, string studyInstanceUID = null, 
            string seriesInstanceUID = null, string sopInstanceUID = null, string patientID = null, string accessionNumber = null, string instanceNumber = null,
            string sender = null, string method = null, string[] orderby = null)
        {
            return Run(() =>
            {
                var qs = new List<QueryBase>();
                qs.AddIfNotNull(QueryCreator.Create("StudyInstanceUID", studyInstanceUID));
                qs.AddIfNotNull(QueryCreator.Create("SeriesInstanceUID", seriesInstanceUID));
                qs.AddIfNotNull(QueryCreator.Create("SOPInstanceUID", sopInstanceUID));
                qs.AddIfNotNull(QueryCreator.Create("PatientID", patientID));
                qs.AddIfNotNull(QueryCreator.Create("AccessionNumber", accessionNumber));
                qs.AddIfNotNull(QueryCreator.Create("InstanceNumber", instanceNumber));
                qs.AddIfNotNull(QueryCreator.Create("Method", method));
                qs.AddIfNotNull(QueryCreator.Create("Sender", sender));

                // Unlike Documents.Search, no filter yields an empty page built from an empty
                // array, 0 and the offset, rather than an error or a full listing.
                if (qs.Count == 0)
                    return new SearchedItems<Instance>(new Instance[0], 0, offset);

                return ApiHandler.SearchInstances(offset, limit, new AndQuery(qs.ToArray()), QueryCreator.CreateOrderBy(orderby));
            });
        }

        [Get]
        public Task<Instance> Find(string uid)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(uid)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                return ApiHandler.FindInstance(uid);
            });
        }

        [Get]
        public Task<Instance[]> FromStudy(string uid, string[] orderby = null)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(uid)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                return ApiHandler.FindInstancesFromStudy(uid, QueryCreator.CreateOrderBy(orderby));
            });
        }

        [Get]
        public Task<Instance[]> FromSeries(string uid, string[] orderby = null)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(uid)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                return ApiHandler.FindInstancesFromSeries(uid, QueryCreator.CreateOrderBy(orderby));
            });
        }

        [Put]
        public Task<Study> Edit(string uid, string instanceNumber)
        {
            return Run(() =>
            {
                //authority check
                if (SignedAccount.Authority < Authority.Admin)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (string.IsNullOrEmpty(uid))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var item = ApiHandler.FindInstance(uid);
                if (item == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                if (instanceNumber != null)
                {
                    // instanceNumber has three cases: null leaves the number untouched, "" clears
                    // it to null, and anything else must parse as Int32, e.g. "12" sets 12 while
                    // "1.5" gives BadRequest.
                    if (instanceNumber == "")
                        item.InstanceNumber = null;
                    else
                    {
                        var ins = 0;
                        if (!Int32.TryParse(instanceNumber, out ins))
                            throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                        item.InstanceNumber = ins;
                    }
                }

                // UpdateInstance receives the acting account id and returns a Study; null is
                // treated as a failed update.
                var result = ApiHandler.UpdateInstance(SignedId, item);
                if (result == null) throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
                return result;
            });
        }

        [Delete]
        public Task Delete(string uid)
        {
            return Run(() =>
            {
                //authorty check
                if (SignedAccount.Authority < Authority.Admin)
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                if (string.IsNullOrEmpty(uid))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // Existence is checked first so an unknown uid gives NotFound before
                // DeleteInstance is called.
                if (ApiHandler.FindInstance(uid) == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                ApiHandler.DeleteInstance(SignedId, uid);
            });
        }        
    }
}
