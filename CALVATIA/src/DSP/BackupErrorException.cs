/*
 * Wraps an array of exceptions, exposed as Exceptions, so several failures travel in one throw.
 */
using System;

namespace CALVATIA.DSP
{
	public class BackupErrorException : Exception
	{
		public BackupErrorException()
		{
		}

		public BackupErrorException(Exception[] exceptions)
		{
			this.Exceptions = exceptions;
		}

		public Exception[] Exceptions
		{
			get;
			set;
		}
	}
}
