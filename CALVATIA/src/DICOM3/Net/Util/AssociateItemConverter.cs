/*
 * Converts between presentation-context entities and their associate item form, and serializes any
 * AssociateItem to bytes. ToItem builds items through AssociateItemCreator from the entity's UIDs.
 * ToEntity reads them back into new entity objects, wrapping each name in a UID. The RQ form
 * carries one abstract syntax and a list of transfer syntaxes; the AC form carries a result and a
 * single transfer syntax.
 */
using System;
using System.Linq;
using System.Text;

using CALVATIA.DICOM3.Net.Util;
using CALVATIA.DICOM3.Net.Entities;

namespace CALVATIA.DICOM3.Net.Util
{
    public static class AssociateItemConverter
    {
        // internal use only
        public static byte[] GetBytes(AssociateItem associateItem)
        {
            // Makes room for a 4-byte item header plus the body. The header is a type byte, a zero
            // reserved byte, then the body length as 2 big-endian bytes, so a Length of 25 gives
            // 00 19.
            byte[] writeBuffer = new byte[4 + associateItem.Length];
            
            writeBuffer[0] = (byte)associateItem.AssociateItemType;

            // Indexes 1 and 0 of the host-order bytes give big-endian order on a little-endian
            // host.
            byte[] length = BitConverter.GetBytes(associateItem.Length);
            writeBuffer[2] = length[1];
            writeBuffer[3] = length[0];

            // The body is copied from the item's own slice starting at Index. With null Data, only
            // the header is filled and the body stays zero.
            if (associateItem.Data != null) Buffer.BlockCopy(associateItem.Data, associateItem.Index, writeBuffer, 4, associateItem.Length);

            return writeBuffer;
        }

        public static AssociateRQPresentationContextItem ToItem(AssociateRQPresentationContext context)
        {
            AbstractSyntaxSubItem abstractSyntaxSubItem = AssociateItemCreator.CreateAbstractSyntaxSubItem((string)context.AbstractSyntaxUID);

            TransferSyntaxSubItem[] list = new TransferSyntaxSubItem[context.TransferSyntaxUIDs.Count];
            // Transfer syntax sub-items keep the order of the entity's list.
            for (int i = 0; i < context.TransferSyntaxUIDs.Count; i++)
            {
                list[i] = AssociateItemCreator.CreateTransferSyntaxSubItem((string)context.TransferSyntaxUIDs[i]);
            }

            return AssociateItemCreator.CreateAssociateRQPresentationContextItem(context.PresentationContextID, abstractSyntaxSubItem, list);
        }

        public static AssociateACPresentationContextItem ToItem(AssociateACPresentationContext context)
        {
            TransferSyntaxSubItem transferSyntaxSubItem = AssociateItemCreator.CreateTransferSyntaxSubItem((string)context.TransferSyntaxUID);

            return AssociateItemCreator.CreateAssociateACPresentationContextItem(context.PresentationContextID, (byte)context.Result, transferSyntaxSubItem);
        }

        public static AssociateRQPresentationContext ToEntity(AssociateRQPresentationContextItem context)
        {
            AssociateRQPresentationContext presentationContext = new AssociateRQPresentationContext();

            presentationContext.PresentationContextID = context.PresentationContextID;
            presentationContext.AbstractSyntaxUID = new UID(context.AbstractSyntaxSubItem.AbstractSyntaxName);

            foreach (TransferSyntaxSubItem transferSyntaxSubItem in context.TransferSyntaxSubItems)
            {
                presentationContext.TransferSyntaxUIDs.Add(new UID(transferSyntaxSubItem.TransferSyntaxName));
            }

            return presentationContext;
        }

        public static AssociateACPresentationContext ToEntity(AssociateACPresentationContextItem context)
        {
            AssociateACPresentationContext presentationContext = new AssociateACPresentationContext();

            presentationContext.PresentationContextID = context.PresentationContextID;
            // The result byte is cast straight to the enum, so values without a named member are
            // kept as raw numbers.
            presentationContext.Result = (PresentationContextResult)context.Result;
            presentationContext.TransferSyntaxUID = new UID(context.TransferSyntaxItem.TransferSyntaxName);

            return presentationContext;
        }
    }
}
