/*
 * Maps association entities to their PDUs and back. ToPDU for a request or acknowledge builds the
 * application context item and a user information item holding maximum length, implementation
 * class UID and version name. It also builds one presentation context item per entity via
 * AssociateItemConverter, then hands everything to PDUCreator. Reject and abort take only a few
 * casts. ToEntity reverses this, reading user information sub-items only when present and
 * rebuilding presentation contexts from the PDU's items.
 */
using System.Collections.Generic;

using CALVATIA.DICOM3.Net.Util;
using CALVATIA.DICOM3.Net.Entities;

namespace CALVATIA.DICOM3.Net.Util
{
    public static class PDUConverter
    {
        public static A_ASSOCIATE_RQ_PDU ToPDU(AssociateRequest request)
        {
            // UID entities are turned into their string form by an explicit cast before each item
            // is created.
            ApplicationContextItem applicationContextNameItem = AssociateItemCreator.CreateApplicationContextNameItem((string)request.ApplicationContextName);

            MaximumLengthSubItem maximumLengthSubItem = AssociateItemCreator.CreateMaximumLengthSubItem(request.MaximumLength);
            ImplementationClassUIDSubItem implementationClassUIDSubItem = AssociateItemCreator.CreateImplementationClassUIDSubItem((string)request.ImplementationClassUID);
            ImplementationVersionNameSubItem implementationVersionNameSubItem = AssociateItemCreator.CreateImplementationVersionNameSubItem(request.ImplementationVersionName);
            // The two slots between the class UID and the version name are passed null, so no
            // other sub-items are supplied.
            UserInformationItem userInformationItem = AssociateItemCreator.CreateUserInformationItem(maximumLengthSubItem, implementationClassUIDSubItem, null, null, implementationVersionNameSubItem);

            List<AssociateRQPresentationContextItem> presentationContextItems = new List<AssociateRQPresentationContextItem>();

            // Items are added in the order of the entity collection, keeping each presentation
            // context ID as given.
            foreach (AssociateRQPresentationContext presentationContext in request.AssociateRQPresentationContexts)
            {
                presentationContextItems.Add(AssociateItemConverter.ToItem(presentationContext));
            }

            return PDUCreator.CreateA_ASSOCIATE_RQ_PDU(request.ProtocolVersion, request.CalledAETitle, request.CallingAETitle, applicationContextNameItem, presentationContextItems, userInformationItem);
        }

        public static A_ASSOCIATE_AC_PDU ToPDU(AssociateAcknowledge acknowledge)
        {
            ApplicationContextItem applicationContextNameItem = AssociateItemCreator.CreateApplicationContextNameItem((string)acknowledge.ApplicationContextName);

            MaximumLengthSubItem maximumLengthSubItem = AssociateItemCreator.CreateMaximumLengthSubItem(acknowledge.MaximumLength);
            ImplementationClassUIDSubItem implementationClassUIDSubItem = AssociateItemCreator.CreateImplementationClassUIDSubItem((string)acknowledge.ImplementationClassUID);
            ImplementationVersionNameSubItem implementationVersionNameSubItem = AssociateItemCreator.CreateImplementationVersionNameSubItem(acknowledge.ImplementationVersionName);
            UserInformationItem userInformationItem = AssociateItemCreator.CreateUserInformationItem(maximumLengthSubItem, implementationClassUIDSubItem, null, null, implementationVersionNameSubItem);

            List<AssociateACPresentationContextItem> presentationContextItems = new List<AssociateACPresentationContextItem>();

            foreach (AssociateACPresentationContext presentationContext in acknowledge.AssociateACPresentationContexts)
            {
                presentationContextItems.Add(AssociateItemConverter.ToItem(presentationContext));
            }

            // Unlike the request, the acknowledge PDU is built without AE titles.
            return PDUCreator.CreateA_ASSOCIATE_AC_PDU(acknowledge.ProtocolVersion, applicationContextNameItem, presentationContextItems, userInformationItem);
        }

        public static A_ASSOCIATE_RJ_PDU ToPDU(AssociateReject reject)
        {
            // Result and source are enum values narrowed to bytes, while Reason is passed without
            // a cast.
            return PDUCreator.CreateA_ASSOCIATE_RJ_PDU((byte)reject.Result, (byte)reject.Source, reject.Reason);
        }

        public static A_ABORT_PDU ToPDU(Abort abort)
        {
            return PDUCreator.CreateA_ABORT_PDU((byte)abort.Source, (byte)abort.Reason);
        }

