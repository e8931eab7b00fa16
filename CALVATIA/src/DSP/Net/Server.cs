/*
 * Runs a TCP listener for DICOM connections, wraps each accepted socket in an SCP, and answers
 * that SCP's association, storage, query and retrieve events through an API handler created for
 * the connection. Start opens the listener and posts one asynchronous accept; every accept
 * callback posts the next one before serving its own connection, so several connections can be
 * served at once. The handler for a connection is kept in a concurrent dictionary keyed by its
 * SCP, because the event methods receive only the sender and look the handler up with GetApi.
 * Query and retrieve keys become AND/OR query trees through ToQuery and GetQuery, and search
 * results go back out through the ToElementSet overloads. Stop and Dispose clear Active and
 * release the listener, after which Start may open a new one.
 */
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Net;
using CALVATIA.DICOM3.Net.Entities;
using CALVATIA.DICOM3.Util;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace CALVATIA.DSP.Net
{
    public class Server : IDisposable
    {
        /// <summary>
        /// Cached full type name for log entries, filled on first read of ClassName.
        /// </summary>
        string _name;
        /// <summary>
        /// Leaves Port, ProviderNo and Creator at their defaults and Handlers null, since those
        /// get-only properties can only be assigned in a constructor; accepting connections needs
        /// the public constructor.
        /// </summary>
        protected Server()
        {
        }
        /// <summary>
        /// providerNo selects both the SCP configuration and the user lookups in the event methods,
        /// port is the listening port, and creator makes one handler per accepted connection.
        /// </summary>
        public Server(int providerNo, int port,
            IDICOMApiHandlerCreator creator)
        {
            Port = port;
            ProviderNo = providerNo;
            Creator = creator;
            // Concurrent because accept callbacks for different connections can add and remove
            // entries at the same time.
            Handlers = new ConcurrentDictionary<SCP, IDICOMApiHandler>();
        }
        private TcpListener TcpListener { get; set; }
        private ConcurrentDictionary<SCP, IDICOMApiHandler> Handlers { get; }
        /// <summary>
        /// Returns null when the SCP has no entry, for example once Accept's finally block has
        /// removed it.
        /// </summary>
        private IDICOMApiHandler GetApi(SCP scp)
        {
            IDICOMApiHandler api = null;
            Handlers.TryGetValue(scp, out api);
            return api;
        }
        public int Port { get; }
        public int ProviderNo { get; }
        /// <summary>
        /// Uses the runtime type, so a derived server logs under its own class name.
        /// </summary>
        protected string ClassName
        {
            get
            {
                if (_name == null)
                {
                    _name = GetType().FullName;
                }
                return _name;
            }
        }
        IDICOMApiHandlerCreator Creator { get; }
        /// <summary>
        /// A second call does nothing while the server is active or while a listener exists; after
        /// Stop, TcpListener is null and Start opens a new listener, which the next Stop releases.
        /// </summary>
        public void Start()
        {
            if (Active || TcpListener != null)
            {
                return;
            }
            Active = true;
            // Resetting the flag lets a later Stop or Dispose release the new listener; otherwise
            // the flag left true by an earlier Stop would turn them into no-ops.
            _disposedValue = false;
            TcpListener = new TcpListener(IPAddress.Any, Port);
            // Both socket buffers are 16384 bytes.
            TcpListener.Server.ReceiveBufferSize = 16384;
            TcpListener.Server.SendBufferSize = 16384;
            // Up to 1024 connections may wait in the backlog before being accepted.
            TcpListener.Start(1024);
            // Only one accept is outstanding at a time; Accept chains the next one.
            Begin();
        }
        private void Begin()
        {
            // Keeps the accept chain from continuing once Stop has cleared Active or the listener.
            if (!Active || TcpListener == null)
            {
                return;
            }
            TcpListener.BeginAcceptSocket(Accept, Guid.NewGuid());
        }
        /// <summary>
        /// CallerMemberName fills in the calling method's name, so each entry names the event
        /// method that logged it, and api.Id ties it to one connection.
        /// </summary>
        private void Info(IDICOMApiHandler api, string message, [CallerMemberName] string memberName = "")
        {
            api.DICOMServerLogger.Info(api.Id, ClassName, memberName, message);
        }
        private void Warning(IDICOMApiHandler api, string message, [CallerMemberName] string memberName = "")
        {
            api.DICOMServerLogger.Warning(api.Id, ClassName, memberName, message);
        }
        private void Error(IDICOMApiHandler api, string message, Exception ex, [CallerMemberName] string memberName = "")
        {
            api.DICOMServerLogger.Error(api.Id, ClassName, memberName, message, ex);
        }
        /// <summary>
        /// Callback for each accepted connection; it runs the whole connection, from registration
        /// through Read to removal, on the callback thread.
        /// </summary>
        private void Accept(IAsyncResult ar)
        {
            // Stopping the listener also completes the pending accept, so this check ends the
            // chain without calling EndAcceptSocket on a stopped server.
            if (!Active || TcpListener == null)
            {
                return;
            }
            Socket socket;
            try
            {
                socket = TcpListener.EndAcceptSocket(ar);
            }
            catch (Exception)
            {
                // A failed accept, or a Stop that came after the check above, ends only this
                // accept; Begin posts the next one while the server is still active.
                Begin();
                return;
            }
            // Posting the next accept before this connection is served keeps the server accepting
            // other clients while this callback is busy in Read.
            Begin();
            // Each connection gets its own handler, whose SCP configuration is chosen by
            // ProviderNo.
            var api = Creator.Create();
            // The using block disposes the SCP, and with it this connection's resources, on every
            // path out of the block.
            using (var scp = new SCP(socket, false, api.GetSCPConfig(ProviderNo)))
            {
                try
                {
                    // Registration has to come before the events are wired, because each event
                    // method finds its handler through GetApi(sender).
                    if (!Handlers.TryAdd(scp, api))
                    {
                        return;
                    }
                    // Without a provider configuration the connection is dropped without reading;
                    // the finally block still removes the entry.
                    if (scp == null || scp.Config == null || scp.Config.Provider == null)
                    {
                        return;
                    }
                    scp.ReceiveAssociate += SCP_ReceiveAssociate;
                    scp.FileSaved += SCP_FileSaved;
                    scp.ReceiveQuery += SCP_ReceiveQuery;
                    scp.ReceiveRetrieve += SCP_ReceiveRetrieve;
                    // The subscribed events are raised while Read processes the connection; the
                    // three data events are detached once it returns.
                    scp.Read();
                    scp.FileSaved -= SCP_FileSaved;
                    scp.ReceiveQuery -= SCP_ReceiveQuery;
                    scp.ReceiveRetrieve -= SCP_ReceiveRetrieve;
                }
                catch (Exception ex)
                {
                    var message = $"An unknown network error has occured.";
                    // Errors are logged and not rethrown, so one failing connection does not stop
                    // the accept chain, which was already continued above.
                    Error(api, message, ex);
                }
                finally
                {
                    // Runs on every path after TryAdd, including the early returns, so the
                    // dictionary holds only connections still being read.
                    Handlers.TryRemove(scp, out api);
                }
            }
        }
        /// <summary>
        /// Decides whether an association is accepted: first by the AE title that was called, then
        /// by the caller's AE title, and each rejection is permanent and from the service user.
        /// </summary>
        private void SCP_ReceiveAssociate(object sender, ReceiveAssociateEventArgs e)
        {
            var scp = sender as SCP;
            var api = GetApi(scp);
            Info(api, "Receive associate.");
            // Check the called AE title
            if (!scp.Config.Provider.IsAnonymous &&
                e.CalledAETitle != scp.Config.Provider.AETitle)
            {
                // Reject
                e.Status = A_ASSOCIATE_STATUS.Reject;
                e.Result = AssociateRejectResult.RejectedPermanent;
                e.Source = AssociateRejectSource.ServiceUser;
                e.Reason = (int)AssociateRejectServiceUserReason.CalledAETitleNotRecognized;
                var message = $"AssociateReject: {AssociateRejectServiceUserReason.CalledAETitleNotRecognized.ToString()}->{e.CalledAETitle}";
                Warning(api, message);
                return;
            }
            // With AllowAnonymousUsers set, any calling AE is accepted; otherwise the caller must
            // be a registered user of this provider.
            if (!scp.Config.Provider.AllowAnonymousUsers)
            {
                // Check the calling AE title
                var users = api.FindUsersFromProvider(scp.Config.Provider.No);
                User user = null;
                if (users != null && users.Length > 0)
                {
                    // The first user whose AETitle matches the calling AE title is taken, so
                    // duplicate registrations do not matter.
                    user = users.FirstOrDefault(u => u.AETitle == e.CallingAETitle);
                }
                // A null or empty user list also ends here and rejects the association.
                if (user == null)
                {
                    // Reject
                    e.Status = A_ASSOCIATE_STATUS.Reject;
                    e.Result = AssociateRejectResult.RejectedPermanent;
                    e.Source = AssociateRejectSource.ServiceUser;
                    e.Reason = (int)AssociateRejectServiceUserReason.CallingAETitleNotRecognized;
                    var message = $"AssociateReject: {AssociateRejectServiceUserReason.CallingAETitleNotRecognized.ToString()}->{e.CallingAETitle}";
                    Warning(api, message);
                    return;
                }
            }
            // Acknowledge
            e.Status = A_ASSOCIATE_STATUS.Acknowledge;
        }
        /// <summary>
        /// Called after the SCP has written a received object to e.FilePath; imports it under the
        /// caller's AE title and turns the import status into the C-STORE status sent back.
        /// </summary>
        private void SCP_FileSaved(object sender, FileSavedEventArgs e)
        {
            var scp = sender as SCP;
            var status = C_STORE_STATUS.Success;
            var api = GetApi(scp);
            var result = api.Import(e.FilePath, scp.CallingAETitle.ToString(), DBMethod.Storage);
            if (result.Status != ImportStatus.Success)
            {
                var message = $"FailedToSaveData: {api.GetImportStatusMessage(result.Status)}";
                if (result.Exception != null)
                {
                    // A backup error carries several inner exceptions, and each is logged
                    // separately under the same message.
                    if (result.Exception is BackupErrorException)
                    {
                        foreach (var ex in (result.Exception as BackupErrorException).Exceptions)
                        {
                            Error(api, message, ex);
                        }
                    }
                    else
                    {
                        Error(api, message, result.Exception);
                    }
                }
                else
                {
                    Warning(api, message);
                }
            }
            // A backup failure is logged above but still reported to the peer as Success; read
            // failures and unknown statuses become CannotUnderstand, and missing source,
            // main-save, database and limit failures become OutOfResources.
            switch (result.Status)
            {
                case ImportStatus.Success:
                case ImportStatus.CouldNotSaveFileBackup:
                    status = C_STORE_STATUS.Success;
                    break;
                case ImportStatus.CouldNotRead:
                    status = C_STORE_STATUS.CannotUnderstand;
                    break;
                case ImportStatus.SourceNotFound:
                case ImportStatus.CouldNotSaveFileMain:
                case ImportStatus.CouldNotSaveDB:
                case ImportStatus.LimitOver:
                    status = C_STORE_STATUS.OutOfResources;
                    break;
                default:
                    status = C_STORE_STATUS.CannotUnderstand;
                    break;
            }
            // The temporary file is deleted only after a full Success; after
            // CouldNotSaveFileBackup or any failure it stays at e.FilePath.
            if (result.Status == ImportStatus.Success)
            {
                try
                {
                    File.Delete(e.FilePath);
                }
                catch (Exception ex)
                {
                    var message = $"FailedToSaveData: Failed to delete temp files.";
                    // A failed delete is only logged; the store is still answered with the status
                    // mapped above.
                    Error(api, message, ex);
                }
            }
            e.Status = status;
        }
        /// <summary>
        /// Prepares a move: finds matching instances, resolves the move destination from the
        /// registered users and hands the SCP the file paths to send.
        /// </summary>
        private void SCP_ReceiveRetrieve(object sender, ReceiveRetrieveEventArgs e)
        {
            var scp = sender as SCP;
            var status = C_FIND_STATUS.Success;
            var api = GetApi(scp);
            try
            {
                var query = ToQuery(e.QueryLevel, e.ElementSet, api.GetDefaultSpecificCharacterSets());
                // Retrieval always searches at instance level, whatever level the request names.
                var instances = api.SearchInstances(0, -1, query).Items;
                // The first registered user with the move AE title supplies the destination
                // address and port; an empty result makes the index throw, and the catch below
                // reports OutOfResources.
                var user = api.FindUsersFromAETitle(ProviderNo, e.MoveAETitle)[0];
                e.MoveIPAddress = IPAddress.Parse(user.IPAddress);
                e.MovePort = (ushort)user.Port;
                string mainFolder = api.GetMainFolder();
                // Files are laid out under the main folder as study UID, series UID, then SOP
                // instance UID plus ".dcm"; Select is deferred, so the paths are built when the
                // SCP enumerates Files.
                e.Files = instances.Select(i => Path.Combine(mainFolder, i.StudyInstanceUID, i.SeriesInstanceUID, i.SOPInstanceUID + ".dcm"));
            }
            catch (Exception ex)
            {
                var message = $"FailedToMoveData: An error occurred while preparing the data.";
                Error(api, message, ex);
                status = C_FIND_STATUS.OutOfResources;
            }
            // Success is kept even when nothing matched, in which case Files is empty.
            e.Status = status;
        }
        /// <summary>
        /// Answers a query at STUDY, SERIES or IMAGE level with one element set per matching
        /// record, encoded for the request's transfer syntax.
        /// </summary>
        private void SCP_ReceiveQuery(object sender, ReceiveQueryEventArgs e)
        {
            var scp = sender as SCP;
            var status = C_FIND_STATUS.Success;
            var api = GetApi(scp);
            try
            {
                var query = ToQuery(e.QueryLevel, e.ElementSet, api.GetDefaultSpecificCharacterSets());
                var results = new List<ElementSet>();
                switch (e.QueryLevel.ToString())
                {
                    case "STUDY":
                        {
                            var studies = api.SearchStudies(0, -1, query).Items;
                            foreach (var study in studies)
                            {
                                results.Add(ToElementSet(study, e.TransferSyntaxUID));
                            }
                        }
                        break;
                    case "SERIES":
                        {
                            var seriesList = api.SearchSeries(0, -1, query).Items;
                            foreach (var series in seriesList)
                            {
                                results.Add(ToElementSet(series, e.TransferSyntaxUID));
                            }
                        }
                        break;
                    case "IMAGE":
                        {
                            var instances = api.SearchInstances(0, -1, query).Items;
                            foreach (var instance in instances)
                            {
                                results.Add(ToElementSet(instance, e.TransferSyntaxUID));
                            }
                        }
                        break;
                    // Any other level, PATIENT among them, is answered with CannotUnderstand and
                    // an empty result list.
                    default:
                        status = C_FIND_STATUS.CannotUnderstand;
                        break;
                }
                e.Results = results;
            }
            catch (Exception ex)
            {
                var message = $"FailedToFindData: An error occurred while preparing the data.";
                Error(api, message, ex);
                // On an exception Results is left unassigned and OutOfResources is returned.
                status = C_FIND_STATUS.OutOfResources;
            }
            e.Status = status;
        }
        /// <summary>
        /// Instance-level response: SOP Instance UID, level IMAGE and Instance Number.
        /// </summary>
        private ElementSet ToElementSet(DSP.Entities.Instance instance, string transferSyntaxUID)
        {
            var elementSet = new ElementSet();
            var ec = new ElementCreator(Tag.SOP_INSTANCE_UID, transferSyntaxUID);
            elementSet.Add(ec.Create(new UID(instance.SOPInstanceUID)));
            ec = new ElementCreator(Tag.QUERY_RETRIEVE_LEVEL, transferSyntaxUID);
            elementSet.Add(ec.Create(QueryRetrieveLevel.Image));
            ec = new ElementCreator(Tag.INSTANCE_NUMBER, transferSyntaxUID);
            if (instance.InstanceNumber.HasValue)
            {
                elementSet.Add(ec.Create(new IntegerString(instance.InstanceNumber.Value)));
            }
            else
            {
                // Without a value the VR is set explicitly and an empty element is added, so
                // Instance Number is present in every response, just without a value.
                ec.VR = VR.IS;
                elementSet.Add(ec.Create());
            }
            return elementSet;
        }
        /// <summary>
        /// Series-level response; each optional attribute is either filled or added as an empty
        /// element of its VR, so every response carries the same set of tags.
        /// </summary>
        private ElementSet ToElementSet(Series series, string transferSyntaxUID)
        {
            var elementSet = new ElementSet();
            var ec = new ElementCreator(Tag.SERIES_INSTANCE_UID, transferSyntaxUID);
            elementSet.Add(ec.Create(new UID(series.SeriesInstanceUID)));
            ec = new ElementCreator(Tag.QUERY_RETRIEVE_LEVEL, transferSyntaxUID);
            elementSet.Add(ec.Create(QueryRetrieveLevel.Series));
            ec = new ElementCreator(Tag.NUMBER_OF_SERIES_RELATED_INSTANCES, transferSyntaxUID);
            elementSet.Add(ec.Create(new IntegerString(series.NumberOfSeriesRelatedInstances)));
            ec = new ElementCreator(Tag.SERIES_NUMBER, transferSyntaxUID);
            if (series.SeriesNumber.HasValue)
            {
                elementSet.Add(ec.Create(new IntegerString(series.SeriesNumber.Value)));
            }
            else
            {
                ec.VR = VR.IS;
                elementSet.Add(ec.Create());
            }
            if (!string.IsNullOrEmpty(series.SpecificCharacterSet))
            {
                // The stored character set is backslash-separated; "A\B" becomes two code-string
                // values, and empty parts are dropped.
                var value = series.SpecificCharacterSet.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                if (value != null && value.Length > 0)
                {
                    ec = new ElementCreator(Tag.SPECIFIC_CHARACTER_SET, transferSyntaxUID);
                    elementSet.Add(ec.Create(value.Select(s => new CodeString(s)).ToArray()));
                }
            }
            ec = new ElementCreator(Tag.SERIES_DESCRIPTION, transferSyntaxUID);
            if (!string.IsNullOrEmpty(series.SeriesDescription))
            {
                // The description is encoded with the series' character set, and CR and LF become
                // spaces because LO values cannot hold control characters.
                elementSet.Add(ec.Create(series.SpecificCharacterSet, StringVR.LO, series.SeriesDescription.Replace('\r', ' ').Replace('\n', ' ')));
            }
            else
            {
                ec.VR = VR.LO;
                elementSet.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.MODALITY, transferSyntaxUID);
            if (!string.IsNullOrEmpty(series.Modality))
            {
                elementSet.Add(ec.Create(new CodeString(series.Modality)));
            }
            else
            {
                ec.VR = VR.CS;
                elementSet.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.SERIES_DATE, transferSyntaxUID);
            // Only a 10-character stored date is used, with its slashes removed before it becomes
            // a Date; any other length gives an empty DA element.
            if (!string.IsNullOrEmpty(series.SeriesDate) &&
                series.SeriesDate.Length == 10)
            {
                elementSet.Add(ec.Create(new Date(series.SeriesDate.Replace("/", ""))));
            }
            else
            {
                ec.VR = VR.DA;
                elementSet.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.SERIES_TIME, transferSyntaxUID);
            // Colons are stripped, so "12:30:45" is sent as "123045"; a one-character value gives
            // an empty TM element.
            if (!string.IsNullOrEmpty(series.SeriesTime) &&
                series.SeriesTime.Length > 1)
            {
                elementSet.Add(ec.Create(new Time(series.SeriesTime.Replace(":", ""))));
            }
            else
            {
                ec.VR = VR.TM;
                elementSet.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.BODY_PART_EXAMINED, transferSyntaxUID);
            if (!string.IsNullOrEmpty(series.BodypartExamined))
            {
                elementSet.Add(ec.Create(new CodeString(series.BodypartExamined.Replace('\r', ' ').Replace('\n', ' '), true)));
            }
            else
            {
                ec.VR = VR.CS;
                elementSet.Add(ec.Create());
            }
            return elementSet;
        }
        /// <summary>
        /// Study-level response, built like the series one, with patient data and the
        /// related-series and related-instance counts.
        /// </summary>
        private ElementSet ToElementSet(Study study, string transferSyntaxUID)
        {
            var elementSet = new ElementSet();
            var ec = new ElementCreator(Tag.STUDY_INSTANCE_UID, transferSyntaxUID);
            elementSet.Add(ec.Create(new UID(study.StudyInstanceUID)));
            ec = new ElementCreator(Tag.QUERY_RETRIEVE_LEVEL, transferSyntaxUID);
            elementSet.Add(ec.Create(QueryRetrieveLevel.Study));
            ec = new ElementCreator(Tag.NUMBER_OF_STUDY_RELATED_SERIES, transferSyntaxUID);
            elementSet.Add(ec.Create(new IntegerString(study.NumberOfStudyRelatedSeries)));
            ec = new ElementCreator(Tag.NUMBER_OF_STUDY_RELATED_INSTANCES, transferSyntaxUID);
            elementSet.Add(ec.Create(new IntegerString(study.NumberOfStudyRelatedInstances)));
            ec = new ElementCreator(Tag.PATIENT_ID, transferSyntaxUID);
            if (!string.IsNullOrEmpty(study.PatientID))
            {
                // Patient ID is encoded with the study's character set.
                elementSet.Add(ec.Create(study.SpecificCharacterSet, StringVR.LO, study.PatientID));
            }
            else
            {
                ec.VR = VR.LO;
                elementSet.Add(ec.Create());
            }
            if (!string.IsNullOrEmpty(study.SpecificCharacterSet))
            {
                var value = study.SpecificCharacterSet.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                if (value != null && value.Length > 0)
                {
                    ec = new ElementCreator(Tag.SPECIFIC_CHARACTER_SET, transferSyntaxUID);
                    elementSet.Add(ec.Create(value.Select(s => new CodeString(s)).ToArray()));
                }
            }
            ec = new ElementCreator(Tag.PATIENT_NAME, transferSyntaxUID);
            if (!string.IsNullOrEmpty(study.PatientName))
            {
                elementSet.Add(ec.Create(study.SpecificCharacterSet, StringVR.PN, study.PatientName));
            }
            else
            {
                ec.VR = VR.PN;
                elementSet.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.PATIENT_SEX, transferSyntaxUID);
            if (!string.IsNullOrEmpty(study.PatientSex))
            {
                elementSet.Add(ec.Create(new CodeString(study.PatientSex)));
            }
            else
            {
                ec.VR = VR.CS;
                elementSet.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.PATIENT_BIRTH_DATE, transferSyntaxUID);
            if (!string.IsNullOrEmpty(study.PatientBirthDate) &&
                study.PatientBirthDate.Length == 10)
            {
                elementSet.Add(ec.Create(new Date(study.PatientBirthDate.Replace("/", ""))));
            }
            else
            {
                ec.VR = VR.DA;
                elementSet.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.MODALITIES_IN_STUDY, transferSyntaxUID);
            if (!string.IsNullOrEmpty(study.ModalitiesInStudy))
            {
                // Stored modalities are space-separated; "CT MR" becomes two CS values, and a
                // value made only of spaces yields an empty element.
                var values = study.ModalitiesInStudy.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (values != null && values.Length > 0)
                {
                    elementSet.Add(ec.Create(values.Select(s => new CodeString(s)).ToArray()));
                }
                else
                {
                    ec.VR = VR.CS;
                    elementSet.Add(ec.Create());
                }
            }
            else
            {
                ec.VR = VR.CS;
                elementSet.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.STUDY_DATE, transferSyntaxUID);
            if (!string.IsNullOrEmpty(study.StudyDate) &&
                study.StudyDate.Length == 10)
            {
                elementSet.Add(ec.Create(new Date(study.StudyDate.Replace("/", ""))));
            }
            else
            {
                ec.VR = VR.DA;
                elementSet.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.STUDY_TIME, transferSyntaxUID);
            if (!string.IsNullOrEmpty(study.StudyTime) &&
                study.StudyTime.Length > 1)
            {
                elementSet.Add(ec.Create(new Time(study.StudyTime.Replace(":", ""))));
            }
            else
            {
                ec.VR = VR.TM;
                elementSet.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.STUDY_DESCRIPTION, transferSyntaxUID);
            if (!string.IsNullOrEmpty(study.StudyDescription))
            {
                elementSet.Add(ec.Create(study.SpecificCharacterSet, StringVR.LO, study.StudyDescription.Replace('\r', ' ').Replace('\n', ' ')));
            }
            else
            {
                ec.VR = VR.LO;
                elementSet.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.STUDY_ID, transferSyntaxUID);
            if (!string.IsNullOrEmpty(study.StudyID))
            {
                elementSet.Add(ec.Create(study.SpecificCharacterSet, StringVR.SH, study.StudyID.Replace('\r', ' ').Replace('\n', ' ')));
            }
            else
            {
                ec.VR = VR.SH;
                elementSet.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.ACCESSION_NUMBER, transferSyntaxUID);
            if (!string.IsNullOrEmpty(study.AccessionNumber))
            {
                elementSet.Add(ec.Create(study.SpecificCharacterSet, StringVR.SH, study.AccessionNumber.Replace('\r', ' ').Replace('\n', ' ')));
            }
            else
            {
                ec.VR = VR.SH;
                elementSet.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.INSTITUTION_NAME, transferSyntaxUID);
            if (!string.IsNullOrEmpty(study.InstitutionName))
            {
                elementSet.Add(ec.Create(study.SpecificCharacterSet, StringVR.LO, study.InstitutionName.Replace('\r', ' ').Replace('\n', ' ')));
            }
            else
            {
                ec.VR = VR.LO;
                elementSet.Add(ec.Create());
            }
            ec = new ElementCreator(Tag.PATIENT_COMMENTS, transferSyntaxUID);
            if (!string.IsNullOrEmpty(study.PatientComments))
            {
                // Patient comments are sent as LT, so unlike the LO and SH fields their line
                // breaks are kept.
                elementSet.Add(ec.Create(study.SpecificCharacterSet, TextVR.LT, study.PatientComments));
            }
            else
            {
                ec.VR = VR.LT;
                elementSet.Add(ec.Create());
            }
            return elementSet;
        }
        /// <summary>
        /// Turns the request's keys into an AND of per-key conditions; keys with several values
        /// become an OR of one condition per value.
        /// </summary>
        private QueryBase ToQuery(CodeString level, ElementSet elementSet,
            string[] defaultSpecificCharacterSets)
        {
            if (elementSet == null)
            {
                throw new ArgumentNullException("elementSet");
            }
            var list = new List<QueryBase>();
            // The handler's default character sets are used unless the request names its own; with
            // no defaults the basic repertoire is assumed.
            var specificCharacterSet = defaultSpecificCharacterSets;
            if (specificCharacterSet == null || specificCharacterSet.Length == 0)
            {
                specificCharacterSet = new string[] { "ISO 2022 IR 6" };
            }
            if (elementSet.Contains(Tag.SPECIFIC_CHARACTER_SET))
            {
                var scsArray = DataReader.Read(elementSet[Tag.SPECIFIC_CHARACTER_SET]).ToStringArray();
                if (scsArray != null && scsArray.Length > 0)
                {
                    // A request that declares only the basic repertoire keeps the server defaults;
                    // any other declaration replaces them for decoding every key.
                    if (!(scsArray.Length == 1 && scsArray[0] == "ISO 2022 IR 6"))
                    {
                        specificCharacterSet = scsArray;
                    }
                }
            }
            foreach (var element in elementSet)
            {
                // Zero-length keys are universal matches in C-FIND, so they add no condition.
                if (element.Data != null && element.Data.Length > 0)
                {
                    var data = DataReader.Read(element, specificCharacterSet);
                    if (data != null)
                    {
                        var value = data.ToString();
                        string[] values = null;
                        // A value such as "CT\MR" is split into "CT" and "MR", and each becomes a
                        // condition numbered 1 and 2; a single value gets number 0.
                        if (value.Contains("\\"))
                        {
                            values = value.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                        }
                        string name = null;
                        // Keys not listed, such as Query/Retrieve Level or Specific Character Set,
                        // add no condition; Modalities in Study is matched against the Modality
                        // field.
                        switch (element.Tag)
                        {
                            case Tag.STUDY_INSTANCE_UID: name = "StudyInstanceUID"; break;
                            case Tag.SERIES_INSTANCE_UID: name = "SeriesInstanceUID"; break;
                            case Tag.SOP_INSTANCE_UID: name = "SOPInstanceUID"; break;
                            case Tag.PATIENT_ID: name = "PatientID"; break;
                            case Tag.PATIENT_NAME: name = "PatientName"; break;
                            case Tag.PATIENT_BIRTH_DATE: name = "PatientBirthDate"; break;
                            case Tag.PATIENT_COMMENTS: name = "PatientComments"; break;
                            case Tag.PATIENT_SEX: name = "PatientSex"; break;
                            case Tag.PATIENT_AGE: name = "PatientAge"; break;
                            case Tag.STUDY_ID: name = "StudyID"; break;
                            case Tag.ACCESSION_NUMBER: name = "AccessionNumber"; break;
                            case Tag.INSTITUTION_NAME: name = "InstitutionName"; break;
                            case Tag.STUDY_DESCRIPTION: name = "StudyDescription"; break;
                            case Tag.MODALITIES_IN_STUDY: name = "Modality"; break;
                            case Tag.SERIES_NUMBER: name = "SeriesNumber"; break;
                            case Tag.SERIES_DESCRIPTION: name = "SeriesDescription"; break;
                            case Tag.BODY_PART_EXAMINED: name = "BodypartExamined"; break;
                            case Tag.INSTANCE_NUMBER: name = "InstanceNumber"; break;
                            case Tag.STUDY_DATE: name = "StudyDate"; break;
                            case Tag.STUDY_TIME: name = "StudyTime"; break;
                            case Tag.SERIES_DATE: name = "SeriesDate"; break;
                            case Tag.SERIES_TIME: name = "SeriesTime"; break;
                        }
                        if (name != null)
                        {
                            if (values != null)
                            {
                                var subList = new List<QueryBase>();
                                for (int i = 0; i < values.Length; i++)
                                {
                                    subList.AddIfNotNull(GetQuery(values[i], name, i + 1));
                                }
                                // When none of the values gives a condition, the key is left out
                                // entirely and does not restrict the search.
                                if (subList.Count > 0)
                                {
                                    list.Add(new OrQuery(subList.ToArray()));
                                }
                            }
                            else
                            {
                                list.AddIfNotNull(GetQuery(value, name, 0));
                            }
                        }
                    }
                }
            }
            return new AndQuery(list.ToArray());
        }
        /// <summary>
        /// Builds one condition for a key value, or null when a date or time cannot be parsed, in
        /// which case the AddIfNotNull callers drop it.
        /// </summary>
        private QueryBase GetQuery(string value, string name, int number)
        {
            switch (name)
            {
                case "PatientBirthDate":
                case "StudyDate":
                case "SeriesDate":
                    string start = "";
                    // "-D" means on or before D, "D-" means on or after D, "D1-D2" means between
                    // them, and a value with no hyphen means equality; dates are compared in slash
                    // form, the form the response code reads back.
                    if (value.Contains("-"))
                    {
                        if (value.IndexOf("-") == 0)
                        {
                            start = ToSlashDateString(value.Substring(1));
                            if (string.IsNullOrEmpty(start))
                            {
                                return null;
                            }
                            return new FieldQuery(name, SqlOperator.LessThanOrEqual, start, System.Data.DbType.String, number);
                        }
                        else if (value.IndexOf("-") == value.Length - 1)
                        {
                            start = ToSlashDateString(value.Substring(0, value.Length - 1));
                            if (string.IsNullOrEmpty(start))
                            {
                                return null;
                            }
                            return new FieldQuery(name, SqlOperator.GreaterThanOrEqual, start, System.Data.DbType.String, number);
                        }
                        else
                        {
                            // A value with more than one hyphen splits into more than two parts
                            // and yields no condition.
                            var values = value.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                            if (values.Length != 2)
                            {
                                return null;
                            }
                            var a = ToSlashDateString(values[0]);
                            var b = ToSlashDateString(values[1]);
                            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
                            {
                                return null;
                            }
                            // Range conditions carry no value number, unlike the single-bound
                            // ones.
                            return new BetweenQuery(name, a, b, System.Data.DbType.String, false);
                        }
                    }
                    else
                    {
                        start = ToSlashDateString(value);
                        if (string.IsNullOrEmpty(start))
                        {
                            return null;
                        }
                        return new FieldQuery(name, SqlOperator.Equal, start, System.Data.DbType.String, number);
                    }
                case "StudyTime":
                case "SeriesTime":
                    string end = "";
                    // Times follow the same range rules as dates, compared in colon form.
                    if (value.Contains("-"))
                    {
                        if (value.IndexOf("-") == 0)
                        {
                            end = ToColonTimeString(value.Substring(1));
                            if (string.IsNullOrEmpty(end))
                            {
                                return null;
                            }
                            return new FieldQuery(name, SqlOperator.LessThanOrEqual, end, System.Data.DbType.String, number);
                        }
                        else if (value.IndexOf("-") == value.Length - 1)
                        {
                            end = ToColonTimeString(value.Substring(0, value.Length - 1));
                            if (string.IsNullOrEmpty(end))
                            {
                                return null;
                            }
                            return new FieldQuery(name, SqlOperator.GreaterThanOrEqual, end, System.Data.DbType.String, number);
                        }
                        else
                        {
                            var values = value.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                            if (values.Length != 2)
                            {
                                return null;
                            }
                            var a = ToColonTimeString(values[0]);
                            var b = ToColonTimeString(values[1]);
                            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
                            {
                                return null;
                            }
                            return new BetweenQuery(name, a, b, System.Data.DbType.String, false);
                        }
                    }
                    else
                    {
                        end = ToColonTimeString(value);
                        if (string.IsNullOrEmpty(end))
                        {
                            return null;
                        }
                        return new FieldQuery(name, SqlOperator.Equal, end, System.Data.DbType.String, number);
                    }
            }
            // DICOM wildcards become SQL LIKE ones, so "AB*" becomes "AB%" and "A?C" becomes
            // "A_C"; any other value is matched exactly.
            if (value.Contains("*") || value.Contains("?"))
            {
                var newValue = value.Replace("*", "%").Replace("?", "_");
                return new FieldQuery(name, SqlOperator.Like, newValue, System.Data.DbType.String, number);
            }
            else
            {
                return new FieldQuery(name, SqlOperator.Equal, value, System.Data.DbType.String, number);
            }
        }
        /// <summary>
        /// Returns null for empty or unparsable input, which makes GetQuery drop the condition.
        /// </summary>
        private string ToSlashDateString(string date)
        {
            if (string.IsNullOrEmpty(date))
            {
                return null;
            }
            Date d = null;
            if (Date.TryParse(date, out d))
            {
                return d.ToSlashDateString();
            }
            return null;
        }
        /// <summary>
        /// Returns null for empty or unparsable input, which makes GetQuery drop the condition.
        /// </summary>
        private string ToColonTimeString(string time)
        {
            if (string.IsNullOrEmpty(time))
            {
                return null;
            }
            Time tm = null;
            if (Time.TryParse(time, out tm))
            {
                return tm.ToColonTimeString();
            }
            return null;
        }
        /// <summary>
        /// Stop disposes the listener; Start may open a new one afterwards, and returns early only
        /// while a listener exists.
        /// </summary>
        public virtual void Stop()
        {
            // Same as Dispose; the flag reset in Start lets this run again after each restart.
            Dispose(true);
        }
        /// <summary>
        /// Read by Begin and Accept to end the accept chain; setting it false from outside stops
        /// new accepts but leaves the listener open, and Start then returns early.
        /// </summary>
        public bool Active { get; set; }
        #region IDisposable Support
        /// <summary>
        /// Makes a repeated Stop or Dispose a no-op until Start clears it.
        /// </summary>
        private bool _disposedValue = false;
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                _disposedValue = true;
                // Cleared before the listener is stopped, so the pending accept's callback returns
                // at its first check.
                Active = false;
                if (disposing)
                {
                    if (TcpListener != null)
                    {
                        var tcp = TcpListener;
                        // The property is cleared before Stop, so no callback reads a listener
                        // that is being stopped.
                        TcpListener = null;
                        tcp.Stop();
                    }
                }
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
