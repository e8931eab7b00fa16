/*
 * Describes person names held as string, with space padding allowed on both sides. Among the
 * string syntaxes here, only this one passes -1 as its second base argument; the multiplicity
 * comes from the caller.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
	public class PNSyntax : ValueSyntax
	{
		protected PNSyntax () : this(new ValueMultiplicity(1, 1))
		{
		}
		
		public PNSyntax (ValueMultiplicity vm) : base (0x1, -1, vm)
		{
		}

		public override bool IsPersonName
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

		public override Type ValueType
		{
			get { return _type; }
		}

		private static readonly Type _type = typeof (string);
	}	
}
