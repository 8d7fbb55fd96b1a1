using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace VJC.Tests {
	/// <summary>
	/// Test pictures, drawn into a folder of their own.
	/// </summary>
	internal static class Images {
        public static readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vjc-tests")).FullName;

        /// <summary>
        /// Saves a PNG of that size: many coloured ellipses when busy, else one flat colour.
        /// </summary>
        public static string make(string name, int width, int height, bool busy = true) {
            string path = Path.Combine(folder, name);
            Random random = new Random(width);
            using(Bitmap picture = new Bitmap(width, height))
            using(Graphics g = Graphics.FromImage(picture)) {
                g.Clear(Color.SteelBlue);
                for(int f = 0; busy && f < width; f++) {
                    using(Brush brush = new SolidBrush(Color.FromArgb(random.Next(256), random.Next(256), random.Next(256))))
                        g.FillEllipse(brush, random.Next(width), random.Next(height), random.Next(60), random.Next(60));
                }
                picture.Save(path, ImageFormat.Png);
            }
            return path;
        }
    }
}
