/*
 * A borderless launcher window that, once shown, loads news text and probes the game server with a
 * TCP connect while it runs the updater, reporting progress in a custom-painted bottom bar. All
 * geometry is written in base units and multiplied by the scale factor _s, which ApplyScale sets
 * from the DPI and which every layout and paint helper reads, so ApplyScale runs in the
 * constructor before any painting. Updates are serialized by the _busy flag, and the Play button
 * is enabled only when an update attempt ends with the game closed and the client executable
 * present. Game options live in an INI file beside the client, read and written through Win32
 * profile calls, with _loadingOptions suppressing writes while controls are filled from the file.
 * A new launcher delivered by the updater replaces the running executable by renaming, then starts
 * and the window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LorviLix.Launcher
{
    // The whole window is custom-drawn against a fixed 1100x640 layout,
    // scaled by the screen DPI, so it looks the same at any OS scaling.
    internal sealed class LauncherForm : Form
    {
        private const int BaseWidth = 1100;
        private const int BaseHeight = 640;
        /// <summary>
        /// Top edge of the bottom status bar in base units; SetStatus repaints from here down to
        /// BaseHeight, so text drawn in the bar must stay below it.
        /// </summary>
        private const int BarTop = 516;

        private readonly LauncherConfig _config;
        private readonly Updater _updater;
        /// <summary>
        /// Canceled in OnFormClosing; its token goes to the news download and the updater so
        /// pending work stops when the window closes.
        /// </summary>
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();

        private readonly NewsView _news = new NewsView();
        private readonly GoldProgress _progress = new GoldProgress();
        private readonly FlatButton _play = new FlatButton { Primary = true, Text = "JUGAR" };
        private readonly FlatButton _discord = new FlatButton { Text = "Unirse al Discord" };
        private readonly FlatButton _web = new FlatButton { Text = "Sitio web" };
        private readonly FlatButton _openOptions = new FlatButton { Text = "Opciones del juego" };
        private readonly IconButton _gear = new IconButton("gear");
        private readonly IconButton _minimize = new IconButton("min");
        private readonly IconButton _close = new IconButton("close");
        private readonly OptionsPanel _options = new OptionsPanel();

        private readonly Image _background;
        private readonly Image _emblem;
        private readonly Image _title;

        /// <summary>
        /// Offered by the options stepper in this order; the constructor adds items in the same
        /// order, so an index here equals a stepper item index, which LoadGameOptions relies on.
        /// </summary>
        private static readonly Size[] Resolutions =
        {
            new Size(1024, 768), new Size(1280, 720), new Size(1366, 768),
            new Size(1600, 900), new Size(1920, 1080), new Size(2560, 1440),
        };

        /// <summary>
        /// Current scale factor: 1 at 96 DPI, 1.5 at 144 DPI.
        /// </summary>
        private float _s = 1f;
        /// <summary>
        /// Recreated by ApplyScale at each scale change, which disposes the previous set first.
        /// </summary>
        private Font _tagFont, _capsFont, _statusFont, _detailFont, _smallFont, _serverFont;

        private int _serverState; // 0 checking, 1 online, 2 offline
        /// <summary>
        /// Set for the whole of RunUpdateAsync so a Repair click during an update returns at once
        /// instead of starting a second one.
        /// </summary>
        private bool _busy;
        private string _status = "Preparando...";
        private string _detail = string.Empty;
        private string _version = string.Empty;
        /// <summary>
        /// -1 means no measurement; DrawServerState shows the value only while the server state is
        /// online.
        /// </summary>
        private long _pingMs = -1;
        /// <summary>
        /// Client point where the left button went down; OnMouseMove moves the window by the
        /// cursor's offset from it.
        /// </summary>
        private Point _dragFrom;
        /// <summary>
        /// True while LoadGameOptions fills the controls, so the change handlers do not write the
        /// values back to the file.
        /// </summary>
        private bool _loadingOptions;

        /// <summary>
        /// Win32 INI read: copies the value of key in section, or def when it is missing, into the
        /// buffer, cut to size characters.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(
            string section, string key, string def,
            StringBuilder value, int size, string file);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern bool WritePrivateProfileString(
            string section, string key, string value, string file);

        /// <summary>
        /// Builds the controls and wires their events, applies the DPI scale, then loads the saved
        /// options before attaching the save handlers, so the initial fill does not trigger writes.
        /// </summary>
        public LauncherForm(LauncherConfig config)
        {
            _config = config;
            _updater = new Updater(config);

            // The background comes from the client directory and the emblem and title from
            // embedded resources; each can be null, and the paint code checks for that.
            _background = LoadImage(Path.Combine(config.ClientDirectory, "launcher-fondo.jpg"));
            _emblem = LoadResource("emblema.png");
            _title = LoadResource("titulo.png");

            Text = "LorviLix";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Palette.Night;
            DoubleBuffered = true;

            // ExtractAssociatedIcon throws ArgumentException for a path it cannot use; the window
            // then keeps its default icon.
            try
            {
                Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            }
            catch (ArgumentException)
            {
            }

            _minimize.Click += (s, e) => WindowState = FormWindowState.Minimized;
            _close.Click += (s, e) => Close();
            _gear.Click += (s, e) => ShowOptions(!_options.Visible);
            _openOptions.Click += (s, e) => ShowOptions(true);
            _options.Done.Click += (s, e) => ShowOptions(false);
            // Hides the panel and forces a full check; if an update is already running,
            // RunUpdateAsync returns without doing anything.
            _options.Repair.Click += async (s, e) =>
            {
                ShowOptions(false);
                await RunUpdateAsync(fullCheck: true);
            };

            _discord.Click += (s, e) => OpenUrl(_config.DiscordUrl);
            _web.Click += (s, e) => OpenUrl(_config.WebUrl);

            // Stays disabled until RunUpdateAsync confirms the client executable exists.
            _play.Enabled = false;
            _play.Click += (s, e) => Play();

            _news.News = "Cargando noticias...";
            // Buttons with an empty URL are hidden; ApplyScale also leaves them out of the
            // vertical stacking.
            _discord.Visible = _config.DiscordUrl.Length > 0;
            _web.Visible = _config.WebUrl.Length > 0;
            _options.Visible = false;
            foreach (Size resolution in Resolutions)
            {
                _options.Resolution.Items.Add(resolution.Width + " x " + resolution.Height);
            }

            // The options panel comes first in the collection, which puts it at the top of the
            // z-order, above the buttons it overlaps.
            Controls.AddRange(new Control[]
            {
                _options, _gear, _minimize, _close,
                _news, _discord, _web, _openOptions, _progress, _play,
            });

            // Scale is the DPI relative to the 96 DPI baseline.
            ApplyScale(DeviceDpi / 96f);
            LoadGameOptions();
            _options.Windowed.CheckedChanged += (s, e) => SaveGameOptions();
            _options.Resolution.SelectedIndexChanged += (s, e) => SaveGameOptions();
        }

        /// <summary>
        /// Returns null when the file is missing or GDI+ cannot decode it, so the window falls back
        /// to the plain backdrop.
        /// </summary>
        private static Image LoadImage(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                // FromFile keeps the file locked; copy into memory instead. GDI+ reads the image
                // from its stream for as long as the image lives, so the stream is left open.
                return Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Manifest names carry a namespace prefix, so a resource is matched by its ending "." +
        /// name, ignoring case; the first match wins and null means none was found.
        /// </summary>
        private static Image LoadResource(string name)
        {
            Assembly assembly = typeof(LauncherForm).Assembly;
            string resource = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("." + name, StringComparison.OrdinalIgnoreCase));
            if (resource == null)
            {
                return null;
            }

            // Left open: GDI+ reads the image from its stream for as long as the image lives
            Stream stream = assembly.GetManifestResourceStream(resource);
            return stream == null ? null : Image.FromStream(stream);
        }

        // Layout is authored in 1100x640 "units" and scaled by S()
        private float S(float units)
        {
            return units * _s;
        }

        /// <summary>
        /// Scales a base-unit rectangle and rounds it to pixels; at _s 1.5, R(964, 18, 36, 32)
        /// gives (1446, 27, 54, 48).
        /// </summary>
        private Rectangle R(float x, float y, float w, float h)
        {
            return Rectangle.Round(new RectangleF(S(x), S(y), S(w), S(h)));
        }

        /// <summary>
        /// Sizes are in pixels, so text follows _s rather than the system font scale; callers own
        /// the returned font.
        /// </summary>
        private Font Px(float size, FontStyle style = FontStyle.Regular, string family = "Segoe UI")
        {
            return new Font(family, S(size), style, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Resizes the client area and relays out every control for the given scale; at 144 DPI the
        /// window becomes 1650 x 960.
        /// </summary>
        private void ApplyScale(float scale)
        {
            _s = scale;
            ClientSize = new Size((int)Math.Round(S(BaseWidth)), (int)Math.Round(S(BaseHeight)));

            foreach (Font font in new[] { _tagFont, _capsFont, _statusFont, _detailFont, _smallFont, _serverFont })
            {
                if (font != null)
                {
                    font.Dispose();
                }
            }

            _tagFont = Px(14f, FontStyle.Regular, "Segoe UI Semibold");
            _capsFont = Px(12f, FontStyle.Bold);
            _statusFont = Px(17f, FontStyle.Regular, "Segoe UI Semibold");
            _detailFont = Px(13f);
            _smallFont = Px(12f);
            _serverFont = Px(15f, FontStyle.Regular, "Segoe UI Semibold");

            // Children that draw themselves receive the scale so their inner geometry matches.
            foreach (ScaledControl control in Controls.OfType<ScaledControl>())
            {
                control.UiScale = scale;
            }

            _gear.Bounds = R(964, 18, 36, 32);
            _minimize.Bounds = R(1004, 18, 36, 32);
            _close.Bounds = R(1044, 18, 36, 32);

            _news.Bounds = R(56, 162, 590, 316);
            _news.Font = Px(14f);
            _news.HeadlineFont = Px(20f, FontStyle.Regular, "Segoe UI Semibold");

            // Visible buttons are stacked from y 340 in steps of 48 units, so a hidden one leaves
            // no gap; with no web URL the options button lands at 388.
            float y = 340;
            var visible = new[] { (_discord, _config.DiscordUrl.Length > 0),
                                  (_web, _config.WebUrl.Length > 0),
                                  (_openOptions, true) };
            foreach (FlatButton button in visible.Where(b => b.Item2).Select(b => b.Item1))
            {
                button.Bounds = R(722, y, 322, 40);
                button.Font = Px(14f, FontStyle.Regular, "Segoe UI Semibold");
                y += 48;
            }

            _options.Bounds = R(696, 112, 372, 380);
            // Passes Px as the font factory so the panel's fonts use the same pixel scaling.
            _options.ApplyScale(scale, Px);

            _progress.Bounds = R(32, 572, 760, 12);
            _play.Bounds = R(830, 528, 244, 92);
            _play.Font = Px(30f, FontStyle.Regular, "Segoe UI Black");

            // The true argument repaints the children as well as the form.
            Invalidate(true);
        }

        /// <summary>
        /// Raised when the window moves to a monitor with a different DPI; the layout is rebuilt
        /// for the new DPI.
        /// </summary>
        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            base.OnDpiChanged(e);
            ApplyScale(e.DeviceDpiNew / 96f);
        }

        /// <summary>
        /// The panel overlaps the server card and the community buttons, so showing it also raises
        /// it above them; the gear is drawn active while it is open.
        /// </summary>
        private void ShowOptions(bool show)
        {
            _options.Visible = show;
            _gear.Active = show;
            _gear.Invalidate();
            if (show)
            {
                _options.BringToFront();
            }
        }

        /// <summary>
        /// Shell execution hands the URL to the default handler; a failure is only logged.
        /// </summary>
        private void OpenUrl(string url)
        {
            if (url.Length == 0)
            {
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
            }
        }

        /// <summary>
        /// Repaints only the bar strip from BarTop down, 820 units wide, which leaves the Play
        /// button untouched.
        /// </summary>
        private void SetStatus(string status, string detail)
        {
            _status = status;
            _detail = detail;
            Invalidate(R(0, BarTop, 820, BaseHeight - BarTop));
        }

        /// <summary>
        /// News and the server probe start without waiting, the update is awaited, and then both
        /// earlier tasks are awaited too.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Task news = LoadNewsAsync();
            Task server = CheckServerAsync();
            await RunUpdateAsync(fullCheck: false);
            await Task.WhenAll(news, server);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Stops downloads that are still running so they do not keep going after the window is
            // gone.
            _cancel.Cancel();
            base.OnFormClosing(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                _dragFrom = e.Location;
            }
            base.OnMouseDown(e);
        }

        /// <summary>
        /// The window moves with the cursor, so after each move the cursor is back at _dragFrom in
        /// client coordinates and e.X - _dragFrom.X is just the latest movement.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                Location = new Point(Location.X + e.X - _dragFrom.X,
                                     Location.Y + e.Y - _dragFrom.Y);
            }
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Paints back to front: backdrop, header, the three cards with their headings, server
        /// state, bottom bar, and last the border so nothing covers it.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Palette.Quality(g);
            RectangleF all = new RectangleF(0, 0, ClientSize.Width, ClientSize.Height);

            DrawBackdrop(g, all);
            DrawHeader(g);

            Palette.DrawCard(g, R(32, 112, 640, 380), _s, true);
            Palette.DrawCaps(g, "NOVEDADES", _capsFont, Palette.Gold, S(56), S(132), S(2.5f));

            Palette.DrawCard(g, R(696, 112, 372, 168), _s, true);
            Palette.DrawCaps(g, "SERVIDOR", _capsFont, Palette.Gold, S(722), S(132), S(2.5f));
            DrawServerState(g);

            Palette.DrawCard(g, R(696, 296, 372, 196), _s, true);
            Palette.DrawCaps(g, "COMUNIDAD", _capsFont, Palette.Gold, S(722), S(316), S(2.5f));

            DrawBottomBar(g, all);

            using (Pen border = new Pen(Palette.Edge, Math.Max(1f, _s)))
            {
                g.DrawRectangle(border, 0, 0, all.Width - 1, all.Height - 1);
            }
        }

        private void DrawBackdrop(Graphics g, RectangleF all)
        {
            if (_background != null)
            {
                // Cover-style fit: the larger ratio makes the image fill both sides, centered,
                // with the overflow cropped; a 1920x1080 image in 1100x640 scales by 0.593 to
                // about 1138x640, offset -19 horizontally.
                float scale = Math.Max(all.Width / _background.Width, all.Height / _background.Height);
                float w = _background.Width * scale, h = _background.Height * scale;
                g.DrawImage(_background, (all.Width - w) / 2, (all.Height - h) / 2, w, h);
            }

            // The interpolation colors replace the two end colors: alpha 215 at the left, 105 at
            // 60% and 55 at the right, darkening the side that holds the news card.
            using (LinearGradientBrush shade = new LinearGradientBrush(
                all, Color.FromArgb(235, Palette.Night), Color.FromArgb(70, Palette.Night),
                LinearGradientMode.Horizontal) { InterpolationColors = new ColorBlend
                {
                    Colors = new[]
                    {
                        Color.FromArgb(215, Palette.Night), Color.FromArgb(105, Palette.Night),
                        Color.FromArgb(55, Palette.Night),
                    },
                    Positions = new[] { 0f, 0.6f, 1f },
                } })
            {
                g.FillRectangle(shade, all);
            }

            // A dark band fades out over the top 130 units behind the header.
            RectangleF top = new RectangleF(0, 0, all.Width, S(130));
            using (LinearGradientBrush fade = new LinearGradientBrush(
                top, Color.FromArgb(200, 4, 7, 15), Color.FromArgb(0, 4, 7, 15),
                LinearGradientMode.Vertical))
            {
                g.FillRectangle(fade, top);
            }

            using (GraphicsPath jewel = new GraphicsPath())
            {
                // The ellipse extends past the top-left corner, so only part of the glow is
                // visible there.
                jewel.AddEllipse(S(-60), S(-80), S(260), S(220));
                using (PathGradientBrush glow = new PathGradientBrush(jewel))
                {
                    glow.CenterColor = Color.FromArgb(70, Palette.Jewel);
                    glow.SurroundColors = new[] { Color.FromArgb(0, Palette.Jewel) };
                    g.FillPath(glow, jewel);
                }
            }
        }

        private void DrawHeader(Graphics g)
        {
            if (_emblem != null)
            {
                g.DrawImage(_emblem, R(24, 14, 64, 64));
            }

            if (_title != null)
            {
                // The title is drawn 52 units tall, with its width taken from the image's aspect
                // ratio; without the image a text title is drawn instead.
                float height = S(52);
                float width = height * _title.Width / _title.Height;
                g.DrawImage(_title, S(92), S(16), width, height);
            }
            else
            {
                using (Font font = Px(40f, FontStyle.Bold, "Palatino Linotype"))
                using (SolidBrush gold = new SolidBrush(Palette.Gold))
                {
                    g.DrawString("LORVILIX", font, gold, S(96), S(18));
                }
            }

            Palette.DrawCaps(g, _config.Tagline.ToUpperInvariant(), _tagFont,
                Color.FromArgb(200, 207, 216, 236), S(100), S(70), S(3));
        }

        private void DrawServerState(Graphics g)
        {
            // _serverState 1 is online, 2 is offline and any other value is treated as checking.
            Color dot = _serverState == 1 ? Palette.Green
                      : _serverState == 2 ? Palette.Red : Palette.Muted;
            string label = _serverState == 1 ? "En linea"
                           : _serverState == 2 ? "Fuera de linea" : "Comprobando...";

            SizeF size = g.MeasureString(label, _serverFont);
            // The pill is as wide as the measured label plus 40 units, so longer labels grow it to
            // the right.
            RectangleF pill = new RectangleF(S(722), S(162), size.Width + S(40), S(34));
            using (GraphicsPath path = Palette.Rounded(pill, pill.Height / 2f))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(40, dot)))
            using (Pen line = new Pen(Color.FromArgb(150, dot), Math.Max(1f, _s)))
            {
                g.FillPath(fill, path);
                g.DrawPath(line, path);
            }

            using (SolidBrush core = new SolidBrush(dot))
            using (SolidBrush halo = new SolidBrush(Color.FromArgb(70, dot)))
            {
                // The 16-unit halo at (732, 171) and the 8-unit core at (736, 175) share the
                // center (740, 179), the vertical middle of the 34-unit pill.
                g.FillEllipse(halo, S(722 + 10), S(162 + 9), S(16), S(16));
                g.FillEllipse(core, S(722 + 14), S(162 + 13), S(8), S(8));
            }
            using (SolidBrush text = new SolidBrush(Palette.Text))
            {
                // 162 + 17 is the pill's vertical center; subtracting half the text height centers
                // the label on it.
                g.DrawString(label, _serverFont, text, S(754), S(162 + 17) - size.Height / 2 + S(0.5f));
            }

            using (SolidBrush muted = new SolidBrush(Palette.Muted))
            using (SolidBrush strong = new SolidBrush(Palette.Text))
            {
                if (_serverState == 1 && _pingMs >= 0)
                {
                    string ping = _pingMs + " ms";
                    // Under 90 ms shows green, under 180 ms gold and anything slower red; 120 ms
                    // is gold.
                    Color pingColor = _pingMs < 90 ? Palette.Green
                                    : _pingMs < 180 ? Palette.Gold : Palette.Red;
                    using (SolidBrush pingBrush = new SolidBrush(pingColor))
                    {
                        // Right-aligned so the text ends at x 1044 whatever its width.
                        float width = g.MeasureString(ping, _serverFont).Width;
                        g.DrawString(ping, _serverFont, pingBrush, S(1044) - width, S(168));
                    }
                }

                g.DrawString("Version del cliente", _detailFont, muted, S(722), S(212));
                g.DrawString(_version.Length > 0 ? _version : "-", _detailFont, strong, S(722), S(232));
            }
        }

        private void DrawBottomBar(Graphics g, RectangleF all)
        {
            // The fade starts 40 units above the bar so the backdrop blends into it.
            RectangleF bar = new RectangleF(0, S(BarTop), all.Width, all.Height - S(BarTop));
            using (LinearGradientBrush fade = new LinearGradientBrush(
                new RectangleF(0, bar.Y - S(40), all.Width, bar.Height + S(40)),
                Color.FromArgb(0, 4, 7, 15), Color.FromArgb(250, 4, 7, 15),
                LinearGradientMode.Vertical))
            {
                g.FillRectangle(fade, new RectangleF(0, bar.Y - S(40), all.Width, bar.Height + S(40)));
            }

            // At least one pixel tall; the blend goes from transparent at both ends to alpha 160
            // in the middle.
            RectangleF rule = new RectangleF(0, bar.Y, all.Width, Math.Max(1f, _s));
            using (LinearGradientBrush line = new LinearGradientBrush(
                rule, Color.Transparent, Palette.Gold, LinearGradientMode.Horizontal)
            { InterpolationColors = new ColorBlend
              {
                  Colors = new[] { Color.FromArgb(0, Palette.Gold), Color.FromArgb(160, Palette.Gold),
                                   Color.FromArgb(0, Palette.Gold) },
                  Positions = new[] { 0f, 0.5f, 1f },
              } })
            {
                g.FillRectangle(line, rule);
            }

            using (SolidBrush strong = new SolidBrush(Palette.Text))
            using (SolidBrush muted = new SolidBrush(Palette.Muted))
            using (SolidBrush gold = new SolidBrush(Palette.Gold))
            {
                g.DrawString(_status, _statusFont, strong, S(30), S(536));

                // The progress value is a fraction; 0.347 shows as "35 %", right-aligned to end at
                // x 794.
                string percent = ((int)Math.Round(_progress.Value * 100)).ToString(CultureInfo.InvariantCulture) + " %";
                float percentWidth = g.MeasureString(percent, _statusFont).Width;
                g.DrawString(percent, _statusFont, gold, S(794) - percentWidth, S(536));

                g.DrawString(_detail, _detailFont, muted, S(30), S(590));

                Version v = typeof(LauncherForm).Assembly.GetName().Version;
                // Three version components, for example 1.4.2.
                g.DrawString("Launcher " + v.ToString(3), _smallFont, muted, S(30), S(614));
            }
        }

        /// <summary>
        /// Text that is empty or only whitespace gets a placeholder; any failure, cancellation
        /// included, replaces the text with an error notice.
        /// </summary>
        private async Task LoadNewsAsync()
        {
            try
            {
                string news = await _updater.DownloadTextAsync("noticias.txt", _cancel.Token);
                _news.News = news.Trim().Length > 0 ? news.Trim() : "Sin noticias por ahora.";
            }
            catch (Exception)
            {
                _news.News = "No se pudieron cargar las noticias.";
            }
        }

        private async Task CheckServerAsync()
        {
            bool online = false;
            // Started before the connect, so the shown ping is the connect time.
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    // A login server answers even when nobody is logged in,
                    // so a successful connect means the server is up
                    Task connect = client.ConnectAsync(_config.ServerHost, _config.ServerPort);
                    // The connect races a 2000 ms delay; a timeout counts as offline, and a
                    // connect that fails first still wins the race but leaves Connected false, so
                    // it is offline too.
                    online = await Task.WhenAny(connect, Task.Delay(2000)) == connect
                             && client.Connected;
                }
            }
            catch (SocketException)
            {
                online = false;
            }

            // Runs on the UI thread after the await, so the field updates and the repaint of the
            // server card happen there.
            _pingMs = online ? watch.ElapsedMilliseconds : -1;
            _serverState = online ? 1 : 2;
            Invalidate(R(696, 112, 372, 168));
        }

        /// <summary>
        /// Finds processes by the executable's base name, then requires the full module path to
        /// equal the configured path, ignoring case; processes whose module cannot be read are
        /// skipped.
        /// </summary>
        private bool GameIsRunning()
        {
            string expected = Path.Combine(_config.ClientDirectory, _config.ClientExe);
            foreach (Process process in Process.GetProcessesByName(
                Path.GetFileNameWithoutExtension(_config.ClientExe)))
            {
                try
                {
                    if (string.Equals(process.MainModule?.FileName, expected,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// One update attempt: it locks the UI, runs the updater off the UI thread, then either
        /// restarts into a new launcher or reports the result, refreshes the config and re-enables
        /// Play.
        /// </summary>
        private async Task RunUpdateAsync(bool fullCheck)
        {
            if (_busy)
            {
                return;
            }
            _busy = true;
            _play.Enabled = false;
            _options.Repair.Enabled = false;
            _progress.Working = true;
            // Taken before updating; the failure path uses it to decide whether Play can still be
            // offered.
            bool clientExists = File.Exists(Path.Combine(_config.ClientDirectory, _config.ClientExe));

            try
            {
                // The return still passes through finally, so the flags reset while Play stays
                // disabled.
                if (GameIsRunning())
                {
                    SetStatus("El juego esta abierto: cierralo para buscar actualizaciones.", string.Empty);
                    _play.Enabled = false;
                    return;
                }

                // Created on the UI thread, so callbacks come back on it even though the updater
                // runs inside Task.Run.
                Progress<UpdateProgress> progress = new Progress<UpdateProgress>(p =>
                {
                    // Fraction of bytes done; 30 MB of 120 MB gives 0.25, and an unknown total
                    // gives 0.
                    _progress.Value = p.TotalBytes > 0 ? (double)p.DoneBytes / p.TotalBytes : 0;
                    // Statuses starting with "Descargando" show file counts and sizes; any other
                    // status shows the file count only when one is known.
                    SetStatus(p.Status,
                        p.Status.StartsWith("Descargando", StringComparison.Ordinal)
                            ? string.Format(CultureInfo.InvariantCulture, "{0} de {1} archivos  ·  {2} / {3}", p.DoneFiles, p.TotalFiles, FormatSize(p.DoneBytes), FormatSize(p.TotalBytes))
                            : p.TotalFiles > 0 ? string.Format(CultureInfo.InvariantCulture, "{0} de {1} archivos", p.DoneFiles, p.TotalFiles) : string.Empty);
                });

                // The await resumes on the UI thread, so everything after it can touch controls
                // directly.
                int changed = await Task.Run(() => _updater.UpdateAsync(fullCheck, progress, _cancel.Token));

                // A downloaded launcher takes priority: the window restarts into it and skips the
                // rest.
                if (_updater.PendingLauncherPath != null)
                {
                    RestartWithNewLauncher();
                    return;
                }

                _progress.Value = 1;
                SetStatus(changed > 0 ? "Actualizacion completa. Listo para jugar."
                                      : "El cliente esta al dia. Listo para jugar.",
                          changed > 0 ? changed + " archivos actualizados." : string.Empty);
                _version = _updater.RemoteVersion;
                Invalidate(R(696, 112, 372, 168));

                // Seeding first means config.ini copied from a newly downloaded template is read
                // back into the controls.
                SeedConfig();
                LoadGameOptions();
                _play.Enabled = File.Exists(Path.Combine(_config.ClientDirectory, _config.ClientExe));
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
                // The detail line keeps the first 110 characters of the message, followed by
                // "...".
                SetStatus(clientExists ? "No se pudo buscar actualizaciones. Puedes jugar igual."
                                       : "No se pudo descargar el cliente.",
                          ex.Message.Length > 110 ? ex.Message.Substring(0, 110) + "..." : ex.Message);
                _play.Enabled = clientExists;
            }
            finally
            {
                // Runs on every path, including the early return and the restart, so Repair is
                // usable again and the bar stops its working state.
                _busy = false;
                _progress.Working = false;
                _options.Repair.Enabled = true;
            }
        }

        private void RestartWithNewLauncher()
        {
            string current = Assembly.GetExecutingAssembly().Location;
            // File.Move fails when the destination exists, so a leftover .old file from a previous
            // restart is removed first.
            string old = current + ".old";
            try
            {
                // The running .exe can be renamed but not overwritten
                if (File.Exists(old))
                {
                    File.Delete(old);
                }
                // Order matters: the running file is moved aside before the new one takes its
                // name; if the second move fails the running file is moved back.
                File.Move(current, old);
                File.Move(_updater.PendingLauncherPath, current);
                // The new executable is started from the renamed path, then this window closes.
                Process.Start(new ProcessStartInfo(current)
                {
                    WorkingDirectory = _config.ClientDirectory,
                    UseShellExecute = false,
                });
                Close();
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
                // Only true when the first move worked and the second failed; the running file
                // then gets its name back.
                if (!File.Exists(current) && File.Exists(old))
                {
                    File.Move(old, current);
                }
                SetStatus("No se pudo actualizar el launcher. Vuelve a abrirlo.", string.Empty);
            }
        }

        /// <summary>
        /// Starts the client with "connect /u" followed by the host and " /p" followed by the port,
        /// both from the config, in the client directory, then closes the launcher; failures are
        /// logged and shown in the bar.
        /// </summary>
        private void Play()
        {
            string exe = Path.Combine(_config.ClientDirectory, _config.ClientExe);
            if (!File.Exists(exe))
            {
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo(exe,
                    "connect /u" + _config.ServerHost + " /p" +
                    _config.ServerPort.ToString(CultureInfo.InvariantCulture))
                {
                    WorkingDirectory = _config.ClientDirectory,
                    UseShellExecute = false,
                });
                Close();
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
                SetStatus("No se pudo abrir el juego: " + ex.Message, string.Empty);
            }
        }

        private string ConfigPath { get { return Path.Combine(_config.ClientDirectory, "config.ini"); } }

        /// <summary>
        /// Copies the template only when config.ini is missing, so an existing file is never
        /// overwritten.
        /// </summary>
        private void SeedConfig()
        {
            // First install gets the shipped defaults; players keep their own after
            string template = Path.Combine(_config.ClientDirectory, "config.ini.template");
            if (!File.Exists(ConfigPath) && File.Exists(template))
            {
                File.Copy(template, ConfigPath);
            }
        }

        private void LoadGameOptions()
        {
            _loadingOptions = true;
            try
            {
                SeedConfig();
                // Defaults to windowed when the key is missing; any value other than "0" counts as
                // windowed.
                _options.Windowed.Checked = ReadIni("Window", "Windowed", "1") != "0";

                // The defaults 1024 x 768 match the first entry in Resolutions.
                string width = ReadIni("Window", "Width", "1024");
                string height = ReadIni("Window", "Height", "768");
                int index = Array.FindIndex(Resolutions,
                    s => s.Width.ToString(CultureInfo.InvariantCulture) == width
                      && s.Height.ToString(CultureInfo.InvariantCulture) == height);
                // A resolution not in the fixed list is appended so the player's own setting is
                // kept and shown instead of being replaced; a reload finds the appended entry again.
                if (index < 0 && (index = _options.Resolution.Items.IndexOf(width + " x " + height)) < 0)
                {
                    _options.Resolution.Items.Add(width + " x " + height);
                    index = _options.Resolution.Items.Count - 1;
                }
                _options.Resolution.SelectedIndex = index;
            }
            catch (IOException)
            {
            }
            finally
            {
                _loadingOptions = false;
            }
        }

        /// <summary>
        /// Writes nothing while loading, and nothing when config.ini is missing, so this method
        /// never creates the file.
        /// </summary>
        private void SaveGameOptions()
        {
            if (_loadingOptions || !File.Exists(ConfigPath))
            {
                return;
            }
            WritePrivateProfileString("Window", "Windowed",
                _options.Windowed.Checked ? "1" : "0", ConfigPath);

            // Splits the "W x H" item text back into width and height strings; any other shape is
            // not written.
            string[] wh = _options.Resolution.SelectedItem?.Split(new[] { " x " }, StringSplitOptions.None);
            if (wh != null && wh.Length == 2)
            {
                WritePrivateProfileString("Window", "Width", wh[0], ConfigPath);
                WritePrivateProfileString("Window", "Height", wh[1], ConfigPath);
            }
        }

        /// <summary>
        /// Reads into a 64-character buffer, so longer values come back cut; a missing file or key
        /// returns the fallback.
        /// </summary>
        private string ReadIni(string section, string key, string fallback)
        {
            StringBuilder value = new StringBuilder(64);
            GetPrivateProfileString(section, key, fallback, value, value.Capacity, ConfigPath);
            return value.ToString();
        }

        /// <summary>
        /// Uses binary units: 5,242,880 bytes gives "5.0 MB", 1,610,612,736 gives "1.50 GB", and
        /// 300 bytes gives "0 KB".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes >= 1L << 30)
            {
                return (bytes / (double)(1L << 30)).ToString("0.00", CultureInfo.InvariantCulture) + " GB";
            }
            if (bytes >= 1L << 20)
            {
                return (bytes / (double)(1L << 20)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            }
            return (bytes / (double)(1L << 10)).ToString("0", CultureInfo.InvariantCulture) + " KB";
        }

        /// <summary>
        /// Appends one timestamped line to launcher.log in the client directory; I/O errors are
        /// ignored so logging never stops the caller.
        /// </summary>
        internal void Log(string text)
        {
            try
            {
                File.AppendAllText(Path.Combine(_config.ClientDirectory, "launcher.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    + "  " + text + Environment.NewLine);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Overlay with a transparent background that paints its own rounded card; its children are
        /// placed in base units relative to the panel through At.
        /// </summary>
        private sealed class OptionsPanel : Panel
        {
            public ToggleSwitch Windowed { get; } = new ToggleSwitch { Text = "Modo ventana" };
            public Stepper Resolution { get; } = new Stepper();
            public FlatButton Repair { get; } = new FlatButton { Text = "Reparar archivos" };
            public FlatButton Done { get; } = new FlatButton { Text = "Listo" };

            private Font _caps, _label;
            private float _s = 1f;

            public OptionsPanel()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor
                       | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.Transparent;
                Controls.AddRange(new Control[] { Windowed, Resolution, Repair, Done });
            }

            /// <summary>
            /// Font creation comes from the form's Px so that both use the same pixel scaling; the
            /// old fonts are disposed first.
            /// </summary>
            public void ApplyScale(float scale, Func<float, FontStyle, string, Font> px)
            {
                _s = scale;
                _caps?.Dispose();
                _label?.Dispose();
                _caps = px(12, FontStyle.Bold, "Segoe UI");
                _label = px(13, FontStyle.Regular, "Segoe UI");

                foreach (ScaledControl control in Controls.OfType<ScaledControl>())
                {
                    control.UiScale = scale;
                }
                Windowed.Font = px(14, FontStyle.Regular, "Segoe UI");
                Windowed.Bounds = At(26, 56, 320, 36);
                Resolution.Font = px(14, FontStyle.Regular, "Segoe UI Semibold");
                Resolution.Bounds = At(26, 134, 320, 38);
                Repair.Font = px(14, FontStyle.Regular, "Segoe UI Semibold");
                Repair.Bounds = At(26, 214, 320, 40);
                Done.Font = px(14, FontStyle.Regular, "Segoe UI Semibold");
                Done.Bounds = At(26, 318, 320, 40);
                Invalidate();
            }

            /// <summary>
            /// Same as the form's R, but relative to the panel and using the panel's own copy of
            /// the scale.
            /// </summary>
            private Rectangle At(float x, float y, float w, float h)
            {
                return Rectangle.Round(new RectangleF(x * _s, y * _s, w * _s, h * _s));
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                Palette.Quality(g);
                // The half-pixel inset keeps the stroke inside the control so its edge is not
                // clipped.
                RectangleF bounds = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);

                // Corner radius of 10 units, drawn almost opaque over whatever lies beneath the
                // panel.
                using (GraphicsPath card = Palette.Rounded(bounds, 10f * _s))
                using (LinearGradientBrush fill = new LinearGradientBrush(bounds,
                    Color.FromArgb(250, Palette.NightMid), Color.FromArgb(252, Palette.Night),
                    LinearGradientMode.Vertical))
                using (Pen stroke = new Pen(Palette.Edge, Math.Max(1f, _s)))
                {
                    g.FillPath(fill, card);
                    g.DrawPath(stroke, card);
                }

                Palette.DrawCaps(g, "OPCIONES", _caps, Palette.Gold, 26 * _s, 20 * _s, 2.5f * _s);
                using (SolidBrush muted = new SolidBrush(Palette.Muted))
                {
                    // The labels sit above the stepper at 134 units and below the Repair button,
                    // which ends at 254.
                    g.DrawString("Resolucion", _label, muted, 26 * _s, 108 * _s);
                    g.DrawString("Vuelve a revisar y bajar los archivos del juego.", _label, muted, 26 * _s, 260 * _s);
                }
            }
        }
    }
}
