using System;

namespace CALVATIA.DICOM3.Syntax
{
	/// <summary>
	/// Describes values holding nested elements as Element[], flagged IsElement, with 1 and -1 for
	/// the base and a fixed (1, 1) multiplicity.
	/// </summary>
	public class SQSyntax : ValueSyntax
	{
		public SQSyntax () : base (0x1, -1, new ValueMultiplicity(1, 1))
		{
		}

		public override bool IsElement
		{
			get { return true; }
		}

		public override Type ValueType
		{
			get { return _type; }
		}

		private static readonly Type _type = typeof (Element[]);
	}	
}
