using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LorviLix.Launcher
{
    // Primary is the big gold JUGAR button; the others are outlined dark buttons.
    internal sealed class FlatButton : ScaledControl
    {
        private bool _pressed;

        public bool Primary { get; set; }

        protected override void OnEnabledChanged(EventArgs e)
        {
            Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void OnClick(EventArgs e)
        {
            // A disabled button raises no Click, whatever delivered the click.
            if (Enabled)
            {
                base.OnClick(e);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            _pressed = e.Button == MouseButtons.Left;
            Invalidate();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            _pressed = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Palette.Quality(g);
            RectangleF box = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            bool lit = Enabled && Hover;
            int dim = !Enabled ? 90 : _pressed ? 200 : 255;

            using (GraphicsPath path = Palette.Rounded(box, S(Primary ? 10f : 8f)))
            {
                if (Primary)
                {
                    Color top = Enabled ? (lit ? Color.FromArgb(248, 214, 130) : Color.FromArgb(236, 198, 110)) : Color.FromArgb(92, 88, 78);
                    Color bottom = Enabled ? (_pressed ? Color.FromArgb(150, 112, 44) : Color.FromArgb(176, 132, 56)) : Color.FromArgb(62, 60, 56);
                    using (LinearGradientBrush fill = new LinearGradientBrush(box, top, bottom, LinearGradientMode.Vertical))
                    {
                        g.FillPath(fill, path);
                    }
                }
                else
                {
                    using (SolidBrush fill = new SolidBrush(Color.FromArgb(lit ? 200 : 150, lit ? Palette.NightMid : Palette.Night)))
                    {
                        g.FillPath(fill, path);
                    }
                }

                using (Pen stroke = new Pen(Color.FromArgb(dim, lit || Primary ? Palette.Gold : Palette.Edge), Math.Max(1f, UiScale)))
                {
                    g.DrawPath(stroke, path);
                }
            }

            Color text = Primary ? (Enabled ? Color.FromArgb(36, 24, 8) : Color.FromArgb(140, 136, 128))
                                 : Color.FromArgb(dim, Palette.Text);
            using (SolidBrush brush = new SolidBrush(text))
            using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.DrawString(Text, Font, brush, ClientRectangle, center);
            }
        }
    }
}
