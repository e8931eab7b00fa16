/*
 * Describes plain string values with space padding allowed on both sides and 1 and 64 (0x40) for
 * the base; no category flag beyond IsString is set.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
	public class LOSyntax : ValueSyntax
	{
		protected LOSyntax () : this(new ValueMultiplicity(1, 1))
		{
		}

		public LOSyntax (ValueMultiplicity vm) : base (0x1, 0x40, vm)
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
