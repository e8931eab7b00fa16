/*
 * Overrides only ValueType, returning object, and passes 0 for both numeric base arguments.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
	public class NASyntax : ValueSyntax
	{
		public NASyntax () : base (0x0, 0x0, new ValueMultiplicity(1, 1))
		{
		}

		public override Type ValueType
		{
			get { return _type; }
		}

		private static readonly Type _type = typeof (object);
	}	
}
