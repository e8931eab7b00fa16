/*
 * Describes text that may contain line feeds and trailing spaces, held as string, with 1 and 1024
 * (0x400) for the base; the only constructor fixes the multiplicity at (1, 1).
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
	public class STSyntax : ValueSyntax
	{
		public STSyntax () : base (0x1, 0x400, new ValueMultiplicity(1, 1))
		{
		}

		public override bool IsString
		{
			get { return true; }
		}

		public override bool HasLineFeed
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
