/*
 * Describes application-entity values as strings that may be padded with spaces on both sides,
 * with values mapped to ApplicationEntity; the base receives 16 for both numeric arguments.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
	public class AESyntax : ValueSyntax
	{
		/// <summary>
		/// Without an argument, the multiplicity is built from (1, 1).
		/// </summary>
		protected AESyntax () : this(new ValueMultiplicity(1, 1))
		{
		}

		public AESyntax (ValueMultiplicity vm) : base (0x10, 0x10, vm)
		{
		}

		public override bool IsApplicationEntity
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

		private static readonly Type _type = typeof (ApplicationEntity);
	}	
}
