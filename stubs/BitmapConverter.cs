// Stand-in for the Mat-to-Bitmap conversion of the OpenCvSharp4.Extensions package, which is not
// served to this build. It holds only the one member the program calls, and converts the Mats
// that the program passes: CV_8UC3 (BGR) and CV_8UC4 (BGRA).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        /// <summary>
        /// Copies a CV_8UC3 Mat into a Format24bppRgb Bitmap, or a CV_8UC4 Mat into a
        /// Format32bppArgb Bitmap. Both Bitmap formats keep their bytes in B, G, R (, A) order,
        /// as OpenCV does, so each row is copied as it is. Rows are copied one by one, because a
        /// Bitmap's stride is padded to 4 bytes and a SubMat's rows are not contiguous.
        /// </summary>
        public static Bitmap ToBitmap(this Mat src)
        {
            PixelFormat format;
            if (src.Type() == MatType.CV_8UC3) format = PixelFormat.Format24bppRgb;
            else if (src.Type() == MatType.CV_8UC4) format = PixelFormat.Format32bppArgb;
            else throw new ArgumentException("Only CV_8UC3 and CV_8UC4 are supported: " + src.Type(), nameof(src));

            int rows = src.Rows;
            int cols = src.Cols;
            Bitmap bitmap = new Bitmap(cols, rows, format);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, cols, rows), ImageLockMode.WriteOnly, format);
            try
            {
                int rowBytes = cols * src.Channels();
                byte[] row = new byte[rowBytes];
                for (int y = 0; y < rows; y++)
                {
                    Marshal.Copy(src.Ptr(y), row, 0, rowBytes);
                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, rowBytes);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }
    }
}
