/*
 * Web API actions for export jobs. Request collects instances from study, series and instance ids,
 * removes duplicates, and passes them with the caller's account and packing options to
 * ApiHandler.Export, which returns an ExportStatus. Find, Download and Cancel look that status up
 * by lowercased id and act on it only for the account that owns it: a missing status gives 404 and
 * another account's status gives 401. Each action runs its body through Run, and every failure is
 * signalled by throwing ReturnStatusCodeException with an HTTP status code.
 */
using CALVATIA.DSP.Entities;
using LightNode.Server;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    public class DICOMExport : ApiContractBase
    {
        [Get]
        public Task<ExportStatus> Find(string id)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // The lookup uses the lowercased id, so ids that differ only in case find the same
                // status.
                var result = ApiHandler.FindExportStatus(id.ToLower());

                if (result == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // Both sides are lowercased, so ownership is compared case-insensitively.
                if (result.Account.ToLower() != SignedId.ToLower())
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                return result;
            });
        }

        [Get]
        public Task Download(string id)
        {
            return Run(async () =>
            {
                if (string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var status = ApiHandler.FindExportStatus(id.ToLower());

                if (status == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                if (status.Account.ToLower() != SignedId.ToLower())
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // Only a status value of 2 can be downloaded. Any other value is answered with
                // 404, exactly as a missing export is.
                if (status.Status != 2)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // The packed file is expected at temp folder/<status Id>/<status Name>.
                var file = new FileInfo(Path.Combine(ApiHandler.GetTempFolder(), status.Id, status.Name));

                if (!file.Exists)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // This is awaited inside the async lambda, so the task it returns completes only
                // after the file has been written.
                await WriteFileToOwin(file);
            });
        }

        [Post]
        public Task<ExportStatus> Request(string[] studies, string[] series, string[] instances, PackType? packType, ExportType? exportType, bool? attachViewer, string volumeLabel)
        {
            return Run(() =>
            {
                // At least one of the three arrays must be present. Empty arrays pass this check
                // and are caught later by the images.Count test.
                if (studies == null && series == null && instances == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                if (packType == null || exportType == null) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                // Enum values arrive from the request. Any value other than the three listed,
                // including an undefined number, is rejected.
                if (exportType.Value != ExportType.FileOnly && exportType.Value != ExportType.Directory && exportType.Value != ExportType.DICOMDIR)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                if (packType.Value != PackType.Zip && packType.Value != PackType.ISO)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // An ISO needs a volume label. Zip requests may leave it empty.
                if (packType.Value == PackType.ISO && string.IsNullOrEmpty(volumeLabel))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // Null arrays become empty so the loops below simply run zero times.
                studies = studies ?? new string[0];
                series = series ?? new string[0];
                instances = instances ?? new string[0];

                var images = new System.Collections.Generic.List<Entities.Instance>();

                foreach (var study in studies)
                {
                    // The cast reaches the study and series queries. A study or series with no
                    // instances fails the whole request with 404, so a partial set is never
                    // exported.
                    var imgs = ((IDBHandler)ApiHandler).FindInstancesFromStudy(study);
                    if (imgs.Length == 0)
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    images.AddRange(imgs);
                }

                foreach (var ser in series)
                {
                    var imgs = ((IDBHandler)ApiHandler).FindInstancesFromSeries(ser);
                    if (imgs.Length == 0)
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    images.AddRange(imgs);
                }

                foreach (var inst in instances)
                {
                    var img = ApiHandler.FindInstance(inst);
                    if (img == null)
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    images.Add(img);
                }

                // This is reached when every given array was empty, for example studies=[] with
                // series and instances null.
                if (images.Count == 0)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // An instance can be picked up more than once, through its study, its series and
                // its own id. InstanceCompare decides equality, so each instance is exported once.
                var result = images.Distinct(new InstanceCompare()).ToArray();

                var request = new ExportRequest()
                {
                    Account = SignedId,
                    PackType = packType.Value,
                    ExportType = exportType.Value,
                    IsoVolumeLabel = volumeLabel,
                    AttachViewer = attachViewer != null && attachViewer.Value
                };

                return ApiHandler.Export(result, request);
            });
        }

        [Delete]
        public Task Cancel(string id)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(id))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var status = ApiHandler.FindExportStatus(id.ToLower());

                if (status == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                if (status.Account.ToLower() != SignedId.ToLower())
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);

                // If the handler reports that it could not cancel, the caller gets 400.
                if (!ApiHandler.CancelExport(id))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
            });
        }
    }
}
