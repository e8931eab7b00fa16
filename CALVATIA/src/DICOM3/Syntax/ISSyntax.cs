/*
 * Describes integer strings that may be padded with spaces on either side, mapped to
 * IntegerString, with 1 and 12 (0xC) for the base; ValuePattern.Integer extracts the signed digits
 * between the padding.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
	public class ISSyntax : ValueSyntax
	{
		protected ISSyntax () : this(new ValueMultiplicity(1, 1))
		{
		}

		public ISSyntax (ValueMultiplicity vm) : base (0x1, 0xC, vm)
		{
		}

		public override bool IsIntegerString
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

		private static readonly Type _type = typeof (IntegerString);
	}	
}
