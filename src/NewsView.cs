using System.Drawing;
using System.Windows.Forms;

namespace LorviLix.Launcher
{
    // The first line of News is the headline; the rest is the body, word-wrapped below it.
    internal sealed class NewsView : ScaledControl
    {
        private string _news = string.Empty;

        public string News
        {
            get { return _news; }
            set
            {
                _news = value ?? string.Empty;
                Invalidate();
            }
        }

        public Font HeadlineFont { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Palette.Quality(g);
            int split = _news.IndexOf('\n');
            string headline = (split < 0 ? _news : _news.Substring(0, split)).Trim();
            string body = split < 0 ? string.Empty : _news.Substring(split + 1).Trim();
            Font headlineFont = HeadlineFont ?? Font;

            using (SolidBrush strong = new SolidBrush(Palette.Text))
            using (SolidBrush muted = new SolidBrush(Palette.Muted))
            {
                SizeF size = g.MeasureString(headline, headlineFont, Width);
                g.DrawString(headline, headlineFont, strong, new RectangleF(0, 0, Width, size.Height));
                float top = size.Height + S(10);
                g.DrawString(body, Font, muted, new RectangleF(0, top, Width, Height - top));
            }
        }
    }
}
