/*
 * Describes signed two-byte integers held as short, flagged numeric, with 2 for both base
 * arguments and a multiplicity chosen by the caller.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
	public class SSSyntax : ValueSyntax
	{
		protected SSSyntax () : this(new ValueMultiplicity(1, 1))
		{
		}
		
		public SSSyntax (ValueMultiplicity vm) : base (0x2, 0x2, vm)
		{
		}

		public override bool IsNumeric
		{
			get { return true; }
		}

		public override Type ValueType
		{
			get { return _type; }
		}

		private static readonly Type _type = typeof (short);
	}	
}
