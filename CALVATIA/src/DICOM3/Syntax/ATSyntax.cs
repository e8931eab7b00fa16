/*
 * Describes attribute-tag values as numeric rather than string data, mapped to TagNumber, with 4
 * for both numeric base arguments and a multiplicity chosen by the caller.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
	public class ATSyntax : ValueSyntax
	{
		protected ATSyntax () : this(new ValueMultiplicity(1, 1))
		{
		}

		public ATSyntax (ValueMultiplicity vm) : base (0x4, 0x4, vm)
		{
		}

		public override bool IsNumeric
		{
			get { return true; }
		}

		public override bool IsAttributeTag
		{
			get { return true; }
		}

		public override Type ValueType
		{
			get { return _type; }
		}

		private static readonly Type _type = typeof (TagNumber);
	}	
}
