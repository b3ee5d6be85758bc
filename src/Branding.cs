using System;
using System.Drawing;

namespace DorreTro {
    /// <summary>
    /// The logo's art is missing, so the logo is a blank placeholder: a flat square in the
    /// wizard's accent colour, drawn in code.
    /// </summary>
    public static class Branding {
        private static readonly Color Square = Color.FromArgb(60, 50, 180);

        /// <summary>Draws the placeholder as the largest square centred in r.</summary>
        public static void Draw(Graphics g, Rectangle r) {
            int side = Math.Min(r.Width, r.Height);
            using (SolidBrush b = new SolidBrush(Square))
                g.FillRectangle(b, r.X + (r.Width - side) / 2, r.Y + (r.Height - side) / 2, side, side);
        }

        public static Icon MakeIcon(int size) {
            // The bitmap stays alive: under Mono the icon handle is the bitmap's own.
            Bitmap bmp = new Bitmap(size, size);
            using (Graphics g = Graphics.FromImage(bmp)) Draw(g, new Rectangle(0, 0, size, size));
            return Icon.FromHandle(bmp.GetHicon());
        }
    }
}
