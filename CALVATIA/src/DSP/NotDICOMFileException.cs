/*
 * Signals a non-DICOM input, with the message reading "Reason:" followed by the reason.
 */
using System;

namespace CALVATIA.DSP
{
	public class NotDICOMFileException : Exception
	{
		protected NotDICOMFileException()
		{
		}

		public NotDICOMFileException(NotDICOMFileReason reason) : base("Reason:" + reason.ToString())
		{

		}
	}
}
