using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LorviLix.Launcher
{
    // The gold bar under the status line; while Working, a gleam runs along it.
    internal sealed class GoldProgress : ScaledControl
    {
        private readonly Timer _timer = new Timer { Interval = 30 };
        private double _value;
        private float _gleam;

        public GoldProgress()
        {
            _timer.Tick += (s, e) =>
            {
                _gleam = (_gleam + 0.012f) % 1.3f;
                Invalidate();
            };
        }

        public double Value
        {
            get { return _value; }
            set
            {
                _value = Math.Max(0, Math.Min(1, value));
                Invalidate();
            }
        }

        public bool Working
        {
            get { return _timer.Enabled; }
            set
            {
                _timer.Enabled = value;
                Invalidate();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Palette.Quality(g);
            RectangleF track = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (GraphicsPath path = Palette.Rounded(track, track.Height / 2f))
            using (SolidBrush back = new SolidBrush(Color.FromArgb(170, Palette.NightMid)))
            using (Pen edge = new Pen(Palette.Edge, Math.Max(1f, UiScale)))
            {
                g.FillPath(back, path);
                g.DrawPath(edge, path);
            }

            RectangleF filled = new RectangleF(track.X, track.Y, (float)(track.Width * _value), track.Height);
            if (filled.Width >= 1f)
            {
                using (GraphicsPath path = Palette.Rounded(filled, track.Height / 2f))
                using (LinearGradientBrush gold = new LinearGradientBrush(track,
                    Color.FromArgb(176, 132, 56), Palette.Gold, LinearGradientMode.Horizontal))
                {
                    g.FillPath(gold, path);
                }
            }

            if (Working)
            {
                // The gleam starts off the left edge and leaves past the right one.
                float width = track.Width * 0.2f;
                RectangleF band = new RectangleF(track.X - width + track.Width * _gleam, track.Y, width, track.Height);
                using (GraphicsPath clip = Palette.Rounded(track, track.Height / 2f))
                using (LinearGradientBrush shine = new LinearGradientBrush(band, Color.Transparent, Color.Transparent, LinearGradientMode.Horizontal)
                {
                    InterpolationColors = new ColorBlend
                    {
                        Colors = new[] { Color.FromArgb(0, 255, 240, 200), Color.FromArgb(150, 255, 240, 200), Color.FromArgb(0, 255, 240, 200) },
                        Positions = new[] { 0f, 0.5f, 1f },
                    },
                })
                {
                    g.SetClip(clip);
                    g.FillRectangle(shine, band);
                    g.ResetClip();
                }
            }
        }
    }
}
