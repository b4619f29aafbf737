/*
 * Drives LauncherForm on a UI thread through opening, the first update, news and server status,
 * Play, Repair, game options and the window buttons. Each test builds a form through Helpers, lets
 * it show and settle, then reads its private fields and calls its handlers by name. Renaming a
 * field such as _status, _play or _busy therefore breaks these tests. Tests that need served files
 * pass the shared fixture's Ini to the form. Forms built without it fail their update, news and
 * server checks.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LorviLix.Launcher.Tests
{
    /// <summary>
    /// xUnit builds one StandIns for the whole class and hands that same instance to each test's
    /// constructor.
    /// </summary>
    public sealed class LauncherFormTests : IClassFixture<StandIns>
    {
        private readonly StandIns _servers;

        public LauncherFormTests(StandIns servers)
        {
            _servers = servers;
        }

        /// <summary>
        /// Takes the client folder from the form's own loaded config. The tests then read and write
        /// client files there.
        /// </summary>
        private static string ClientFolder(LauncherForm form)
        {
            return Field<LauncherConfig>(form, "_config").ClientDirectory;
        }

        private static T Field<T>(LauncherForm form, string name)
        {
            return Helpers.Field<T>(form, name);
        }

        // The header drawn by the form's own OnPaint, as the bytes of its pixels.
        private static byte[] Header(LauncherForm form)
        {
            using (Bitmap bitmap = new Bitmap(form.ClientSize.Width, form.ClientSize.Height))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    // OnPaint is called straight onto the bitmap's Graphics. Only what the form
                    // paints itself is captured, not its child controls.
                    Helpers.Call(form, "OnPaint", new PaintEventArgs(g, form.ClientRectangle));
                }
                using (MemoryStream png = new MemoryStream())
                {
                    // Only the 600 by 40 band starting 60 pixels down is kept and encoded as PNG.
                    // Two forms are compared by the bytes of that band.
                    bitmap.Clone(new Rectangle(0, 60, 600, 40), PixelFormat.Format32bppArgb).Save(png, ImageFormat.Png);
                    return png.ToArray();
                }
            }
        }

        [Fact]
        public void Start_OpensAtTheScaledSizeAndDrawsTheTagline()
        {
            Helpers.OnUiThread(() =>
            {
                using (LauncherForm first = Helpers.NewForm("Lema=Temporada de prueba"))
                using (LauncherForm second = Helpers.NewForm("Lema=Otro lema"))
                {
                    Helpers.ShowAndSettle(first);
                    // _s is the form's scale factor. At 1.0 the client area is 1100 by 640. At 1.5
                    // it is 1650 by 960, each side rounded to the nearest pixel.
                    float scale = Field<float>(first, "_s");
                    Assert.Equal(new Size((int)System.Math.Round(1100 * scale), (int)System.Math.Round(640 * scale)), first.ClientSize);
                    // The two forms differ only in their tagline, so different header bytes show
                    // that the tagline is drawn in that band.
                    Assert.NotEqual(Header(first), Header(second));
                    // Without a client, a failed first install offers nothing to play.
                    Assert.Equal("No se pudo descargar el cliente.", Field<string>(first, "_status"));
                    Assert.False(Field<FlatButton>(first, "_play").Enabled);
                    first.Close();
                }
            });
        }

        [Fact]
        public void Update_DownloadsTheClientShowsTheVersionAndEnablesPlay()
        {
            Helpers.OnUiThread(() =>
            {
                using (LauncherForm form = Helpers.NewForm(_servers.Ini))
                {
                    Helpers.ShowAndSettle(form);
                    Assert.Equal("Actualizacion completa. Listo para jugar.", Field<string>(form, "_status"));
                    // The first update copies datos/mapa.txt from the fixture's folder into the
                    // client folder. The trimmed text of version.txt becomes _version.
                    Assert.Equal(File.ReadAllText(Path.Combine(_servers.Folder, "datos", "mapa.txt")),
                                 File.ReadAllText(Path.Combine(ClientFolder(form), "datos", "mapa.txt")));
                    Assert.Equal(File.ReadAllText(Path.Combine(_servers.Folder, "version.txt")).Trim(), Field<string>(form, "_version"));
                    Assert.True(Field<FlatButton>(form, "_play").Enabled);
                    form.Close();
                }
            });
        }

        [Fact]
        public void NewsAndServerState_ShowTheServedNewsAndTheServerOnline()
        {
            Helpers.OnUiThread(() =>
            {
                using (LauncherForm form = Helpers.NewForm(_servers.Ini))
                {
                    Helpers.ShowAndSettle(form);
                    Assert.Equal(File.ReadAllText(Path.Combine(_servers.Folder, "noticias.txt")).Trim(), Field<NewsView>(form, "_news").News);
                    // 1 means the server answered. The unreachable test below expects 2.
                    Assert.Equal(1, Field<int>(form, "_serverState"));
                    Assert.True(Field<long>(form, "_pingMs") >= 0);
                    form.Close();
                }
            });
        }

        [Fact]
        public void UnreachableServers_LetAnExistingClientPlayAndLogTheError()
        {
            Helpers.OnUiThread(() =>
            {
                using (LauncherForm form = Helpers.NewForm())
                {
                    // Main.exe is written before the form is shown, so the client counts as
                    // installed. The failed update check then becomes a warning with Play still
                    // enabled, unlike the opening test, where it leaves nothing to play.
                    File.WriteAllText(Path.Combine(ClientFolder(form), "Main.exe"), "cliente");
                    Helpers.ShowAndSettle(form);
                    Assert.Equal("No se pudo buscar actualizaciones. Puedes jugar igual.", Field<string>(form, "_status"));
                    Assert.True(Field<FlatButton>(form, "_play").Enabled);
                    // The failure is written to launcher.log in the client folder.
                    Assert.True(File.Exists(Path.Combine(ClientFolder(form), "launcher.log")));
                    Assert.Equal("No se pudieron cargar las noticias.", Field<NewsView>(form, "_news").News);
                    Assert.Equal(2, Field<int>(form, "_serverState"));
                    form.Close();
                }
            });
        }

        [Fact]
        public void Play_StartsTheClientWithTheServerAndClosesTheLauncher()
        {
            Helpers.OnUiThread(() =>
            {
                // No using block here: clicking Play disposes the form, as the next assertion
                // checks.
                LauncherForm form = Helpers.NewForm(_servers.Ini);
                Helpers.ShowAndSettle(form);
                string log = Path.Combine(ClientFolder(form), "cliente.log");
                Helpers.Click(Field<FlatButton>(form, "_play"));
                Assert.True(form.IsDisposed);
                // The started client writes cliente.log after the form has closed. The test polls
                // until the text ends in a newline so it does not read a half-written line.
                Helpers.WaitFor(() => File.Exists(log) && File.ReadAllText(log).EndsWith("\n"));
                // The expected line is the client folder, then connect, /u with the host and /p
                // with the fixture's GamePort.
                Assert.Equal(ClientFolder(form) + " connect /u127.0.0.1 /p" + _servers.GamePort, File.ReadAllText(log).Trim());
            });
        }

        [Fact]
        public void Repair_DownloadsAgainAFileThatTheQuickCheckKept()
        {
            Helpers.OnUiThread(() =>
            {
                using (LauncherForm form = Helpers.NewForm(_servers.Ini))
                {
                    string served = File.ReadAllText(Path.Combine(_servers.Folder, "datos", "mapa.txt"));
                    string local = Path.Combine(ClientFolder(form), "datos", "mapa.txt");
                    Directory.CreateDirectory(Path.GetDirectoryName(local));
                    // The local file has the served file's length but different content. The first
                    // update's quick check keeps it, as the next assertion shows, and only Repair
                    // replaces it.
                    File.WriteAllText(local, new string('x', served.Length));
                    Helpers.ShowAndSettle(form);
                    Assert.NotEqual(served, File.ReadAllText(local));

                    Helpers.Click(Helpers.Property<FlatButton>(Field<Panel>(form, "_options"), "Repair"));
                    // Repair runs without blocking this thread. _busy turns false once it ends.
                    Helpers.WaitFor(() => !Field<bool>(form, "_busy"));
                    Assert.Equal(served, File.ReadAllText(local));
                    // _detail reports how many files were replaced. Only mapa.txt differed, so the
                    // count is 1.
                    Assert.Equal("1 archivos actualizados.", Field<string>(form, "_detail"));
                    form.Close();
                }
            });
        }

        [Fact]
        public void Options_AreSeededFromTheTemplateShownAndSavedInConfigIni()
        {
            Helpers.OnUiThread(() =>
            {
                string folder = Helpers.NewClient();
                string config = Path.Combine(folder, "config.ini");
                // config.ini itself does not exist yet. The options' starting values come from the
                // template: windowed off and 1440 x 900.
                File.WriteAllText(config + ".template", "[Window]\r\nWindowed=0\r\nWidth=1440\r\nHeight=900\r\n");
                using (LauncherForm form = new LauncherForm(LauncherConfig.Load(folder)))
                {
                    Panel options = Field<Panel>(form, "_options");
                    ToggleSwitch windowed = Helpers.Property<ToggleSwitch>(options, "Windowed");
                    Stepper resolution = Helpers.Property<Stepper>(options, "Resolution");
                    Assert.False(windowed.Checked);
                    Assert.Equal("1440 x 900", resolution.SelectedItem);
                    // After a second LoadGameOptions call the list still holds 7 resolutions, so
                    // loading twice does not duplicate entries.
                    Helpers.Call(form, "LoadGameOptions");
                    Assert.Equal(7, resolution.Items.Count);

                    Helpers.ShowAndSettle(form);
                    Helpers.Click(Field<FlatButton>(form, "_openOptions"));
                    Assert.True(options.Visible);
                    Helpers.Click(windowed);
                    // A left click at x 1, half way down the stepper, changes the resolution from
                    // 1440 x 900 to 2560 x 1440. The next assertion shows that each change is
                    // written to config.ini at once, keeping the template's layout with Windowed
                    // now 1.
                    Helpers.Call(resolution, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 1, resolution.Height / 2, 0));
                    Assert.Equal("[Window]\r\nWindowed=1\r\nWidth=2560\r\nHeight=1440\r\n", File.ReadAllText(config));
                    Helpers.Click(Helpers.Property<FlatButton>(options, "Done"));
                    Assert.False(options.Visible);
                    form.Close();
                }
            });
        }

        [Fact]
        public void Community_ShowsOnlyTheSetLinksAndTheWindowButtonsWork()
        {
            Helpers.OnUiThread(() =>
            {
                using (LauncherForm form = Helpers.NewForm("Discord=https://discord.example/lorvilix"))
                {
                    Helpers.ShowAndSettle(form);
                    Assert.True(Field<FlatButton>(form, "_discord").Visible);
                    // Only the Discord link is set in the ini, so the Web button stays hidden.
                    Assert.False(Field<FlatButton>(form, "_web").Visible);

                    Point start = form.Location;
                    // Pressing at (10,10) and moving to (30,25) with the left button held drags
                    // the window by (20,15).
                    Helpers.Call(form, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
                    Helpers.Call(form, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 30, 25, 0));
                    Assert.Equal(new Point(start.X + 20, start.Y + 15), form.Location);
                    Helpers.Click(Field<IconButton>(form, "_close"));
                    Assert.True(form.IsDisposed);
                }
            });
        }
    }
}
