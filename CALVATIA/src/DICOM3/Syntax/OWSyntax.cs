/*
 * Describes Other data held as ushort[], with 1 and -1 for the base, no padding flags and a fixed
 * (1, 1) multiplicity.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
	public class OWSyntax : ValueSyntax
	{
		public OWSyntax () : base (0x1, -1, new ValueMultiplicity(1, 1))
		{
		}

		public override bool IsOther
		{
			get { return true; }
		}

		public override Type ValueType
		{
			get { return _type; }
		}

		private static readonly Type _type = typeof (ushort[]);
	}	
}
