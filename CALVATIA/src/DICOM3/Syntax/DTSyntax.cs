/*
 * Describes date-time strings with trailing-space padding, with 1 and 26 (0x1A) for the base;
 * ValueType returns the DateTime type visible in this namespace, and ValuePattern.DateTime splits
 * such values.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
	public class DTSyntax : ValueSyntax
	{
		protected DTSyntax () : this(new ValueMultiplicity(1, 1))
		{
		}

		public DTSyntax (ValueMultiplicity vm) : base (0x1, 0x1A, vm)
		{
		}

		public override bool IsDateTime
		{
			get { return true; }
		}

		public override bool IsString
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

		private static readonly Type _type = typeof (DateTime);
	}	
}
