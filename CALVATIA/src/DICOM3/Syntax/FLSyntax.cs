/*
 * Four-byte counterpart of FDSyntax: flagged numeric and floating point, with 4 for both base
 * arguments, and held as float.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
	public class FLSyntax : ValueSyntax
	{
		protected FLSyntax () : this(new ValueMultiplicity(1, 1))
		{
		}

		public FLSyntax (ValueMultiplicity vm) : base (0x4, 0x4, vm)
		{
		}

		public override bool IsFloatingPoint
		{
			get { return true; }
		}

		public override bool IsNumeric
		{
			get { return true; }
		}

		public override Type ValueType
		{
			get { return _type; }
		}

		private static readonly Type _type = typeof (float);
	}	
}
