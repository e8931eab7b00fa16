/*
 * Describes age strings with trailing-space padding, mapped to AgeString; the base receives 4 for
 * both numeric arguments, which is the four characters ValuePattern.IsAge requires, as in 045Y.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
	public class ASSyntax : ValueSyntax
	{
		protected ASSyntax () : this(new ValueMultiplicity(1, 1))
		{
		}

		public ASSyntax (ValueMultiplicity vm) : base (0x4, 0x4, vm)
		{
		}

		public override bool IsAgeString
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

		private static readonly Type _type = typeof (AgeString);
	}	
}
