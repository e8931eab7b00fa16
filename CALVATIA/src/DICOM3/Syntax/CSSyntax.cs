/*
 * Describes code strings mapped to CodeString: space padding is allowed on both sides, a trailing
 * null is also flagged, and the base receives 1 and 16; ValuePattern.Code checks their characters.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
	public class CSSyntax : ValueSyntax
	{
		protected CSSyntax () : this(new ValueMultiplicity(1, 1))
		{
		}

		public CSSyntax (ValueMultiplicity vm) : base (0x1, 0x10, vm)
		{
		}

		public override bool IsCodeString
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

		public override bool HasTrailingNull
		{
			get { return true; }
		}

		public override Type ValueType
		{
			get { return _type; }
		}

		private static readonly Type _type = typeof (CodeString);
	}	
}
