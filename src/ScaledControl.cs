using System;
using System.Drawing;
using System.Windows.Forms;

namespace LorviLix.Launcher
{
    // Base of the hand-painted controls: transparent over the form's backdrop, and drawn in layout
    // units multiplied by UiScale.
    internal class ScaledControl : Control
    {
        private float _uiScale = 1f;

        public ScaledControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                   | ControlStyles.ResizeRedraw, true);
            BackColor = Color.Transparent;
            ForeColor = Palette.Text;
        }

        public float UiScale
        {
            get { return _uiScale; }
            set
            {
                _uiScale = value;
                Invalidate();
            }
        }

        protected bool Hover { get; private set; }

        protected float S(float units)
        {
            return units * _uiScale;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            Hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            Hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }
    }
}
