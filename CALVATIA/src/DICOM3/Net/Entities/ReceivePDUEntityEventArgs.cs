/*
 * Event arguments carrying a received PDU entity of type T, set at construction; the protected
 * constructor leaves it null.
 */
using System;

namespace CALVATIA.DICOM3.Net.Entities
{
	public class ReceivePDUEntityEventArgs<T> : EventArgs where T : PDUEntity
	{
		protected ReceivePDUEntityEventArgs() { }
		public ReceivePDUEntityEventArgs(T entity)
		{
			this.Entity = entity;
		}

		public T Entity { get; }
	}
}
