/*
 * Describes string values with space padding allowed on both sides and 1 and 16 for the base; like
 * LOSyntax, it sets no category flag beyond IsString.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
	public class SHSyntax : ValueSyntax
	{
		protected SHSyntax () : this(new ValueMultiplicity(1, 1))
		{
		}
		
		public SHSyntax (ValueMultiplicity vm) : base (0x1, 0x10, vm)
		{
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

		private static readonly Type _type = typeof (string);
	}	
}
