using System;
using System.Runtime.Serialization;

namespace CALVATIA.DICOM3.Imaging
{
    /// <summary>
    /// Width and center of the display window. default(WindowLevel) has width 0 and so reports
    /// IsEmpty.
    /// </summary>
    public struct WindowLevel
    {
        private Int32 _width;
        private Int32 _center;

        public Int32 Width { get { return _width; } set { if (value < 1) throw new ArgumentOutOfRangeException("value"); _width = value; } }
        public Int32 Center { get { return _center; } set { _center = value; } }

        /// <summary>
        /// Unlike the Width setter, this does not reject widths below 1, so an empty value can be
        /// built here.
        /// </summary>
        public WindowLevel(Int32 width, Int32 center)
        {
            _width = width;
            _center = center;
        }

        [IgnoreDataMember]
        public bool IsEmpty { get { return (_width < 1); } }
    }
}
