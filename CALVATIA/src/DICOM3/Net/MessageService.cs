/*
 * Wraps a connected socket in a network stream and an upper layer service, and turns the PDUs that
 * service reports into association, release, abort and DIMSE message events. Send methods convert
 * entities to PDUs and write them; SendAssociateRequest and SendReleaseRequest then call Read so
 * that reply handlers can run. AssociateRequest and AssociateResponse are shared by the sending
 * and receiving paths and are queried by the presentation context lookups, by SendMessage and by
 * data set decoding, so an association must be set up before messages flow. Incoming P-DATA
 * fragments collect in command and data memory streams across PDUs, and each finished message is
 * dispatched by its command field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using CALVATIA.DICOM3.IO;
using CALVATIA.DICOM3.Net.Entities;
using CALVATIA.DICOM3.Net.Util;
using CALVATIA.DICOM3.Util;

namespace CALVATIA.DICOM3.Net
{
    /// <summary>
    /// 메시지 서비스
    /// </summary>
    public abstract class MessageService : IDisposable
    {
        /// <summary>
        /// 초기화
        /// </summary>
        protected MessageService()
        {
        }

        /// <summary>
        /// 초기화
        /// </summary>
        /// <param name="socket">소켓</param>
        protected MessageService(Socket socket) : this(socket, false)
        {
        }

        /// <summary>
        /// 초기화
        /// </summary>
        /// <param name="socket">소켓</param>
        /// <param name="leaveOpen">열린 소켓을 유지합니다.</param>
        protected MessageService(Socket socket, bool leaveOpen)
        {
            // The socket is kept for the remote address lookups and for shutdown in Dispose.
            // LeaveOpen decides whether Dispose closes it.
            Socket = socket;
            LeaveOpen = leaveOpen;

            // The service reads and writes PDUs through this stream. Each of the seven PDU kinds
            // it reports is routed to a private handler below, and Dispose removes the same seven
            // subscriptions.
            NetworkStream = new NetworkStream(socket);
            Service = new UpperLayerService(NetworkStream, true);

            Service.ReceiveAAssociateRequest += Service_ReceiveAAssociateRequest;
            Service.ReceiveAAssociateAcknowledge += Service_ReceiveAAssociateAcknowledge;
            Service.ReceiveAAssociateReject += Service_ReceiveAAssociateReject;
            Service.ReceiveAReleaseRequest += Service_ReceiveAReleaseRequest;
            Service.ReceiveAReleaseResponse += Service_ReceiveAReleaseResponse;
            Service.ReceiveAAbort += Service_ReceiveAAbort;
            Service.ReceivePDataTransfer += Service_ReceivePDataTransfer;

            // Starting as true marks that no command is part-way received, so the first command
            // fragment begins a new message.
            LastCommandReceived = true;
        }

        private Socket Socket { get; }
        private NetworkStream NetworkStream { get; }
        private UpperLayerService Service { get; }

        /// <inheritdoc cref="System.Net.Sockets.Socket.RemoteEndPoint"/>
        public string RemoteIPAddress => _remoteIPAddress ?? (_remoteIPAddress = ((System.Net.IPEndPoint)Socket.RemoteEndPoint).Address.ToString());
        /// <summary>
        /// The first read of RemoteIPAddress stores the string here and later reads reuse it.
        /// RemotePort, by contrast, is read from the socket on every call.
        /// </summary>
        private string _remoteIPAddress;

        /// <inheritdoc cref="System.Net.Sockets.Socket.RemoteEndPoint"/>
        public int RemotePort => ((System.Net.IPEndPoint)Socket.RemoteEndPoint).Port;

        /// <summary>
        /// Becomes true once the last fragment of a command has arrived. While it is false, further
        /// command fragments append to CommandStream instead of starting over.
        /// </summary>
        private bool LastCommandReceived { get; set; }

        /// <summary>
        /// Gathers command fragments, which may span several P-DATA-TF PDUs. It is dropped and
        /// replaced when a new command begins after a complete one.
        /// </summary>
        private Stream CommandStream { get; set; }

        /// <summary>
        /// Holds the parsed command of the message being assembled. It is cleared on every command
        /// fragment, so a stale command is never paired with newer data.
        /// </summary>
        private ElementSet CommandSet { get; set; }

        /// <summary>
        /// Gathers data set fragments. It exists only after a complete command whose Data Set Type
        /// was not 0x0101, and it is disposed when the next command fragment arrives.
        /// </summary>
        private Stream DataStream { get; set; }

        /// <summary>
        /// Set by SendAssociateRequest on the requesting side, or by an incoming A-ASSOCIATE-RQ on
        /// the accepting side. It supplies the AE titles, implementation details, presentation
        /// context IDs and the maximum length used by SendMessage.
        /// </summary>
        private AssociateRequest AssociateRequest { get; set; }

        /// <summary>
        /// Holds the acknowledge or reject, whether it was received or sent. It is cleared whenever
        /// a new request is stored. The presentation context lookups work only when it is an
        /// acknowledge.
        /// </summary>
        private AssociateResponse AssociateResponse { get; set; }

        /// <summary>
        /// 요청 상대(SCP)의 <see cref="ApplicationEntity"/>.
        /// </summary>
        public ApplicationEntity CalledAETitle => AssociateRequest?.CalledAETitle;

        /// <summary>
        /// 요청 응용(SCU)의 <see cref="ApplicationEntity"/>.
        /// </summary>
        public ApplicationEntity CallingAETitle => AssociateRequest?.CallingAETitle;

        /// <summary>
        /// 요청 응용의 <see cref="Entities.ImplementationClassUID"/>.
        /// </summary>
        public UID GetCallingImplementationClassUID()
        {
            // Before any association exists, each of these getters throws NullReferenceException
            // named after AssociateRequest instead of returning null.
            if (AssociateRequest == null)
            {
                throw new NullReferenceException(nameof(AssociateRequest));
            }

            return AssociateRequest.ImplementationClassUID;
        }

        /// <summary>
        /// 요청 응용의 <see cref="Entities.ImplementationVersionName"/>.
        /// </summary>
        public string GetCallingImplementationVersionName()
        {
            if (AssociateRequest == null)
            {
                throw new NullReferenceException(nameof(AssociateRequest));
            }

            return AssociateRequest.ImplementationVersionName;
        }

        /// <summary>
        /// 추상 구문에 의한 <see cref="PresentationContextID"/>.
        /// </summary>
        /// <param name="abstractSyntaxUID">추상 구문 <see cref="UID"/></param>
        public byte GetPresentationContextID(UID abstractSyntaxUID)
        {
            if (AssociateRequest == null)
            {
                throw new NullReferenceException(nameof(AssociateRequest));
            }

            // Returns the ID of the first proposed context, in list order, whose abstract syntax
            // matches. If nothing matches, First throws InvalidOperationException.
            return AssociateRequest.AssociateRQPresentationContexts.First(s => s.AbstractSyntaxUID == abstractSyntaxUID).PresentationContextID;
        }

        /// <summary>
        /// <see cref="PresentationContextResult"/>.
        /// </summary>
        /// <param name="presentaionContextID">Presentation Context ID</param>
        public PresentationContextResult GetPresentationContextResult(byte presentaionContextID)
        {
            // Goes through the acknowledge lookup below, so it throws when there is no accepted
            // association or when the ID was not answered in it.
            return GetAssociateACPresentationContext(presentaionContextID).Result;
        }

        /// <summary>
        /// 선택된 <see cref="Entities.TransferSyntaxUID"/>.
        /// </summary>
        /// <param name="presentaionContextID">Presentation Context ID</param>
        public UID SelectedTransferSyntaxUID(byte presentaionContextID)
        {
            return GetAssociateACPresentationContext(presentaionContextID).TransferSyntaxUID;
        }

        private AssociateACPresentationContext GetAssociateACPresentationContext(byte presentaionContextID)
        {
            // A reject and a missing response both fail here. Result and transfer syntax lookups
            // therefore work only after an accepted association, on either side.
            if (!(AssociateResponse is AssociateAcknowledge acknowledge))
            {
                throw new NullReferenceException(nameof(acknowledge));
            }
            // FirstOrDefault followed by the explicit check turns an unknown ID into a
            // NullReferenceException rather than an InvalidOperationException.
            var presentationContext = acknowledge.AssociateACPresentationContexts.FirstOrDefault(p => p.PresentationContextID == presentaionContextID);
            if (presentationContext == null)
            {
                throw new NullReferenceException(nameof(presentationContext));
            }

            return presentationContext;
        }

        /// <summary>
        /// 요청 응용(SCU)이 만든 메시지를 보냅니다. P-DATA 상태에서만 사용해야 합니다.
        /// </summary>
        /// <param name="presentationContextID">Accpted Abstract Syntax의 Presentation Context ID</param>
        /// <param name="type">CommandSet, DataSet 중 읽을 옵션</param>
        public void SendMessage(byte presentationContextID, MessageType type, IEnumerable<Element> elementSet)
        {
            // Exactly one of the two sets is non-null. MessageType.CommandSet routes the elements
            // to the command, and any other type routes them to the data set. The receive path of
            // this class rejects data fragments that do not follow a completed command, so the
            // command set must be sent in an earlier call than its data set.
            IEnumerable<Element> commandSet = null, dataSet = null;
            if (type == MessageType.CommandSet)
            {
                commandSet = elementSet;
            }
            else
            {
                dataSet = elementSet;
            }

            // The creator splits the elements into value items bounded by the maximum length from
            // AssociateRequest, and each item goes out in its own P-DATA-TF PDU. With no
            // AssociateRequest set, this member access throws NullReferenceException.
            foreach (var item in PresentationDataValueItemCreator.Create(presentationContextID, commandSet, dataSet, AssociateRequest.MaximumLength))
            {
                Service.Write(PDUCreator.CreateP_DATA_TF_PDU(item));
            }
        }

        /// <summary>
        /// Read를 다시 합니다.
        /// </summary>
        public void Read()
        {
            Service.Read();
        }

        /// <summary>
        /// 요청 응용이 A-ASSOCIATE-RQ를 받았습니다.
        /// </summary>
        public event EventHandler<ReceivePDUEntityEventArgs<AssociateRequest>> ReceiveAssociateRequest;
        /// <summary>
        /// 요청 응용이 A-ASSOCIATE-RQ를 받았습니다.
        /// </summary>
        protected virtual void OnReceiveAssociateRequest(ReceivePDUEntityEventArgs<AssociateRequest> e)
        {
            // Raises the event only when there are subscribers. Each of the other On methods in
            // this class follows the same pattern.
            ReceiveAssociateRequest?.Invoke(this, e);
        }

        /// <summary>
        /// 응답 응용에게 A-ASSOCIATE-RQ를 보낸 후 A-ASSOCIATE-AC 또는 A-ASSOCIATE-RJ를 반환합니다.
        /// </summary>
        public AssociateResponse SendAssociateRequest(AssociateRequest request)
        {
            // The request is stored before writing, so its maximum length and contexts remain
            // available even if no reply arrives. Clearing the response drops any acknowledge left
            // from an earlier association.
            AssociateRequest = request;
            AssociateResponse = null;

            Service.Write(PDUConverter.ToPDU(request));
            Service.Read();

            // Returns whatever AssociateResponse holds after Read returns. That is the acknowledge
            // or reject if its handler ran during the read, and null otherwise.
            return AssociateResponse;
        }

        private void Service_ReceiveAAssociateRequest(object sender, ReceivePDUEventArgs<A_ASSOCIATE_RQ_PDU> e)
        {
            // Replaces the stored request and clears the old reply. Until SendAssociateResponse
            // stores an acknowledge, the presentation context result and transfer syntax lookups
            // throw.
            AssociateRequest = PDUConverter.ToEntity(e.PDU);
            AssociateResponse = null;

            var args = new ReceivePDUEntityEventArgs<AssociateRequest>(AssociateRequest);

            OnReceiveAssociateRequest(args);
        }

        /// <summary>
        /// 요청 응용이 A-ASSOCIATE-AC를 받았습니다.
        /// </summary>
        public event EventHandler<ReceivePDUEntityEventArgs<AssociateResponse>> ReceiveAssociateResponse;
        /// <summary>
        /// 요청 응용이 A-ASSOCIATE-AC를 받았습니다.
        /// </summary>
        protected virtual void OnReceiveAssociateResponse(ReceivePDUEntityEventArgs<AssociateResponse> e)
        {
            ReceiveAssociateResponse?.Invoke(this, e);
        }

        /// <summary>
        /// A-ASSOCIATE-RQ에 대한 A-ASSOCIATE-AC 또는 A-ASSOCIATE-RJ를 보냅니다.
        /// </summary>
        public void SendAssociateResponse(AssociateResponse response)
        {
            // The response is stored even when it is null, which clears the previous reply and
            // sends nothing. ResponseType picks the cast and the PDU to write; a response matching
            // neither type is stored but not sent.
            AssociateResponse = response;
            if (response != null)
            {
                if (response.ResponseType == AssociateResponseType.Acknowledge)
                {
                    Service.Write(PDUConverter.ToPDU(response as AssociateAcknowledge));
                }

                if (response.ResponseType == AssociateResponseType.Reject)
                {
                    Service.Write(PDUConverter.ToPDU(response as AssociateReject));
                }
            }
        }

        private void Service_ReceiveAAssociateAcknowledge(object sender, ReceivePDUEventArgs<A_ASSOCIATE_AC_PDU> e)
        {
            // Acknowledge and reject land in the same property and raise the same event, and
            // subscribers tell them apart by ResponseType.
            AssociateResponse = PDUConverter.ToEntity(e.PDU);

            OnReceiveAssociateResponse(new ReceivePDUEntityEventArgs<AssociateResponse>(AssociateResponse));
        }

        private void Service_ReceiveAAssociateReject(object sender, ReceivePDUEventArgs<A_ASSOCIATE_RJ_PDU> e)
        {
            AssociateResponse = PDUConverter.ToEntity(e.PDU);

            OnReceiveAssociateResponse(new ReceivePDUEntityEventArgs<AssociateResponse>(AssociateResponse));
        }

        /// <summary>
        /// 응답 응용이 A-RELEASE-RQ를 받았습니다.
        /// </summary>
        public event EventHandler<EventArgs> ReceiveReleaseRequest;
        /// <summary>
        /// 응답 응용이 A-RELEASE-RQ를 받았습니다.
        /// </summary>
        protected virtual void OnReceiveReleaseRequest(EventArgs e)
        {
            ReceiveReleaseRequest?.Invoke(this, e);
        }

        private void Service_ReceiveAReleaseRequest(object sender, ReceivePDUEventArgs<A_RELEASE_RQ_PDU> e)
        {
            // The release request carries no data. A reply goes out only if a subscriber calls
            // SendReleaseResponse; nothing here answers automatically.
            OnReceiveReleaseRequest(new EventArgs());
        }

        /// <summary>
        /// 응답 응용에게 A-RELEASE-RQ를 보낸 후 A-RELEASE-RP를 받습니다.
        /// </summary>
        public void SendReleaseRequest()
        {
            // Writes and then reads, so the A-RELEASE-RP handler can raise ReceiveReleaseResponse.
            // No result is returned to the caller.
            Service.Write(new A_RELEASE_RQ_PDU());
            Service.Read();
        }

        /// <summary>
        /// 요청 응용이 A-RELEASE-RP를 받았습니다.
        /// </summary>
        public event EventHandler<EventArgs> ReceiveReleaseResponse;
        /// <summary>
        /// 요청 응용이 A-RELEASE-RP를 받았습니다.
        /// </summary>
        protected virtual void OnReceiveReleaseResponse(EventArgs e)
        {
            ReceiveReleaseResponse?.Invoke(this, e);
        }

        /// <summary>
        /// A-RELEASE-RQ에 대한 A-RELEASE-RP를 보냅니다.
        /// </summary>
        public void SendReleaseResponse()
        {
            // Only writes the reply. The connection stays open until Close or Dispose runs.
            Service.Write(new A_RELEASE_RP_PDU());
        }

        private void Service_ReceiveAReleaseResponse(object sender, ReceivePDUEventArgs<A_RELEASE_RP_PDU> e)
        {
            OnReceiveReleaseResponse(new EventArgs());
        }

        /// <summary>
        /// 상대방이 A-ABORT를 보냈습니다.
        /// </summary>
        public event EventHandler<ReceivePDUEntityEventArgs<Abort>> ReceiveAbort;
        /// <summary>
        /// 상대방이 A-ABORT를 보냈습니다.
        /// </summary>
        protected virtual void OnReceiveAbort(ReceivePDUEntityEventArgs<Abort> e)
        {
            ReceiveAbort?.Invoke(this, e);
        }

        private void Service_ReceiveAAbort(object sender, ReceivePDUEventArgs<A_ABORT_PDU> e)
        {
            // The abort PDU is converted to an Abort entity before the event is raised.
            OnReceiveAbort(new ReceivePDUEntityEventArgs<Abort>(PDUConverter.ToEntity(e.PDU)));
        }

        /// <summary>
        /// 상대방에게 A-ABORT를 보냅니다.
        /// </summary>
        public void SendAbort(Abort abort)
        {
            Service.Write(PDUConverter.ToPDU(abort));
        }

        private void Service_ReceivePDataTransfer(object sender, ReceivePDUEventArgs<P_DATA_TF_PDU> e)
        {
            // Items are handled in PDU order. One PDU can carry command and data fragments
            // together, or the end of one message and the start of the next.
            foreach (var item in e.PDU.PresentationDataValueItems)
            {
                // Bit 0 of the control header marks a command fragment and bit 1 marks a last
                // fragment. For example, 0x03 is a whole or final command fragment, 0x01 is a
                // command fragment with more to come, and 0x02 is a final data fragment.
                if (item.HasCommand)
                {
                    // Any command fragment discards the parsed command and any unfinished data
                    // stream, so the new message never mixes with the old one.
                    CommandSet = null;

                    if (DataStream != null)
                    {
                        DataStream.Dispose();
                        DataStream = null;
                    }

                    // If the previous command was complete, its buffer is dropped and a fresh one
                    // is started. If it was still incomplete, this fragment appends to it.
                    if (LastCommandReceived && CommandStream != null)
                    {
                        CommandStream.Dispose();
                        CommandStream = null;
                    }

                    if (CommandStream == null)
                    {
                        CommandStream = new MemoryStream();
                    }

                    WriteFragment(CommandStream, item);

                    LastCommandReceived = item.IsLast;
                    if (LastCommandReceived)
                    {
                        // The command set is decoded with this fixed transfer syntax UID. The data
                        // set, by contrast, is decoded with the syntax negotiated for the item's
                        // presentation context.
                        CommandSet = ReadElementSet(CommandStream, "1.2.840.10008.1.2");
                        // The Data Set Type is read as a number. When it equals 0x0101, NextRead
                        // becomes false and no data stream is opened; any other value opens one
                        // and keeps NextRead true.
                        Service.NextRead = (ushort)DataReader.Read(CommandSet[Tag.DATA_SET_TYPE]).ToDoubleArray()[0] != 0x0101;
                        if (Service.NextRead)
                        {
                            DataStream = new MemoryStream();
                        }
                    }
                }
                else
                {
                    // A data fragment with no open data stream throws. This covers data that
                    // arrives before any command, after a command whose Data Set Type was 0x0101,
                    // or after a new command fragment discarded the stream.
                    if (DataStream == null)
                    {
                        throw new InvalidDataException("Data set fragment received without a preceding command set.");
                    }

                    WriteFragment(DataStream, item);
                }

                // A non-last fragment of either kind forces NextRead true, so nothing is
                // dispatched until a last fragment arrives.
                if (!item.IsLast)
                {
                    Service.NextRead = true;
                }

                // A message is dispatched only when NextRead is false at this point. For example,
                // a single item with header 0x03 and Data Set Type 0x0101 parses the command, sets
                // NextRead false, opens no data stream and is last, so ReadDataTF receives a null
                // data set.
                if (!Service.NextRead)
                {
                    ElementSet dataSet = null;
                    if (DataStream != null)
                    {
                        // The transfer syntax is looked up by the item's presentation context, so
                        // this throws NullReferenceException when no acknowledge is stored or the
                        // ID is missing from it.
                        dataSet = ReadElementSet(DataStream, SelectedTransferSyntaxUID(item.PresentationContextID).ToString());
                    }

                    ReadDataTF(item.PresentationContextID, CommandSet, dataSet);
                }
            }
        }

        private static void WriteFragment(Stream stream, PresentationDataValueItem item)
        {
            // Length must cover the two header bytes, and the sum is taken as a long to avoid int
            // overflow. For example, Index 10 and Length 6 on a 16-byte array pass the check and
            // write 4 bytes starting at offset 12.
            if (item.Data == null || item.Index < 0 || item.Length < 2 || (long)item.Index + item.Length > item.Data.Length)
            {
                throw new InvalidDataException("Presentation data value item length is out of range.");
            }

            stream.Write(item.Data, item.MessageFragmentIndex, item.MessageFragmentLength);
        }

        private ElementSet ReadElementSet(Stream stream, string transferSyntaxUID)
        {
            // Fragments were appended, which leaves the position at the end, so it is rewound
            // before parsing.
            stream.Position = 0;

            using (var elementReader = new ElementReader(stream, transferSyntaxUID, true))
            {
                var streamLength = stream.Length;

                var elementSet = new ElementSet();
                // Reads elements until the position reaches the length. An empty stream yields an
                // empty set.
                while (streamLength > stream.Position)
                {
                    elementSet.Add(elementReader.Read());

                }

                return elementSet;
            }
        }

        private void ReadDataTF(byte presentationContextID, ElementSet commandSet, ElementSet dataSet)
        {
            if (commandSet == null)
            {
                throw new ArgumentNullException(nameof(commandSet));
            }

            // The command field is taken as the first value of the element's numeric conversion,
            // narrowed to ushort and cast to the enum.
            var command = (CommandField)(ushort)DataReader.Read(commandSet[Tag.COMMAND_FIELD]).ToDoubleArray()[0];
            // A value of zero throws ArgumentOutOfRangeException here. A non-zero value not listed
            // below throws ArgumentException in the default branch.
            if (command == 0)
            {
                throw new ArgumentOutOfRangeException("commandField");
            }

            // One args object is built and handed to exactly one handler, chosen by the command
            // field.
            var args = new ReceiveDataTransferEventArgs(presentationContextID, commandSet, dataSet);

            switch (command)
            {
                case CommandField.C_STORE_RQ:
                    OnReceiveCStoreRequest(args);
                    return;
                case CommandField.C_STORE_RSP:
                    OnReceiveCStoreResponse(args);
                    return;
                case CommandField.C_GET_RQ:
                    OnReceiveCGetRequest(args);
                    return;
                case CommandField.C_GET_RSP:
                    OnReceiveCGetResponse(args);
                    return;
                case CommandField.C_FIND_RQ:
                    OnReceiveCFindRequest(args);
                    return;
                case CommandField.C_FIND_RSP:
                    OnReceiveCFindResponse(args);
                    return;
                case CommandField.C_MOVE_RQ:
                    OnReceiveCMoveRequest(args);
                    return;
                case CommandField.C_MOVE_RSP:
                    OnReceiveCMoveResponse(args);
                    return;
                case CommandField.C_ECHO_RQ:
                    OnReceiveCEchoRequest(args);
                    return;
                case CommandField.C_ECHO_RSP:
                    OnReceiveCEchoResponse(args);
                    return;
                case CommandField.N_EVENT_REPORT_RQ:
                    OnReceiveNEventReportRequest(args);
                    return;
                case CommandField.N_EVENT_REPORT_RSP:
                    OnReceiveNEventReportResponse(args);
                    return;
                case CommandField.N_GET_RQ:
                    OnReceiveNGetRequest(args);
                    return;
                case CommandField.N_GET_RSP:
                    OnReceiveNGetResponse(args);
                    return;
                case CommandField.N_SET_RQ:
                    OnReceiveNSetRequest(args);
                    return;
                case CommandField.N_SET_RSP:
                    OnReceiveNSetResponse(args);
                    return;
                case CommandField.N_ACTION_RQ:
                    OnReceiveNActionRequest(args);
                    return;
                case CommandField.N_ACTION_RSP:
                    OnReceiveNActionResponse(args);
                    return;
                case CommandField.N_CREATE_RQ:
                    OnReceiveNCreateRequest(args);
                    return;
                case CommandField.N_CREATE_RSP:
                    OnReceiveNCreateResponse(args);
                    return;
                case CommandField.N_DELETE_RQ:
                    OnReceiveNDeleteRequest(args);
                    return;
                case CommandField.N_DELETE_RSP:
                    OnReceiveNDeleteResponse(args);
                    return;
                case CommandField.C_CANCEL_RQ:
                    OnReceiveCCancelRequest(args);
                    return;
                default:
                    throw new ArgumentException("commandField");
            }
        }

        /// <summary>
        /// There is one event for each command field handled in ReadDataTF, and each is raised
        /// through its matching virtual On method.
        /// </summary>
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveCStoreRequest;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveCStoreResponse;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveCGetRequest;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveCGetResponse;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveCFindRequest;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveCFindResponse;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveCMoveRequest;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveCMoveResponse;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveCCancelRequest;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveCEchoRequest;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveCEchoResponse;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveNEventReportRequest;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveNEventReportResponse;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveNGetRequest;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveNGetResponse;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveNSetRequest;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveNSetResponse;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveNActionRequest;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveNActionResponse;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveNCreateRequest;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveNCreateResponse;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveNDeleteRequest;
        public event EventHandler<ReceiveDataTransferEventArgs> ReceiveNDeleteResponse;

        /// <summary>
        /// Each of these methods only raises its event. An override replaces the raise unless it
        /// calls the base method.
        /// </summary>
        protected virtual void OnReceiveCStoreRequest(ReceiveDataTransferEventArgs e)
        {
            ReceiveCStoreRequest?.Invoke(this, e);
        }

        protected virtual void OnReceiveCStoreResponse(ReceiveDataTransferEventArgs e)
        {
            ReceiveCStoreResponse?.Invoke(this, e);
        }

        protected virtual void OnReceiveCGetRequest(ReceiveDataTransferEventArgs e)
        {
            ReceiveCGetRequest?.Invoke(this, e);
        }

        protected virtual void OnReceiveCGetResponse(ReceiveDataTransferEventArgs e)
        {
            ReceiveCGetResponse?.Invoke(this, e);
        }

        protected virtual void OnReceiveCFindRequest(ReceiveDataTransferEventArgs e)
        {
            ReceiveCFindRequest?.Invoke(this, e);
        }

        protected virtual void OnReceiveCFindResponse(ReceiveDataTransferEventArgs e)
        {
            ReceiveCFindResponse?.Invoke(this, e);
        }

        protected virtual void OnReceiveCMoveRequest(ReceiveDataTransferEventArgs e)
        {
            ReceiveCMoveRequest?.Invoke(this, e);
        }

        protected virtual void OnReceiveCMoveResponse(ReceiveDataTransferEventArgs e)
        {
            ReceiveCMoveResponse?.Invoke(this, e);
        }

        protected virtual void OnReceiveCCancelRequest(ReceiveDataTransferEventArgs e)
        {
            ReceiveCCancelRequest?.Invoke(this, e);
        }

        protected virtual void OnReceiveCEchoRequest(ReceiveDataTransferEventArgs e)
        {
            ReceiveCEchoRequest?.Invoke(this, e);
        }

        protected virtual void OnReceiveCEchoResponse(ReceiveDataTransferEventArgs e)
        {
            ReceiveCEchoResponse?.Invoke(this, e);
        }

        protected virtual void OnReceiveNEventReportRequest(ReceiveDataTransferEventArgs e)
        {
            ReceiveNEventReportRequest?.Invoke(this, e);
        }

        protected virtual void OnReceiveNEventReportResponse(ReceiveDataTransferEventArgs e)
        {
            ReceiveNEventReportResponse?.Invoke(this, e);
        }

        protected virtual void OnReceiveNGetRequest(ReceiveDataTransferEventArgs e)
        {
            ReceiveNGetRequest?.Invoke(this, e);
        }

        protected virtual void OnReceiveNGetResponse(ReceiveDataTransferEventArgs e)
        {
            ReceiveNGetResponse?.Invoke(this, e);
        }

        protected virtual void OnReceiveNSetRequest(ReceiveDataTransferEventArgs e)
        {
            ReceiveNSetRequest?.Invoke(this, e);
        }

        protected virtual void OnReceiveNSetResponse(ReceiveDataTransferEventArgs e)
        {
            ReceiveNSetResponse?.Invoke(this, e);
        }

        protected virtual void OnReceiveNActionRequest(ReceiveDataTransferEventArgs e)
        {
            ReceiveNActionRequest?.Invoke(this, e);
        }

        protected virtual void OnReceiveNActionResponse(ReceiveDataTransferEventArgs e)
        {
            ReceiveNActionResponse?.Invoke(this, e);
        }

        protected virtual void OnReceiveNCreateRequest(ReceiveDataTransferEventArgs e)
        {
            ReceiveNCreateRequest?.Invoke(this, e);
        }

        protected virtual void OnReceiveNCreateResponse(ReceiveDataTransferEventArgs e)
        {
            ReceiveNCreateResponse?.Invoke(this, e);
        }

        protected virtual void OnReceiveNDeleteRequest(ReceiveDataTransferEventArgs e)
        {
            ReceiveNDeleteRequest?.Invoke(this, e);
        }

        protected virtual void OnReceiveNDeleteResponse(ReceiveDataTransferEventArgs e)
        {
            ReceiveNDeleteResponse?.Invoke(this, e);
        }

        /// <summary>
        /// <see cref="MessageService"/>를 닫습니다.
        /// </summary>
        public virtual void Close()
        {
            // Close and Dispose both run the same disposing path.
            Dispose(true);
        }

        private bool LeaveOpen { get; }

        /// <summary>
        /// Set after the first cleanup, so any later Close or Dispose does nothing.
        /// </summary>
        private bool _disposedValue; // 중복 호출을 검색하려면

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                // With disposing set to false, nothing is released.
                if (disposing)
                {
                    //서비스를 닫습니다.
                    Service.ReceiveAAssociateRequest -= Service_ReceiveAAssociateRequest;
                    Service.ReceiveAAssociateAcknowledge -= Service_ReceiveAAssociateAcknowledge;
                    Service.ReceiveAAssociateReject -= Service_ReceiveAAssociateReject;
                    Service.ReceiveAReleaseRequest -= Service_ReceiveAReleaseRequest;
                    Service.ReceiveAReleaseResponse -= Service_ReceiveAReleaseResponse;
                    Service.ReceiveAAbort -= Service_ReceiveAAbort;
                    Service.ReceivePDataTransfer -= Service_ReceivePDataTransfer;

                    // The service is disposed first, then the network stream, then the socket, and
                    // finally the two fragment buffers.
                    if (Service != null)
                    {
                        Service.Dispose();
                    }

                    if (NetworkStream != null)
                    {
                        NetworkStream.Dispose();
                    }

                    // With LeaveOpen, the socket is left for the caller. Otherwise Shutdown runs
                    // only while the socket is connected, since Socket.Shutdown on an unconnected
                    // socket throws, and then Close runs.
                    if (Socket != null && !LeaveOpen)
                    {
                        if (Socket.Connected)
                        {
                            Socket.Shutdown(SocketShutdown.Both);
                        }

                        Socket.Close();
                    }

                    if (CommandStream != null)
                    {
                        CommandStream.Dispose();
                    }

                    if (DataStream != null)
                    {
                        DataStream.Dispose();
                    }
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
