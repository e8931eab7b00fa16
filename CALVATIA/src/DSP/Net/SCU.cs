/*
 * Acts as the requesting side of a DICOM association over a connected socket, sending C-ECHO and
 * C-STORE requests and waiting for their answers. Each Send method clears the private
 * MessageResponse property and checks that the peer accepted the presentation context for the SOP
 * class. It then builds a command set in Implicit VR Little Endian, sends it through the inherited
 * SendMessage and calls Read. The overridden C-ECHO and C-STORE response handlers store the
 * received command set in MessageResponse, which the Send method then returns. Association and
 * release responses are only logged before being passed on to the base class.
 */
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Net;
using CALVATIA.DICOM3.Net.Entities;
using CALVATIA.DICOM3.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;

namespace CALVATIA.DSP.Net
{
    public class SCU : MessageService
    {
        protected SCU()
        {
        }

        /// <summary>
        /// Service Class User
        /// </summary>
        public SCU(Socket connectSocket) : this(connectSocket, false)
        {
        }

        /// <summary>
        /// leaveOpen is passed to MessageService unchanged, and the single-argument constructor
        /// passes false.
        /// </summary>
        public SCU(Socket connectSocket, bool leaveOpen) : base(connectSocket, leaveOpen)
        {
        }

        /// <summary>
        /// Only logs whether the association was acknowledged or rejected; the base handler is
        /// called in either case.
        /// </summary>
        protected override void OnReceiveAssociateResponse(ReceivePDUEntityEventArgs<AssociateResponse> e)
        {
            if (e.Entity.ResponseType == AssociateResponseType.Acknowledge)
            {
                System.Console.WriteLine("ReceiveAssociateAcknowledge");
            }

            if (e.Entity.ResponseType == AssociateResponseType.Reject)
            {
                System.Console.WriteLine("ReceiveAssociateReject");
            }

            base.OnReceiveAssociateResponse(e);
        }

        protected override void OnReceiveReleaseResponse(EventArgs e)
        {
            System.Console.WriteLine("ReceiveReleaseResponse");
            base.OnReceiveReleaseResponse(e);
        }

        /// <summary>
        /// Shared between the Send methods and the response handlers, so concurrent requests on one
        /// instance would overwrite each other's result.
        /// </summary>
        private ElementSet MessageResponse { get; set; }

        public ElementSet SendEchoRequest(ushort messageID)
        {
            // Cleared first so that a response left over from an earlier request is never
            // returned; if no C-ECHO response handler has run by the time Read returns, the method
            // returns null.
            MessageResponse = null;

            // This is the DICOM Verification SOP Class UID, and the peer must have accepted a
            // presentation context for it during association.
            byte presentationContextID = GetPresentationContextID(new UID("1.2.840.10008.1.1"));

            PresentationContextResultUser presentationContextResultUser = GetPresentationContextResult(presentationContextID);

            if(presentationContextResultUser != PresentationContextResultUser.Acceptance)
            {
                throw new Exception("PresentationContextResult");
            }

            ElementSet elementSet = new ElementSet();

            // Every command element is encoded with Implicit VR Little Endian, as DICOM requires
            // for command sets.
            ElementCreator creator = new ElementCreator(Tag.AFFECTED_SOP_CLASS_UID, "1.2.840.10008.1.2");
            elementSet.Add(creator.Create(new UID("1.2.840.10008.1.1")));
            creator = new ElementCreator(Tag.COMMAND_FIELD, "1.2.840.10008.1.2");
            // In DICOM, 0x0030 is the C-ECHO-RQ command field, and data set type 0x0101 tells the
            // peer that no data set follows.
            elementSet.Add(creator.Create(false, (ushort)0x0030));
            creator = new ElementCreator(Tag.MESSAGE_ID, "1.2.840.10008.1.2");
            elementSet.Add(creator.Create(false, messageID));
            creator = new ElementCreator(Tag.DATA_SET_TYPE, "1.2.840.10008.1.2");
            elementSet.Add(creator.Create(false, (ushort)0x0101));

            // The command group length (0000,0000) is computed from the elements already in the
            // set, so it must be added after all other command elements.
            creator = new ElementCreator(0x0000, 0x0000, "1.2.840.10008.1.2");
            elementSet.Add(creator.Create(elementSet.GetGroupLength(0x0000)));

            Console.WriteLine("SendMessage");
            SendMessage(presentationContextID, MessageType.CommandSet, elementSet);

            Read();

            return MessageResponse;
        }

