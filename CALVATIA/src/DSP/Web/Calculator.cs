/*
 * Computes how to fit an image inside an area: the uniform scale from the tighter axis, and the
 * top-left offset that centres the image.
 */
using System.Windows;

namespace CALVATIA.DSP.Web
{
    public static class Calculator
    {
        public static double ZoomMapping(Size area, Size image)
        {
            return System.Math.Min(area.Width / image.Width, area.Height / image.Height);
        }

        public static Point LocationCenterMapping(Size area, Size image)
        {
            var center = new Point(image.Width / 2, image.Height / 2);
            var pos = new Point(area.Width / 2, area.Height / 2);

            // Equals area/2 − image/2; for example, area 100×50 and image 50×50 give (25, 0).
            return new Point(-(center.X - pos.X), -(center.Y - pos.Y));
        }
    }
}
