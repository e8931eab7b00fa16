/*
 * Assembles the variable field of each PDU type as a byte array and wraps it in the matching PDU
 * class. Associate request and acknowledge fields start with a fixed 68-byte header (version, 2
 * reserved bytes, two 16-byte AE title slots, 32 reserved bytes), followed by items serialized by
 * AssociateItemConverter. Callers therefore build those items with AssociateItemCreator first.
 * Reject and abort fields are four fixed bytes, and release PDUs carry no field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CALVATIA.IO;

namespace CALVATIA.DICOM3.Net.Util
{
	public static class PDUCreator
	{
		public static A_ASSOCIATE_RQ_PDU CreateA_ASSOCIATE_RQ_PDU(UInt16 protocolVersion, ApplicationEntity calledAE, ApplicationEntity callingAE, ApplicationContextItem applicationContextItem, IEnumerable<AssociateRQPresentationContextItem> associateRQPresentationContextItems, UserInformationItem userInformationItem)
		{
			// Requests accept only protocol version 1; the acknowledge builder writes whatever
			// version it is given.
			if (protocolVersion != 1)
			{
				throw new ArgumentException("protocolVersion");
			}

			// AE titles shorter than 16 characters are space-padded to 16, so "STORESCP" becomes
			// eight letters plus eight spaces; PadRight never shortens a title.
			var pd = new List<byte>();

			//Protocol Version
			pd.AddRange(BigEndianBitConverter.GetBytes(protocolVersion));
			//Reserved (2)
			pd.AddRange(new byte[2]);

			//Called AE (16)
			pd.AddRange(Encoding.ASCII.GetBytes(calledAE.ToString().PadRight(16, ' ')));
			//Calling AE (16)
			pd.AddRange(Encoding.ASCII.GetBytes(callingAE.ToString().PadRight(16, ' ')));
			//Reserved (32)
			pd.AddRange(new byte[32]);
			//Application Context
			pd.AddRange(AssociateItemConverter.GetBytes(applicationContextItem));
			// Presentation contexts follow the application context in the order given, and the
			// user information item, when not null, comes last.
			foreach (var v in associateRQPresentationContextItems)
			{
				//Presentation Context
				pd.AddRange(AssociateItemConverter.GetBytes(v));
			}
			if (userInformationItem != null)
			{
				//User Information Item
				pd.AddRange(AssociateItemConverter.GetBytes(userInformationItem));
			}

			return new A_ASSOCIATE_RQ_PDU(pd.ToArray());
		}

		public static A_ASSOCIATE_AC_PDU CreateA_ASSOCIATE_AC_PDU(UInt16 protocolVersion, ApplicationContextItem applicationContextItem, IEnumerable<AssociateACPresentationContextItem> associateACPresentationContextItems, UserInformationItem userInformationItem)
		{
			// The two AE title slots of the acknowledge are filled with zero bytes rather than
			// with titles.
			var pd = new List<byte>();

			//Protocol Version
			pd.AddRange(BigEndianBitConverter.GetBytes(protocolVersion));
			//Reserved (2)
			pd.AddRange(new byte[2]);

			//Called AE (16)
			pd.AddRange(new byte[16]);
			//Calling AE (16)
			pd.AddRange(new byte[16]);
			//Reserved (32)
			pd.AddRange(new byte[32]);
			//Application Context
			pd.AddRange(AssociateItemConverter.GetBytes(applicationContextItem));
			foreach (var v in associateACPresentationContextItems)
			{
				//Presentation Context
				pd.AddRange(AssociateItemConverter.GetBytes(v));
			}
			if (userInformationItem != null)
			{
				//User Information Item
				pd.AddRange(AssociateItemConverter.GetBytes(userInformationItem));
			}

			return new A_ASSOCIATE_AC_PDU(pd.ToArray());
		}

		public static A_ASSOCIATE_RJ_PDU CreateA_ASSOCIATE_RJ_PDU(byte associateRejectResult, byte associateRejectSource, byte associateRejectReason)
		{
			// The field is a reserved zero byte, then the result, source and reason bytes.
			return new A_ASSOCIATE_RJ_PDU(new byte[] { 0, associateRejectResult, associateRejectSource, associateRejectReason });
		}

		public static A_RELEASE_RQ_PDU CreateA_RELEASE_RQ_PDU()
		{
			return new A_RELEASE_RQ_PDU();
		}

		public static A_RELEASE_RP_PDU CreateA_RELEASE_RP_PDU()
		{
			return new A_RELEASE_RP_PDU();
		}

		public static P_DATA_TF_PDU CreateP_DATA_TF_PDU(PresentationDataValueItem presentationDataValueItem)
		{
			// A P-DATA-TF built here carries exactly one presentation data value item.
			return new P_DATA_TF_PDU(PresentationDataValueItemConverter.GetBytes(presentationDataValueItem));
		}

		public static A_ABORT_PDU CreateA_ABORT_PDU(byte abortSource, byte abortReason)
		{
			// Two reserved zero bytes precede the source and reason.
			return new A_ABORT_PDU(new byte[] { 0, 0, abortSource, abortReason });
		}
	}
}
