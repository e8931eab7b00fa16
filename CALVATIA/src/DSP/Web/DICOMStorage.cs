/*
 * Web endpoints to look up, start and cancel a send job that pushes stored images to a remote
 * DICOM node, each wrapped in ApiContractBase.Run. Request validates the destination and gathers
 * instances from the given study, series and instance UIDs. It removes duplicates with
 * InstanceCompare and hands the instances, with a SendSetting, to ApiHandler.Storage. Find and
 * Cancel let only the account that owns a job see or stop it.
 */
using CALVATIA.DICOM3;
using CALVATIA.DSP.Entities;
using LightNode.Server;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
    public class DICOMStorage : ApiContractBase
    {
        [Get]
        public Task<StorageStatus> Find(string id)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(id))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                // The lookup key is lowercased before the search.
                var status = ApiHandler.FindStorageStatus(id.ToLower());
                if (status == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }
                // A job owned by another account gives 401; owners are compared
                // case-insensitively.
                if (status.Account.ToLower() != SignedId.ToLower())
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }
                return status;
            });
        }

        [Post]
        public Task<StorageStatus> Request(string[] studies, string[] series, string[] instances, string calledAETitle, string ipAddress, string callingAETitle, int? port)
        {
            return Run(() =>
            {
                // At least one of the three lists must be given. Missing lists become empty
                // arrays, so the loops below need no null checks.
                if (studies == null && series == null && instances == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                studies = studies ?? new string[0];
                series = series ?? new string[0];
                instances = instances ?? new string[0];
                if (string.IsNullOrEmpty(calledAETitle)
                    || string.IsNullOrEmpty(ipAddress)
                    || string.IsNullOrEmpty(callingAETitle))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                // Port must be 1 or more; no upper bound is checked here.
                if (port == null || port.Value < 1)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                ApplicationEntity ae;
                // ae is only a scratch out-value; each title simply has to parse as an application
                // entity title.
                if (!ApplicationEntity.TryParse(calledAETitle, out ae))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                if (!ApplicationEntity.TryParse(callingAETitle, out ae))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                var d = ipAddress.Split(new[] { '.' }, StringSplitOptions.None);
                if (d.Length != 4)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                uint num = 0;
                foreach (var s in d)
                {
                    if (s.Length > 3)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }
                    if (!uint.TryParse(s, out num))
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }
                    if (num > 255)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                    }
                }
                var items = new List<Instance>();
                // Any study or series with no instances, or any unknown instance UID, aborts the
                // whole request with 404 before anything is sent.
                foreach (var uid in studies)
                {
                    var instancesOfStudy = ((IDBHandler)ApiHandler).FindInstancesFromStudy(uid);
                    if (instancesOfStudy.Length == 0)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    }
                    items.AddRange(instancesOfStudy);
                }
                foreach (var uid in series)
                {
                    var instancesOfSeries = ((IDBHandler)ApiHandler).FindInstancesFromSeries(uid);
                    if (instancesOfSeries.Length == 0)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    }
                    items.AddRange(instancesOfSeries);
                }
                foreach (var uid in instances)
                {
                    var instace = ApiHandler.FindInstance(uid);
                    if (instace == null)
                    {
                        throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                    }
                    items.Add(instace);
                }
                // Reached when every given list is empty, for example studies = [] with the other
                // lists missing.
                if (items.Count == 0)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                // Distinct keeps the first occurrence of each SOPInstanceUID, so an image named
                // both through its study and directly is sent once.
                var distincted = items.Distinct(new InstanceCompare()).ToArray();
                // The setting is built here from the request: No stays 0 and Name is left unset.
                var setting = new SendSetting()
                {
                    Account = SignedId,
                    CalledAETitle = calledAETitle,
                    CallingAETitle = callingAETitle,
                    Port = port.Value,
                    IPAddress = ipAddress
                };
                return ApiHandler.Storage(distincted, setting);
            });
        }

        [Delete]
        public Task Cancel(string id)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(id))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
                // Uses the same lookup and ownership rules as Find. A failed cancel of an existing
                // job gives 400.
                var status = ApiHandler.FindStorageStatus(id.ToLower());
                if (status == null)
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
                }
                if (status.Account.ToLower() != SignedId.ToLower())
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
                }
                if (!ApiHandler.CancelStorage(id))
                {
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
                }
            });
        }
    }
}
