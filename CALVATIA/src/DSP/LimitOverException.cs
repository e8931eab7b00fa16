/*
 * Signals that a limit was exceeded; the limit is kept in Limit and also forms the message.
 */
using System;

namespace CALVATIA.DSP
{
	public class LimitOverException : Exception
	{
		public LimitOverException()
		{
		}

		public LimitOverException(long limit) : base(limit.ToString())
		{
			this.Limit = limit;
		}

		public long Limit
		{
			get;
		}
	}
}
