/*
 * Describes decimal strings that may be padded with spaces on either side, mapped to
 * DecimalString, with 1 and 16 for the base; ValuePattern.Decimal extracts the number from between
 * the padding.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
	public class DSSyntax : ValueSyntax
	{
		protected DSSyntax () : this(new ValueMultiplicity(1, 1))
		{
		}

		public DSSyntax (ValueMultiplicity vm) : base (0x1, 0x10, vm)
		{
		}

		public override bool IsDecimalString
		{
			get { return true; }
		}

		public override bool IsString
		{
			get { return true; }
		}

		public override bool HasLeadingSpaces
		{
			get { return true; }
		}

		public override bool HasTrailingSpaces
		{
			get { return true; }
		}

		public override Type ValueType
		{
			get { return _type; }
		}

		private static readonly Type _type = typeof (DecimalString);
	}	
}
