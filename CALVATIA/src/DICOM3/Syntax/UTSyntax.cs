/*
 * Declares a single-valued string syntax (length bounds 1 and -1) whose values may contain line
 * feeds and keep trailing spaces.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
	public class UTSyntax : ValueSyntax
	{
		public UTSyntax() : base(1, -1, new ValueMultiplicity(1, 1))
		{

		}

		public override bool IsString => true;

		public override bool HasLineFeed => true;

		public override bool HasTrailingSpaces => true;

		private static readonly Type _type = typeof(string);
		public override Type ValueType => _type;
	}
}
