/*
 * Describes signed four-byte integers held as int, flagged numeric, with 4 for both base arguments
 * and a multiplicity chosen by the caller.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
	public class SLSyntax : ValueSyntax
	{
		protected SLSyntax () : this(new ValueMultiplicity(1, 1))
		{
		}
		
		public SLSyntax (ValueMultiplicity vm) : base (0x4, 0x4, vm)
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

		private static readonly Type _type = typeof (int);
	}	
}
