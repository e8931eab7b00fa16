/*
 * Describes dates as strings with trailing-space padding, mapped to Date; the base gets 8 for both
 * numeric arguments, the length of the form ValuePattern.IsDate accepts.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
	public class DASyntax : ValueSyntax
	{
		protected DASyntax () : this(new ValueMultiplicity(1, 1))
		{
		}

		public DASyntax (ValueMultiplicity vm) : base (0x8, 0x8, vm)
		{
		}

		public override bool IsDate
		{
			get { return true; }
		}

		public override bool HasTrailingSpaces
		{
			get { return true; }
		}

		public override bool IsString
		{
			get { return true; }
		}

		public override Type ValueType
		{
			get { return _type; }
		}

		private static readonly Type _type = typeof (Date);
	}	
}
