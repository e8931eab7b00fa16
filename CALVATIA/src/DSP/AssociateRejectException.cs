/*
 * Signals a rejected association; the message joins result, source and the reason byte as two hex
 * digits, so 7 becomes "07".
 */
using CALVATIA.DICOM3.Net.Entities;
using System;

namespace CALVATIA.DSP
{
	public class AssociateRejectException : Exception
	{
		protected AssociateRejectException() { }

		public AssociateRejectException(AssociateRejectResult result, AssociateRejectSource source, byte reason) 
			: base("Result:" + result.ToString() + ", Source:" + source.ToString() + ", Reason:" + reason.ToString("X2"))
		{

		}
	}
}
