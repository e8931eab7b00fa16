/*
 * Maps a value representation to a new ValueSyntax instance. Both overloads end in one switch on
 * VR, and the Element overload only forwards the element's tag number and VR. Most cases get their
 * multiplicity by casting the tag number to uint and calling GetVM on it, so the allowed count
 * depends on the tag. The remaining cases build syntaxes whose multiplicity is fixed. A fresh
 * object is built on every call.
 */
namespace CALVATIA.DICOM3.Util
{
	public static class ValueSyntaxCreator
	{
		/// <summary>
		/// Only TagNumber and VR are read from the element; nothing else about it affects the
		/// result.
		/// </summary>
		public static Syntax.ValueSyntax Create(Element element)
		{
			return Create (element.TagNumber, element.VR);
		}
		
		public static Syntax.ValueSyntax Create(TagNumber tagNumber, VR vr)
		{
			switch (vr)
			{
			case VR.AE :
				return new Syntax.AESyntax (((uint)tagNumber).GetVM ());
			case VR.AS :
				return new Syntax.ASSyntax (((uint)tagNumber).GetVM ());
			case VR.AT :
				return new Syntax.ATSyntax (((uint)tagNumber).GetVM ());
			case VR.CS :
				return new Syntax.CSSyntax (((uint)tagNumber).GetVM ());
			case VR.DA :
				return new Syntax.DASyntax (((uint)tagNumber).GetVM ());
			case VR.DS :
				return new Syntax.DSSyntax (((uint)tagNumber).GetVM ());
			case VR.DT :
				return new Syntax.DTSyntax (((uint)tagNumber).GetVM ());
			case VR.FD :
				return new Syntax.FDSyntax (((uint)tagNumber).GetVM ());
			case VR.FL :
				return new Syntax.FLSyntax (((uint)tagNumber).GetVM ());
			case VR.IS :
				return new Syntax.ISSyntax (((uint)tagNumber).GetVM ());
			case VR.LO :
				return new Syntax.LOSyntax (((uint)tagNumber).GetVM ());
			// LT, OB, OD, OF, OW, SQ, ST, UN, UT and NA ignore the tag: their constructors take no
			// multiplicity, so GetVM is never called for them.
			case VR.LT :
				return new Syntax.LTSyntax ();
			case VR.OB :
				return new Syntax.OBSyntax ();
			case VR.OD :
				return new Syntax.ODSyntax ();
			case VR.OF :
				return new Syntax.OFSyntax ();
			case VR.OW :
				return new Syntax.OWSyntax ();
			case VR.PN :
				return new Syntax.PNSyntax (((uint)tagNumber).GetVM ());
			case VR.SH :
				return new Syntax.SHSyntax (((uint)tagNumber).GetVM ());
			case VR.SL :
				return new Syntax.SLSyntax (((uint)tagNumber).GetVM ());
			case VR.SQ :
				return new Syntax.SQSyntax ();
			case VR.SS :
				return new Syntax.SSSyntax (((uint)tagNumber).GetVM ());
			case VR.ST :
				return new Syntax.STSyntax ();
			case VR.TM :
				return new Syntax.TMSyntax (((uint)tagNumber).GetVM ());
			case VR.UI :
				return new Syntax.UISyntax (((uint)tagNumber).GetVM ());
			case VR.UL :
				return new Syntax.ULSyntax (((uint)tagNumber).GetVM ());
			case VR.UN :
				return new Syntax.UNSyntax ();
			case VR.US :
				return new Syntax.USSyntax (((uint)tagNumber).GetVM ());
			case VR.UT :
				return new Syntax.UTSyntax ();
			case VR.NA :
				return new Syntax.NASyntax ();
			// Any VR not listed above yields null rather than an exception, so callers must check
			// the result.
			default :
				return null;
			}
		}
	}
}
