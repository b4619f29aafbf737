using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LorviLix.Launcher
{
    // The small header buttons: "gear" for the options, "min" and "close" for the window.
    internal sealed class IconButton : ScaledControl
    {
        private readonly string _glyph;

        public IconButton(string glyph)
        {
            _glyph = glyph;
        }

        // Marks the gear while the options panel is open.
        public bool Active { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Palette.Quality(g);
            RectangleF box = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);

            if (Hover || Active)
            {
                Color back = Hover && _glyph == "close" ? Palette.Red : Palette.NightMid;
                using (GraphicsPath path = Palette.Rounded(box, S(6f)))
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(200, back)))
                {
                    g.FillPath(fill, path);
                }
            }

            float cx = Width / 2f, cy = Height / 2f;
            Color ink = Active ? Palette.Gold : Hover ? Palette.Text : Palette.Muted;
            using (Pen pen = new Pen(ink, Math.Max(1f, S(1.6f))) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                if (_glyph == "min")
                {
                    g.DrawLine(pen, cx - S(6), cy, cx + S(6), cy);
                }
                else if (_glyph == "close")
                {
                    g.DrawLine(pen, cx - S(5), cy - S(5), cx + S(5), cy + S(5));
                    g.DrawLine(pen, cx - S(5), cy + S(5), cx + S(5), cy - S(5));
                }
                else
                {
                    // Eight teeth around a ring.
                    for (int i = 0; i < 8; i++)
                    {
                        double a = i * Math.PI / 4;
                        g.DrawLine(pen, cx + S(5.5f) * (float)Math.Cos(a), cy + S(5.5f) * (float)Math.Sin(a),
                                        cx + S(8f) * (float)Math.Cos(a), cy + S(8f) * (float)Math.Sin(a));
                    }
                    g.DrawEllipse(pen, cx - S(5), cy - S(5), S(10), S(10));
                    g.DrawEllipse(pen, cx - S(2), cy - S(2), S(4), S(4));
                }
            }
        }
    }
}
