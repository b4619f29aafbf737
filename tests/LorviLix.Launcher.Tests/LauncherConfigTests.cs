/*
 * Checks how LauncherConfig.Load reads launcher.ini from a folder. Keys match whatever their case,
 * spacing or section. A value it rejects leaves the default in place, or an empty string for the
 * Discord and Web links.
 */
using System.IO;
using Xunit;

namespace LorviLix.Launcher.Tests
{
    public sealed class LauncherConfigTests
    {
        /// <summary>
        /// Writes the given lines as launcher.ini in a new folder from Helpers.NewFolder and loads
        /// from that folder.
        /// </summary>
        private static LauncherConfig Load(params string[] lines)
        {
            string folder = Helpers.NewFolder();
            File.WriteAllLines(Path.Combine(folder, "launcher.ini"), lines);
            return LauncherConfig.Load(folder);
        }

        [Fact]
        public void Load_ReadsEveryKeyWhateverItsCaseOrSection()
        {
            // UpdateUrl has no trailing slash and must come back with one. The Discord value holds
            // a second '=', which must stay part of the value, so only the first '=' splits key
            // from value.
            LauncherConfig config = Load("; comentario", "[Servidor]", "updateurl=http://updates.example/lorvilix",
                "SERVERHOST = 127.0.0.2", "ServerPort=7000", "[Cliente]", "ClientExe=Juego.exe",
                "Lema=Temporada 7", "Discord=https://discord.example/a=b", "Web=http://web.example/");
            Assert.Equal("http://updates.example/lorvilix/", config.UpdateUrl);
            Assert.Equal("127.0.0.2", config.ServerHost);
            Assert.Equal(7000, config.ServerPort);
            Assert.Equal("Juego.exe", config.ClientExe);
            Assert.Equal("Temporada 7", config.Tagline);
            Assert.Equal("https://discord.example/a=b", config.DiscordUrl);
            Assert.Equal("http://web.example/", config.WebUrl);
        }

        [Fact]
        public void Load_KeepsTheDefaultForEachMissingOrInvalidValue()
        {
            // Loading a folder with no launcher.ini gives the defaults to compare against, so only
            // the port default is written into the test.
            LauncherConfig defaults = LauncherConfig.Load(Helpers.NewFolder());
            // 70000 is above the highest TCP port, 65535. The ClientExe value climbs out of the
            // folder with '..', the Discord link uses ftp, the Web value is not a URL, and the
            // last line has no key. ServerHost and Tagline are absent.
            LauncherConfig config = Load("UpdateUrl=", "ServerPort=70000", "ClientExe=..\\otro\\Main.exe",
                "Discord=ftp://discord.example/", "Web=sitio web", "=sin clave");
            Assert.Equal(defaults.UpdateUrl, config.UpdateUrl);
            Assert.Equal(defaults.ServerHost, config.ServerHost);
            Assert.Equal(defaults.ServerPort, config.ServerPort);
            Assert.Equal(defaults.ClientExe, config.ClientExe);
            Assert.Equal(defaults.Tagline, config.Tagline);
            Assert.Equal(string.Empty, config.DiscordUrl);
            Assert.Equal(string.Empty, config.WebUrl);
            // Port 0 is rejected as well, which leaves the default 44406.
            Assert.Equal(44406, Load("ServerPort=0").ServerPort);
        }
    }
}
