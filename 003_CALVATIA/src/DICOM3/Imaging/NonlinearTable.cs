using System.Windows;

namespace CALVATIA.DICOM3.Imaging
{
    public class NonlinearTable
    {
        #region Constructors

        protected NonlinearTable()
        {
        }

        public NonlinearTable(double cx1, double cx2, double cy1, double cy2)
        {
            FirstControlPoint = new Point(cx1, cy1);
            SecondControlPoint = new Point(cx2, cy2);

            FirstPoint = new Point(0, 255);
            SecondPoint = new Point(255, 0);
        }

        #endregion

        public Point FirstPoint { get; set; }
        public Point FirstControlPoint { get; set; }
        public Point SecondPoint { get; set; }
        public Point SecondControlPoint { get; set; }

        public byte[] GetLuminanceTable()
        {
            const int Depth = 1000;
            var beforeX = 0;

            var lut = new byte[256];
            lut[0] = 255;

            double t, s;
            int x_A;
            byte y_A;

            for (var i = 1; i < Depth; i++)
            {
                t = (i / (double)(Depth - 1));
                s = 1 - t;

                x_A = (int)(FirstPoint.X * s * s * s + FirstControlPoint.X * 3 * t * s * s + SecondControlPoint.X * 3 * t * t * s + SecondPoint.X * t * t * t + 0.5);
                y_A = (byte)(FirstPoint.Y * s * s * s + FirstControlPoint.Y * 3 * t * s * s + SecondControlPoint.Y * 3 * t * t * s + SecondPoint.Y * t * t * t + 0.5);

                lut[x_A] = y_A;

                if (beforeX + 1 != x_A)
                {
                    for (var j = beforeX; j < x_A; j++)
                        lut[j] = y_A;
                }
                beforeX = x_A;
            }

            return lut;
        }
    }
}
