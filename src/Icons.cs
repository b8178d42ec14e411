using System.Drawing;
using System.Drawing.Drawing2D;

namespace DranoNia.CoreShield
{
    /// <summary>
    /// Vinduets ikoner. Tegningerne mangler; indtil de kommer, er hvert ikon en tom pladsholder i den
    /// ønskede størrelse: logoet og mærkerne en flade i deres farve, de navngivne ikoner gennemsigtige.
    /// </summary>
    static class Icons
    {
        /// <summary>Programmets logo, size × size pixels.</summary>
        public static Bitmap Logo(int size, Color back, Color fore) { return Shape(size, back); }

        /// <summary>Et statusmærke ("ok", "warn", "bad", "info") i farven color på baggrunden back.</summary>
        public static Bitmap Badge(string name, int size, Color color, Color back) { return Shape(size, color); }

        /// <summary>Et navngivet ikon (fx "scan", "shield", "mail") i farven color.</summary>
        public static Bitmap Get(string name, int size, Color color) { return new Bitmap(size, size); }

        static Bitmap Shape(int size, Color color)
        {
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            using (var b = new SolidBrush(color))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.FillEllipse(b, 0, 0, size - 1, size - 1);
            }
            return bmp;
        }
    }
}
