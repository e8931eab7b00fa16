/*
 * Reports a missing DICOM element by tag, keeping the Tag and putting its text in the message.
 */
using CALVATIA.DICOM3;
using System;

namespace CALVATIA.DSP
{
	public class ElementNotFoundException : Exception
	{
		protected ElementNotFoundException()
		{

		}

		public ElementNotFoundException(Tag tag) : base("Tag:" + tag.ToString())
		{
			this.Tag = tag;
		}

		public Tag Tag
		{
			get;
		}
	}
}
