using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LorviLix.Launcher
{
    // The selected item between two arrows that step to the previous or the next one and stop at
    // the ends.
    internal sealed class Stepper : ScaledControl
    {
        private int _selectedIndex = -1;

        public event EventHandler SelectedIndexChanged;

        public List<string> Items { get; } = new List<string>();

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                _selectedIndex = value;
                Invalidate();
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public string SelectedItem
        {
            get { return _selectedIndex >= 0 && _selectedIndex < Items.Count ? Items[_selectedIndex] : null; }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Each arrow takes a square as tall as the control at its end.
            int step = e.X < Height ? -1 : e.X >= Width - Height ? 1 : 0;
            int next = _selectedIndex + step;
            if (e.Button == MouseButtons.Left && step != 0 && next >= 0 && next < Items.Count)
            {
                SelectedIndex = next;
            }
            base.OnMouseDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Palette.Quality(g);
            RectangleF box = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (GraphicsPath path = Palette.Rounded(box, S(8f)))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(170, Palette.Night)))
            using (Pen edge = new Pen(Palette.Edge, Math.Max(1f, UiScale)))
            {
                g.FillPath(fill, path);
                g.DrawPath(edge, path);
            }

            float cy = Height / 2f, half = S(5f);
            DrawArrow(g, Height / 2f + half / 2f, cy, -half, _selectedIndex > 0);
            DrawArrow(g, Width - Height / 2f - half / 2f, cy, half, _selectedIndex < Items.Count - 1);

            using (SolidBrush text = new SolidBrush(Palette.Text))
            using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.DrawString(SelectedItem ?? string.Empty, Font, text, ClientRectangle, center);
            }
        }

        // A triangle whose tip points left when size is negative.
        private void DrawArrow(Graphics g, float x, float y, float size, bool enabled)
        {
            using (SolidBrush brush = new SolidBrush(enabled ? Palette.Gold : Color.FromArgb(90, Palette.Muted)))
            {
                g.FillPolygon(brush, new[]
                {
                    new PointF(x + size, y), new PointF(x, y - Math.Abs(size)), new PointF(x, y + Math.Abs(size)),
                });
            }
        }
    }
}
