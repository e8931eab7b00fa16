/*
 * Describes times as strings with trailing-space padding, mapped to Time, with 1 and 16 for the
 * base; ValuePattern.Time splits them into hour, minute, second and fraction groups.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
	public class TMSyntax : ValueSyntax
	{
		protected TMSyntax () : this(new ValueMultiplicity(1, 1))
		{
		}

		public TMSyntax (ValueMultiplicity vm) : base (0x1, 0x10, vm)
		{
		}

		public override bool IsTime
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

		private static readonly Type _type = typeof (Time);
	}	
}
