using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace VJC {
	/// <summary>
	/// JPEG encoding with System.Drawing's encoder.
	/// </summary>
	public class JpegFuncts {
        /// <summary>
        /// The JPEG quality, 1 to 100, that compressToMemory uses.
        /// </summary>
        public long CompressionLevel = 90;

        private ImageCodecInfo jpegCodec = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);

        /// <summary>
        /// Encodes the image as JPEG at CompressionLevel. The stream is returned at its start.
        /// </summary>
        public MemoryStream compressToMemory(Image image) {
            return compress(image, CompressionLevel);
        }

        /// <summary>
        /// Finds the highest quality whose JPEG of the image is at most size bytes, by halving the
        /// range 1 to 100.
        /// </summary>
        /// <exception cref="NoValidCompressionException">Even quality 1 is larger than size.</exception>
        public long sizeToQuality(Bitmap image, long size) {
            if(compress(image, 1).Length > size) throw new NoValidCompressionException();
            // low always fits, and every quality above high is known not to.
            long low = 1, high = 100;
            while(low < high) {
                long middle = (low + high + 1) / 2;
                if(compress(image, middle).Length <= size) low = middle;
                else high = middle - 1;
            }
            return low;
        }

        private MemoryStream compress(Image image, long quality) {
            EncoderParameters parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
            MemoryStream stream = new MemoryStream();
            image.Save(stream, jpegCodec, parameters);
            stream.Position = 0;
            return stream;
        }
    }
}
