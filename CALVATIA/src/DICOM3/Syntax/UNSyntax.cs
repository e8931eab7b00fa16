/*
 * Configured like OBSyntax: byte[] values flagged as Other with a trailing null, with 1 and -1 for
 * the base and a fixed (1, 1) multiplicity.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
	public class UNSyntax : ValueSyntax
	{
		public UNSyntax () : base (0x1, -1, new ValueMultiplicity(1, 1))
		{
		}

		public override bool IsOther
		{
			get { return true; }
		}

		public override bool HasTrailingNull
		{
			get { return true; }
		}

		public override Type ValueType
		{
			get { return _type; }
		}

		private static readonly Type _type = typeof (byte[]);
	}	
}
