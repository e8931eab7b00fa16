/*
 * Describes eight-byte floating-point values held as double: numeric rather than string, with 8
 * for both base arguments and a multiplicity chosen by the caller.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
	public class FDSyntax : ValueSyntax
	{
		protected FDSyntax () : this(new ValueMultiplicity(1, 1))
		{
		}

		public FDSyntax (ValueMultiplicity vm) : base (0x8, 0x8, vm)
		{
		}

		public override bool IsFloatingPoint
		{
			get { return true; }
		}

		public override bool IsNumeric
		{
			get { return true; }
		}

		public override Type ValueType
		{
			get { return _type; }
		}

		private static readonly Type _type = typeof (double);
	}	
}