        /// <summary>
        /// The ApplicationContextItem is dereferenced without a check, so the PDU must contain one.
        /// </summary>
        public static AssociateRequest ToEntity(A_ASSOCIATE_RQ_PDU pdu)
        {
            AssociateRequest request = new AssociateRequest();
            request.ProtocolVersion = pdu.ProtocolVersion;
            request.CalledAETitle = new ApplicationEntity(pdu.CalledAETitle);
            request.CallingAETitle = new ApplicationEntity(pdu.CallingAETitle);

            request.ApplicationContextName = new UID(pdu.ApplicationContextItem.ApplicationContextName);

            // The check below allows for a PDU without user information; in that case the
            // implementation and maximum length fields keep their defaults.
            UserInformationItem userInformationItem = pdu.UserInformationItem;

            if (userInformationItem != null)
            {
                // Each sub-item getter re-parses the item, so a present sub-item is parsed twice:
                // once for the null test and once for its value.
                if (userInformationItem.ImplementationClassUIDSubItem != null)
                    request.ImplementationClassUID = new UID(userInformationItem.ImplementationClassUIDSubItem.ImplementationClassUID);
                if (userInformationItem.ImplementationVersionNameSubItem != null)
                    request.ImplementationVersionName = userInformationItem.ImplementationVersionNameSubItem.ImplementationVersionName;
                if (userInformationItem.MaximumLengthSubItem != null)
                    request.MaximumLength = userInformationItem.MaximumLengthSubItem.MaximumLength;
            }

            // This does the same mapping as AssociateItemConverter.ToEntity, done inline: the ID,
            // the abstract syntax UID, then the transfer syntax UIDs in item order.
            foreach (AssociateRQPresentationContextItem presentationContextItem in pdu.AssociateRQPresentationContextItems)
            {
                AssociateRQPresentationContext presentationContext = new AssociateRQPresentationContext();
                presentationContext.PresentationContextID = presentationContextItem.PresentationContextID;
                presentationContext.AbstractSyntaxUID = new UID(presentationContextItem.AbstractSyntaxSubItem.AbstractSyntaxName);

                foreach (TransferSyntaxSubItem transferSyntaxSubItem in presentationContextItem.TransferSyntaxSubItems)
                {
                    presentationContext.TransferSyntaxUIDs.Add(new UID(transferSyntaxSubItem.TransferSyntaxName));
                }

                request.AssociateRQPresentationContexts.Add(presentationContext);
            }

            return request;
        }

        /// <summary>
        /// This has the same precondition as the request: the application context item must be
        /// present.
        /// </summary>
        public static AssociateAcknowledge ToEntity(A_ASSOCIATE_AC_PDU pdu)
        {
            AssociateAcknowledge acknowledge = new AssociateAcknowledge();
            acknowledge.ProtocolVersion = pdu.ProtocolVersion;
            acknowledge.ApplicationContextName = new UID(pdu.ApplicationContextItem.ApplicationContextName);

            UserInformationItem userInformationItem = pdu.UserInformationItem;

            if (userInformationItem != null)
            {
                if (userInformationItem.ImplementationClassUIDSubItem != null)
                    acknowledge.ImplementationClassUID = new UID(userInformationItem.ImplementationClassUIDSubItem.ImplementationClassUID);
                if (userInformationItem.ImplementationVersionNameSubItem != null)
                    acknowledge.ImplementationVersionName = userInformationItem.ImplementationVersionNameSubItem.ImplementationVersionName;
                if (userInformationItem.MaximumLengthSubItem != null)
                    acknowledge.MaximumLength = userInformationItem.MaximumLengthSubItem.MaximumLength;
            }

            // Each context keeps its ID, its result cast to PresentationContextResult, and its
            // single transfer syntax UID.
            foreach (AssociateACPresentationContextItem presentationContextItem in pdu.AssociateACPresentationContextItems)
            {
                AssociateACPresentationContext presentationContext = new AssociateACPresentationContext();
                presentationContext.PresentationContextID = presentationContextItem.PresentationContextID;
                presentationContext.Result = (PresentationContextResult)presentationContextItem.Result;
                presentationContext.TransferSyntaxUID = new UID(presentationContextItem.TransferSyntaxItem.TransferSyntaxName);

                acknowledge.AssociateACPresentationContexts.Add(presentationContext);
            }

            return acknowledge;
        }

        public static AssociateReject ToEntity(A_ASSOCIATE_RJ_PDU pdu)
        {
            // The bytes are cast to the reject enums directly, and Reason stays in the PDU's own
            // type.
            return new AssociateReject { Result = (AssociateRejectResult)pdu.Result, Source = (AssociateRejectSource)pdu.Source, Reason = pdu.Reason };
        }

        public static Abort ToEntity(A_ABORT_PDU pdu)
        {
            Abort abort = new Abort();
            abort.Source = (AbortSource)pdu.Source;

            // When the source byte is 0, the PDU's reason byte is ignored and ReasonNotSpecified
            // is stored. Any other source keeps the reason byte cast to AbortReason, so source 2
            // with reason 1 yields (AbortReason)1.
            if ((byte)abort.Source == 0) abort.Reason = AbortReason.ReasonNotSpecified;
            else abort.Reason = (AbortReason)pdu.Reason;

            return abort;
        }
    }
}