        /// <summary>
        /// C-ECHO Response
        /// </summary>
        protected override void OnReceiveCEchoResponse(ReceiveDataTransferEventArgs e)
        {
            System.Console.WriteLine("ReceiveCEchoResponse");
            base.OnReceiveCEchoResponse(e);

            // Set after the base handler runs, and SendEchoRequest returns this command set after
            // Read.
            MessageResponse = e.MessageCommandSet;
        }

        public ElementSet SendStorageRequest(ushort messageID, ElementSet elementSet)
        {
            MessageResponse = null;

            // All three UIDs come from the caller's set, Transfer Syntax UID included; a missing
            // one throws before anything is sent.
            if (!elementSet.Contains(Tag.SOP_INSTANCE_UID))
            {
                throw new NullReferenceException("SOP_INSTANCE_UID");
            }

            UID sopInstanceUID = new UID(DataReader.Read(elementSet[Tag.SOP_INSTANCE_UID]).ToString());

            if (!elementSet.Contains(Tag.SOP_CLASS_UID))
            {
                throw new NullReferenceException("SOP_CLASS_UID");
            }

            UID sopClassUID = new UID(DataReader.Read(elementSet[Tag.SOP_CLASS_UID]).ToString());

            if (!elementSet.Contains(Tag.TRANSFER_SYNTAX_UID))
            {
                throw new NullReferenceException("TRANSFER_SYNTAX_UID");
            }

            UID transferSyntaxUID = new UID(DataReader.Read(elementSet[Tag.TRANSFER_SYNTAX_UID]).ToString());


            byte presentationContextID = GetPresentationContextID(sopClassUID);

            PresentationContextResultUser presentationContextResultUser = GetPresentationContextResult(presentationContextID);

            if (presentationContextResultUser != PresentationContextResultUser.Acceptance)
            {
                throw new Exception("PresentationContextResult");
            }

            // No re-encoding is done. For example, a data set carrying Explicit VR Little Endian
            // sent against a context accepted with Implicit VR throws NotSupportedException.
            UID transferSyntaxUIDSelected = SelectedTransferSyntaxUID(presentationContextID);

            if(transferSyntaxUID != transferSyntaxUIDSelected)
            {
                throw new NotSupportedException("ChangeTransferSyntax");
            }

            ElementSet messageCommandElement = new ElementSet();

            ElementCreator creator = new ElementCreator(Tag.AFFECTED_SOP_CLASS_UID, "1.2.840.10008.1.2");
            messageCommandElement.Add(creator.Create(sopClassUID));
            creator = new ElementCreator(Tag.AFFECTED_SOP_INSTANCE_UID, "1.2.840.10008.1.2");
            messageCommandElement.Add(creator.Create(sopInstanceUID));
            creator = new ElementCreator(Tag.COMMAND_FIELD, "1.2.840.10008.1.2");
            // In DICOM, 0x0001 is C-STORE-RQ, data set type 0x0102 marks a data set as present,
            // and priority 0x0000 is medium.
            messageCommandElement.Add(creator.Create(false, (ushort)0x0001));
            creator = new ElementCreator(Tag.MESSAGE_ID, "1.2.840.10008.1.2");
            messageCommandElement.Add(creator.Create(false, messageID));
            creator = new ElementCreator(Tag.DATA_SET_TYPE, "1.2.840.10008.1.2");
            messageCommandElement.Add(creator.Create(false, (ushort)0x0102));
            creator = new ElementCreator(Tag.PRIORITY, "1.2.840.10008.1.2");
            messageCommandElement.Add(creator.Create(false, (ushort)0x0000));
            creator = new ElementCreator(0x0000, 0x0000, "1.2.840.10008.1.2");
            messageCommandElement.Add(creator.Create(messageCommandElement.GetGroupLength(0x0000)));

            // Keeps only groups 0x0008 and above, so file meta elements such as (0002,0010) are
            // dropped while (0008,0016) is kept; the filter is lazy and runs when the data set is
            // sent.
            IEnumerable<Element> _ElementSet = elementSet.Where(e => e.TagNumber.GroupNumber >= 0x0008);

            Console.WriteLine("SendMessage");
            // The command set goes out before its data set on the same presentation context.
            SendMessage(presentationContextID, MessageType.CommandSet, messageCommandElement);
            SendMessage(presentationContextID, MessageType.DataSet, _ElementSet);

            Read();

            return MessageResponse;
        }

        /// <summary>
        /// C-STORE Response
        /// </summary>
        protected override void OnReceiveCStoreResponse(ReceiveDataTransferEventArgs e)
        {
            System.Console.WriteLine("ReceiveCStoreResponse");
            base.OnReceiveCStoreResponse(e);

            // SendStorageRequest returns this command set once Read returns.
            MessageResponse = e.MessageCommandSet;
        }
    }
}
