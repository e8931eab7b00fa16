/*
 * Describes identifier strings held as string and padded with a trailing null instead of spaces,
 * with 1 and 64 for the base; ValuePattern.UID checks their dotted-digit form.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
	public class UISyntax : ValueSyntax
	{
		protected UISyntax () : this(new ValueMultiplicity(1, 1))
		{
		}

		public UISyntax (ValueMultiplicity vm) : base (0x1, 0x40, vm)
		{
		}

		public override bool IsString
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

		private static readonly Type _type = typeof (string);
	}	
}
