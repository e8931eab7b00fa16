/*
 * Describes text that may contain line feeds and trailing spaces, with 1 and 10240 (0x2800) for
 * the base; its only constructor fixes the multiplicity at (1, 1).
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
	public class LTSyntax : ValueSyntax
	{
		public LTSyntax () : base (0x1, 0x2800, new ValueMultiplicity(1, 1))
		{
		}

		public override bool IsString
		{
			get { return true; }
		}

		public override bool HasTrailingSpaces
		{
			get { return true; }
		}

		public override bool HasLineFeed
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
