using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LorviLix.Launcher
{
    // Its Text as the label on the left, the switch on the right; a click flips Checked.
    internal sealed class ToggleSwitch : ScaledControl
    {
        private bool _checked;

        public event EventHandler CheckedChanged;

        public bool Checked
        {
            get { return _checked; }
            set
            {
                if (_checked == value)
                {
                    return;
                }
                _checked = value;
                Invalidate();
                CheckedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        protected override void OnClick(EventArgs e)
        {
            Checked = !Checked;
            base.OnClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Palette.Quality(g);
            using (SolidBrush text = new SolidBrush(Palette.Text))
            using (StringFormat middle = new StringFormat { LineAlignment = StringAlignment.Center })
            {
                g.DrawString(Text, Font, text, new RectangleF(0, 0, Width - S(60), Height), middle);
            }

            RectangleF track = new RectangleF(Width - S(48) - 1, (Height - S(24)) / 2f, S(48), S(24));
            using (GraphicsPath path = Palette.Rounded(track, track.Height / 2f))
            using (SolidBrush fill = new SolidBrush(_checked ? Palette.Gold : Palette.NightMid))
            using (Pen edge = new Pen(_checked ? Palette.Gold : Palette.Edge, Math.Max(1f, UiScale)))
            {
                g.FillPath(fill, path);
                g.DrawPath(edge, path);
            }

            float knob = track.Height - S(6);
            float x = _checked ? track.Right - S(3) - knob : track.X + S(3);
            using (SolidBrush brush = new SolidBrush(_checked ? Palette.Night : Palette.Muted))
            {
                g.FillEllipse(brush, x, track.Y + S(3), knob, knob);
            }
        }
    }
}
