/*
 * Signals a failed storage status, shown as four hex digits: 42 gives "Status:002A".
 */
using System;

namespace CALVATIA.DSP
{
	public class StorageException : Exception
	{
		protected StorageException()
		{
		}

		public StorageException(int status) : base("Status:" + status.ToString("X4"))
		{

		}
	}
}
