/*
 * Builds the variable fields of associate items and sub-items as byte arrays and wraps each field
 * in its matching item type. String-valued items are plain ASCII UIDs or names, and numeric ones
 * are written big-endian. Composite items (request and acknowledge presentation contexts, user
 * information) are built by concatenating sub-items already serialized by AssociateItemConverter.
 * Callers therefore create the sub-items first and then pass them in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CALVATIA.IO;

namespace CALVATIA.DICOM3.Net.Util
{
	public static class AssociateItemCreator
	{
		#region ApplicationContextItem

		public static ApplicationContextItem CreateApplicationContextNameItem(string applicationContextName)
		{
			return new ApplicationContextItem(Encoding.ASCII.GetBytes(applicationContextName));
		}

		#endregion ApplicationContextItem

		#region PresentationContextItem

		#region AbstractSyntaxSubItem

		public static AbstractSyntaxSubItem CreateAbstractSyntaxSubItem(string abstractSyntaxName)
		{
			return new AbstractSyntaxSubItem(Encoding.ASCII.GetBytes(abstractSyntaxName));
		}

		#endregion AbstractSyntaxSubItem

		#endregion PresentationContextItem

		#region UserInformationItem

		#region AsynchronousOperationsWindowSubItem

		public static AsynchronousOperationsWindowSubItem CreateAsynchronousOperationsWindowSubItem(ushort maximumNumberOperationsInvoked, ushort maximumNumberOperationsPerformed)
		{
			// On a little-endian host BitConverter gives the low byte first, so copying index 1
			// and then 0 writes each count big-endian. For example, invoked 1 and performed 2 give
			// the field 00 01 00 02.
			byte[] tmp = new byte[4];
			byte[] tmp1 = BitConverter.GetBytes(maximumNumberOperationsInvoked);
			byte[] tmp2 = BitConverter.GetBytes(maximumNumberOperationsPerformed);
			tmp[0] = tmp1[1];
			tmp[1] = tmp1[0];
			tmp[2] = tmp2[1];
			tmp[3] = tmp2[0];
			return new AsynchronousOperationsWindowSubItem(tmp);
		}

		#endregion AsynchronousOperationsWindowSubItem

		#region ImplementationClassUIDSubItem

		public static ImplementationClassUIDSubItem CreateImplementationClassUIDSubItem(string implementationClassUID)
		{
			return new ImplementationClassUIDSubItem(Encoding.ASCII.GetBytes(implementationClassUID));
		}

		#endregion ImplementationClassUIDSubItem

		#region ImplementationVersionNameSubItem

		public static ImplementationVersionNameSubItem CreateImplementationVersionNameSubItem(string implementationVersionName)
		{
			return new ImplementationVersionNameSubItem(Encoding.ASCII.GetBytes(implementationVersionName));
		}

		#endregion ImplementationVersionNameSubItem

		#region MaximumLengthSubItem

		public static MaximumLengthSubItem CreateMaximumLengthSubItem(uint maximumLength)
		{
			// The length becomes four big-endian bytes; for example, 16384 is written as 00 00 40
			// 00.
			return new MaximumLengthSubItem(BigEndianBitConverter.GetBytes(maximumLength));
		}

		#endregion MaximumLengthSubItem

		#endregion UserInformationItem

		#region AssociateRQItem

		public static AssociateRQPresentationContextItem CreateAssociateRQPresentationContextItem(byte presentationContextID, AbstractSyntaxSubItem abstractSyntaxSubItem, IEnumerable<TransferSyntaxSubItem> transferSyntaxSubItems)
		{
			// Only odd IDs pass: 1, 3 or 255 are accepted, while 0, 2 or 254 throw.
			if (presentationContextID == 0 ||
				presentationContextID % 2 != 1)
			{
				throw new ArgumentException("presentationContextID");
			}

			// The field starts with the ID and three zero bytes, followed by the serialized
			// abstract syntax sub-item and then each transfer syntax sub-item in the order given.
			var pd = new List<byte>();
			pd.Add(presentationContextID);
			pd.Add((byte)0);
			pd.Add((byte)0);
			pd.Add((byte)0);
			pd.AddRange(AssociateItemConverter.GetBytes(abstractSyntaxSubItem));
			// A null sequence throws here; an empty one produces a context that offers no transfer
			// syntax.
			foreach (var v in transferSyntaxSubItems)
			{
				pd.AddRange(AssociateItemConverter.GetBytes(v));
			}

			return new AssociateRQPresentationContextItem(pd.ToArray());
		}

		#endregion AssociateRQItem

		#region AssociateACItem

		public static AssociateACPresentationContextItem CreateAssociateACPresentationContextItem(byte presentationContextID, byte presentationContextResult, TransferSyntaxSubItem transferSyntaxSubItem)
		{
			if (presentationContextID == 0 || presentationContextID % 2 != 1)
			{
				throw new ArgumentException("presentationContextID");
			}

			// The four header bytes are the ID, a zero byte, the result code and another zero
			// byte; exactly one transfer syntax sub-item follows them.
			List<byte> pd = new List<byte>()
			{
				presentationContextID,
				(byte)0,
				presentationContextResult,
				(byte)0
			};
			pd.AddRange(AssociateItemConverter.GetBytes(transferSyntaxSubItem));
			return new AssociateACPresentationContextItem(pd.ToArray());
		}

		#endregion AssociateACItem

		public static SCPSCURoleSelectionSubItem CreateSCPSCURoleSelectionSubItem(string sopClassUID, bool scuRole, bool scpRole)
		{
			// The field is a two-byte big-endian UID length, the ASCII UID, and then one byte each
			// for the SCU and SCP roles (1 for true, 0 for false). For example, a 10-character UID
			// gives 00 0A, ten ASCII bytes and two flag bytes, 14 bytes in all.
			List<byte> pd = new List<byte>();
			var soppData = Encoding.ASCII.GetBytes(sopClassUID);
			pd.AddRange(BigEndianBitConverter.GetBytes((ushort)soppData.Length));
			pd.AddRange(soppData);

			pd.Add(scuRole ? (byte)0x01 : (byte)0x00);
			pd.Add(scpRole ? (byte)0x01 : (byte)0x00);

			return new SCPSCURoleSelectionSubItem(pd.ToArray());
		}

		public static UserInformationItem CreateUserInformationItem(MaximumLengthSubItem maximumLengthSubItem, ImplementationClassUIDSubItem implementationClassUIDSubItem, AsynchronousOperationsWindowSubItem asynchronousOperationsWindowSubItem, IEnumerable<SCPSCURoleSelectionSubItem> scpscuRoleSelectionSubItems, ImplementationVersionNameSubItem implementationVersionNameSubItem)
		{
			// Sub-items are appended in a fixed order: maximum length, implementation class UID,
			// asynchronous window, each role selection, then implementation version name. Any null
			// argument is skipped, so passing only nulls yields an empty field.
			var pd = new List<byte>();

			if (maximumLengthSubItem != null)
			{
				pd.AddRange(AssociateItemConverter.GetBytes(maximumLengthSubItem));
			}
			if (implementationClassUIDSubItem != null)
			{
				pd.AddRange(AssociateItemConverter.GetBytes(implementationClassUIDSubItem));
			}
			if (asynchronousOperationsWindowSubItem != null)
			{
				pd.AddRange(AssociateItemConverter.GetBytes(asynchronousOperationsWindowSubItem));
			}
			if (scpscuRoleSelectionSubItems != null)
			{
				foreach (var v in scpscuRoleSelectionSubItems)
				{
					pd.AddRange(AssociateItemConverter.GetBytes(v));
				}
			}
			if (implementationVersionNameSubItem != null)
			{
				pd.AddRange(AssociateItemConverter.GetBytes(implementationVersionNameSubItem));
			}

			return new UserInformationItem(pd.ToArray());
		}

		#region TransferSyntaxSubItem

		public static TransferSyntaxSubItem CreateTransferSyntaxSubItem(string transferSyntaxUID)
		{
			// The UID is written as plain ASCII bytes, with no padding or terminator added here.
			return new TransferSyntaxSubItem(Encoding.ASCII.GetBytes(transferSyntaxUID));
		}

		#endregion TransferSyntaxSubItem
	}
}
