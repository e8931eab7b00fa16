namespace CALVATIA.DICOM3.Imaging
{
    using System.Linq;

    /// <summary>
    /// MIP(Maximum Intensity Projection)를 생성합니다.</summary>
    public class MIPCreator
    {
        /// <summary>
        /// 기본 생성자. 외부에서 호출하지 못합니다.<para /></summary>
        protected MIPCreator()
        {

        }

        /// <summary>
        /// Image 집합을 입력받아 초기화하는 생성자.<para /></summary>
        /// <param name="images">MIP를 계산하기 위한 Image 집합.</param>
        public MIPCreator(Image[] images)
        {
            this.Images = images;
        }

        /// <summary>
        /// MIP를 계산하기 위한 Image.<para /></summary>
        public Image[] Images { get; set; }

        /// <summary>
        /// 연산 결과.<para /></summary>
        public Image Result { get; set; }

        /// <summary>
        /// MIP를 준비한다.<para /></summary>
        public bool ReadyMIP()
        {
            if (this.Images == null)
            {
                return false;
            }

            // A projection needs at least two images.
            if (this.Images.Length < 2)
            {
                return false;
            }

            // Width and height are compared against the first image, which sets the frame size.
            if (this.Images.Any(i => i.Width != this.Images[0].Width))
            {
                return false;
            }

            if (this.Images.Any(i => i.Height != this.Images[0].Height))
            {
                return false;
            }

            int bytePerPixel = 1;

            // Only the first image's interpretation is checked for color.
            if (PhotometricInterpretation.IsColor(this.Images[0].PhotometricInterpretation))
            {
                return false;
            }

            // A 32-bit depth returns false before any buffer size is worked out.
            if (this.Images[0].BitsAllocated == 32)
            {
                return false;
            }
            else if (this.Images[0].BitsAllocated > 8)
            {
                // Any depth above 8 bits, other than the rejected 32, is stored as two bytes per
                // pixel.
                bytePerPixel = 2;
            }

            int width = this.Images[0].Width;
            int height = this.Images[0].Height;

            // The buffer holds one frame at the first image's size, e.g. 512 x 512 at 16 bits
            // gives 512*512*2 = 524288 bytes.
            byte[] pixels = new byte[width * height * bytePerPixel];

            return true;
        }
    }
}
