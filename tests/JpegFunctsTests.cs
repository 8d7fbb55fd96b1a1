/*
 * Checks the quality search of JpegFuncts on one busy 200 by 150 picture: the sizes at quality 40
 * and 1 set the limits, and the search must stay within them or throw.
 */
using System.Drawing;
using Xunit;

namespace VJC.Tests {
	/// <summary>
	/// The size search's rules.
	/// </summary>
	public class JpegFunctsTests {
        [Fact]
        public void sizeToQualityTakesTheHighestQualityAtMostTheSize() {
            JpegFuncts jpf = new JpegFuncts();
            Bitmap picture = (Bitmap)Image.FromFile(Images.make("rules.png", 200, 150));
            jpf.CompressionLevel = 40;
            long size40 = jpf.compressToMemory(picture).Length;
            jpf.CompressionLevel = 1;
            long size1 = jpf.compressToMemory(picture).Length;

            // Quality 40's own length fits, so the search should land on 40 or higher, and one
            // step higher must no longer fit.
            long quality = jpf.sizeToQuality(picture, size40);
            Assert.True(quality >= 40);
            jpf.CompressionLevel = quality + 1;
            Assert.True(jpf.compressToMemory(picture).Length > size40);
            Assert.Equal(100, jpf.sizeToQuality(picture, long.MaxValue));
            Assert.Equal(1, jpf.sizeToQuality(picture, size1));
            Assert.Throws<NoValidCompressionException>(() => jpf.sizeToQuality(picture, size1 - 1));
        }
    }
}
