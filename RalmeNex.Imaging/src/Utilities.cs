using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace RalmeNex.Imaging
{
    public static class Utilities
    {
        /// <summary>
        /// Encodes the bitmap as a TIFF with CCITT Group 4 (bitonal) compression; the encoder
        /// reduces the image to black and white.
        /// </summary>
        public static MemoryStream ConvertBitmapToCCITT4MemoryStream(Bitmap bitmap)
        {
            ImageCodecInfo tiffCodec = ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/tiff");
            using (EncoderParameters parameters = new EncoderParameters(1))
            {
                parameters.Param[0] = new EncoderParameter(Encoder.Compression, (long)EncoderValue.CompressionCCITT4);
                MemoryStream stream = new MemoryStream();
                bitmap.Save(stream, tiffCodec, parameters);
                stream.Position = 0;
                return stream;
            }
        }
    }
}
