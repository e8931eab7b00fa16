/*
 * HTTP actions that render, thumbnail and measure images for the signed-in account. Jpeg and Png
 * fill in defaults for the optional query values and call GetImage. GetImage validates the input,
 * loads the image through ApiHandler.GetImage scoped by SignedId, builds a ScaleFilter for the
 * interpolation mode and renders a frozen bitmap. That bitmap is encoded into a MemoryStream and
 * handed to WriteStreamToOwin. Thumbnail decodes a stored series image and letterboxes it to the
 * requested size using Calculator. Pixel, Rectangle, Circle and Polygon turn query values into
 * geometry for PixelReader, answering 404 for a missing image and 400 for a null measurement.
 */
using CALVATIA.DICOM3.Imaging;
using CALVATIA.DSP.Web;
using LightNode.Server;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace CALVATIA.DSP.Web
{
    public class Images : ApiContractBase
    {
        [Get]
        public Task<Image> Info(string id, string uid)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(uid))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // The lookup is scoped by SignedId as well as id and uid, so an image not found
                // for this account gives 404.
                var result = ApiHandler.GetImage(SignedId, id, uid);

                if (result == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                return result;
            });
        }

        private Task WriteJpegToOwin(BitmapSource source)
        {
            // The whole frame is encoded at quality level 70 into memory before WriteStreamToOwin
            // is called, so an encoding failure throws before that call.
            var strm = new System.IO.MemoryStream();
            var encoder = new JpegBitmapEncoder()
            {
                Frames = { BitmapFrame.Create(source) },
                QualityLevel = 70
            };
            encoder.Save(strm);
            // The stream is rewound after saving; otherwise reading would start at its end and
            // yield nothing.
            strm.Position = 0;
            return WriteStreamToOwin(strm, "image/jpeg");
        }

        /// <summary>
        /// PNG is lossless, so no quality level is set; otherwise this mirrors WriteJpegToOwin.
        /// </summary>
        private Task WritePngToOwin(BitmapSource source)
        {
            var strm = new System.IO.MemoryStream();
            var encoder = new PngBitmapEncoder()
            {
                Frames = { BitmapFrame.Create(source) }
            };
            encoder.Save(strm);
            strm.Position = 0;
            return WriteStreamToOwin(strm, "image/png");
        }

        [Get]
        public Task Jpeg(string id, string uid, int? pesudo, int? mode, int? index, int width, int height, int? angle, double? zoom
            , int? x, int? y, int ww, int wc, bool? ic, bool? fh, bool? fv, double? cx1, double? cx2, double? cy1, double? cy2)
        {
            return Run(() =>
            {
                // Defaults are pesudo 0, mode 1, index 0, angle 0, zoom 1, x and y 0 and the three
                // flags false. width, height, ww and wc are required. The casts accept any
                // integer, and a mode that matches no filter falls back to BilinearFilter.
                return WriteJpegToOwin(GetImage(id, uid, (PseudoColor)(pesudo ?? 0), (ImageInterpolation)(mode ?? 1), index ?? 0, width, height, angle ?? 0, zoom ?? 1
                    , x ?? 0, y ?? 0, ww, wc, ic ?? false, fh ?? false, fv ?? false, cx1, cx2, cy1, cy2));
            });
        }

        [Get]
        public Task Png(string id, string uid, int? pesudo, int? mode, int? index, int width, int height, int? angle, double? zoom
            , int? x, int? y, int ww, int wc, bool? ic, bool? fh, bool? fv, double? cx1, double? cx2, double? cy1, double? cy2)
        {
            return Run(() =>
            {
                // This uses the same defaults as Jpeg; only the encoder differs.
                return WritePngToOwin(GetImage(id, uid, (PseudoColor)(pesudo ?? 0), (ImageInterpolation)(mode ?? 1), index ?? 0, width, height, angle ?? 0, zoom ?? 1
                    , x ?? 0, y ?? 0, ww, wc, ic ?? false, fh ?? false, fv ?? false, cx1, cx2, cy1, cy2));
            });
        }

        /// <summary>
        /// freeze defaults to true, which makes the returned bitmap an unmodifiable Freezable that
        /// other threads can read.
        /// </summary>
        private BitmapSource GetImage(string id, string uid, PseudoColor pesudo, ImageInterpolation mode, int index, int width, int height, int angle, double zoom
            , int x, int y, int ww, int wc, bool ic, bool fh, bool fv, double? cx1, double? cx2, double? cy1, double? cy2, bool freeze = true)
        {
            if (string.IsNullOrEmpty(uid))
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            if (string.IsNullOrEmpty(id))
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            // Only negative frame indexes are rejected here; the upper bound is not checked in
            // this method.
            if (index < 0)
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            // zoom must be strictly positive, so 0 or a negative value gives 400.
            if (zoom <= 0)
                throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

            var img = ApiHandler.GetImage(SignedId, id, uid);

            if (img == null)
                throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

            // GetBitmap takes its arguments in a different order from this method's parameters:
            // pesudo, angle, index, zoom, x, y, width, height, ic, fh, fv, ww, wc. Keep that order
            // when editing.
            var bs = GetScaleFilter(img, mode, cx1, cx2, cy1, cy2)
                .GetBitmap(pesudo, angle, index, zoom, x, y, width, height, ic, fh, fv, ww, wc);

            // A null result from GetBitmap is returned unfrozen.
            if (bs != null && freeze)
                bs.Freeze();

            return bs;
        }

        private ScaleFilter GetScaleFilter(Image image, ImageInterpolation mode, double? cx1, double? cx2, double? cy1, double? cy2)
        {
            ScaleFilter filter = null;

            // Modes other than the three named ones, for example an integer cast from the query,
            // use BilinearFilter.
            switch (mode)
            {
                case ImageInterpolation.NearestNeighbor:
                    filter = new NearestNeighborFilter(image);
                    break;
                case ImageInterpolation.Bilinear:
                    filter = new BilinearFilter(image);
                    break;
                case ImageInterpolation.Bicubic:
                    filter = new BicubicFilter(image);
                    break;
                default:
                    filter = new BilinearFilter(image);
                    break;
            }

            // A NonlinearTable is attached only when all four values are given and none is
            // negative. For example, cx1 = -1 or a missing cy2 leaves the filter without one.
            if (cx1 != null && cx2 != null && cy1 != null && cy2 != null && cx1.Value >= 0 && cx2.Value >= 0 && cy1.Value >= 0 && cy2.Value >= 0)
                filter.NonlinearTable = new NonlinearTable(cx1.Value, cx2.Value, cy1.Value, cy2.Value);

            return filter;
        }

        [Get]
        public Task Thumbnail(string uid, int width, int height)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(uid))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // RenderTargetBitmap needs a positive pixel size, so width and height must each be
                // at least 1.
                if (width < 1 || height < 1)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                string path = ApiHandler.GetSeriesImage(SignedId, uid);

                // File.Exists also returns false for a null or empty path, so those cases give 404
                // too.
                if (!File.Exists(path))
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                // FileShare.Read lets other readers keep the file open at the same time.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var source = BitmapDecoder.Create(fs, BitmapCreateOptions.None, BitmapCacheOption.None).Frames[0];
                    // WriteableBitmap copies the decoded pixels while the stream is still open.
                    // Freezing the copy lets it be drawn below.
                    var bmSource = new WriteableBitmap(source);
                    bmSource.Freeze();
                    var sourceWidth = bmSource.PixelWidth;
                    var sourceHeight = bmSource.PixelHeight;
                    var targetSize = new Size(width, height);
                    // For example, a 100×100 target and a 400×200 source give ratio min(0.25, 0.5)
                    // = 0.25, imgSize 100×50 and loc (0, 25). The bands above and below the image
                    // are left undrawn.
                    var ratio = Calculator.ZoomMapping(targetSize, new Size(sourceWidth, sourceHeight));
                    var imgSize = new Size(ratio * sourceWidth, ratio * sourceHeight);
                    var loc = Calculator.LocationCenterMapping(targetSize, imgSize);

                    var visual = new System.Windows.Media.DrawingVisual();
                    // LowQuality scaling trades smoothness for speed when shrinking.
                    System.Windows.Media.RenderOptions.SetBitmapScalingMode(visual, System.Windows.Media.BitmapScalingMode.LowQuality);
                    using (var dc = visual.RenderOpen())
                    {
                        dc.DrawImage(bmSource, new Rect(loc, imgSize));
                        dc.Close();
                    }
                    // At 96 DPI one device-independent unit equals one pixel, so the Rect computed
                    // from width and height maps 1:1 onto the render target.
                    var rtBmp = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    rtBmp.Render(visual);
                    rtBmp.Freeze();
                    return WriteJpegToOwin(rtBmp);
                }
            });
        }

        [Get]
        public Task<double> Pixel(string id, string uid, int? index, int x, int y)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(uid))
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var image = ApiHandler.GetImage(SignedId, id, uid);

                if (image == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                var reader = new PixelReader(image);
                // x, y and the frame index (default 0) are passed as given, with no range check
                // here.
                return reader.GetPixelValue(index ?? 0, x, y);
            });
        }

        [Get]
        public Task<MeasureValue> Rectangle(string id, string uid, int? index, int[] points)
        {
            return Run(() =>
            {
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(uid) || points == null || points.Length != 4)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                // The corners are normalised so pt1 is top-left and pt2 bottom-right whatever the
                // drag direction; for example, [10, 40, 30, 5] gives (10, 5) and (30, 40).
                var pt1 = new Point(Math.Min(points[0], points[2]), Math.Min(points[1], points[3]));
                var pt2 = new Point(Math.Max(points[0], points[2]), Math.Max(points[1], points[3]));

                var image = ApiHandler.GetImage(SignedId, id, uid);

                if (image == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                var reader = new PixelReader(image);
                var measure = reader.GetRectangleMeasureValue(index ?? 0, pt1, pt2);

                // A null measurement from PixelReader is reported as 400, not 404.
                if (measure == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                return measure;
            });
        }

        [Get]
        public Task<MeasureValue> Circle(string id, string uid, int? index, double x, double y, double radiusX, double radiusY)
        {
            return Run(() =>
            {
                // Both radii must be positive; x and y give the centre.
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(uid) || radiusX <= 0 || radiusY <= 0)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var pt = new Point(x, y);

                var image = ApiHandler.GetImage(SignedId, id, uid);

                if (image == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                var reader = new PixelReader(image);
                var measure = reader.GetCircleMeasureValue(index ?? 0, pt, radiusX, radiusY);

                if (measure == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                return measure;
            });
        }

        [Get]
        public Task<MeasureValue> Polygon(string id, string uid, int? index, int[] points)
        {
            return Run(() =>
            {
                // Points come as flat pairs [x0, y0, x1, y1, ...], so at least two points are
                // needed and the length must be even.
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(uid) || points == null || points.Length < 4 || points.Length % 2 != 0)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                var pts = new System.Collections.Generic.List<Point>();

                // For example, [1, 2, 3, 4, 5, 6] becomes (1, 2), (3, 4), (5, 6).
                for (int i = 0; i < points.Length / 2; i++)
                {
                    pts.Add(new Point(points[i * 2], points[i * 2 + 1]));
                }

                var image = ApiHandler.GetImage(SignedId, id, uid);

                if (image == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

                var reader = new PixelReader(image);
                var measure = reader.GetPolygonMeasureValue(index ?? 0, pts.ToArray());

                // As with Rectangle and Circle, a null measurement gives 400.
                if (measure == null)
                    throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);

                return measure;
            });
        }
    }
}
