/*
 * Tests Updater against files served through a StandIns fixture, and the form's swap to a
 * downloaded launcher. A Reports sink receives each progress report synchronously, which lets a
 * test cancel in the middle of a named download. The self-update tests check that a new launcher
 * is only placed beside the running one as .new. They also check that a failed swap leaves the
 * running file in place and sets a status message.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace LorviLix.Launcher.Tests
{
    public sealed class UpdaterTests
    {
        // Runs each report at once, on the updater's own thread.
        private sealed class Reports : IProgress<UpdateProgress>
        {
            /// <summary>
            /// Starts as a no-op, so tests that do not watch progress need not set it.
            /// </summary>
            public Action<UpdateProgress> OnReport = p => { };

            public void Report(UpdateProgress value)
            {
                OnReport(value);
            }
        }

        private static Updater NewUpdater(StandIns servers, out string client)
        {
            // The client folder is given the fixture's Ini, so the loaded config points the
            // updater at the served files.
            client = Helpers.NewClient(servers.Ini);
            return new Updater(LauncherConfig.Load(client));
        }

        [Fact]
        public async Task SelfUpdate_PutsANewLauncherOfTheSameSizeBesideTheRunningOne()
        {
            // The served folder holds only version.txt with 2.0.0 and a launcher file, with no
            // client files.
            string served = Helpers.NewFolder();
            File.WriteAllText(Path.Combine(served, "version.txt"), "2.0.0");
            File.WriteAllText(Path.Combine(served, "LorviLix.Launcher.exe"), "launcher nuevo");
            using (StandIns servers = new StandIns(served))
            {
                string client;
                Updater updater = NewUpdater(servers, out client);
                string running = Path.Combine(client, "LorviLix.Launcher.exe");
                File.WriteAllText(running, "launcher viejo");

                Assert.Equal(2, await updater.UpdateAsync(false, new Reports(), CancellationToken.None));
                // The downloaded launcher lands at the running path plus .new. The running file
                // keeps its old text.
                Assert.Equal(running + ".new", updater.PendingLauncherPath);
                Assert.Equal("launcher nuevo", File.ReadAllText(updater.PendingLauncherPath));
                Assert.Equal("launcher viejo", File.ReadAllText(running));
            }
        }

        [Fact]
        public void SelfUpdate_PutsTheRunningLauncherBackWhenTheNewOneCannotTakeItsPlace()
        {
            Helpers.OnUiThread(() =>
            {
                // The swap targets the assembly file that holds LauncherForm itself, so the
                // finally block must restore it if it was moved.
                string running = typeof(LauncherForm).Assembly.Location;
                using (LauncherForm form = Helpers.NewForm())
                {
                    // The downloaded launcher is gone by the time of the swap.
                    typeof(Updater).GetProperty("PendingLauncherPath").SetValue(Helpers.Field<Updater>(form, "_updater"), running + ".new");
                    try
                    {
                        Helpers.Call(form, "RestartWithNewLauncher");
                        Assert.True(File.Exists(running));
                        Assert.Equal("No se pudo actualizar el launcher. Vuelve a abrirlo.", Helpers.Field<string>(form, "_status"));
                    }
                    finally
                    {
                        // If the swap moved the running file to .old and did not bring it back,
                        // this moves it back so later tests still find the assembly.
                        if (!File.Exists(running))
                        {
                            File.Move(running + ".old", running);
                        }
                    }
                }
            });
        }

        [Fact]
        public async Task CancelledDownload_LeavesTheOldFileAsItWas()
        {
            using (StandIns servers = new StandIns())
            {
                string client;
                Updater updater = NewUpdater(servers, out client);
                string old = Path.Combine(client, "config.ini.template");
                File.WriteAllText(old, "viejo");
                using (CancellationTokenSource cancel = new CancellationTokenSource())
                {
                    Reports reports = new Reports();
                    // Cancelling from inside the report for config.ini.template stops that
                    // download on the updater's own thread, before it finishes.
                    reports.OnReport = p =>
                    {
                        if (p.Status == "Descargando config.ini.template")
                        {
                            cancel.Cancel();
                        }
                    };
                    // ThrowsAnyAsync also accepts derived exceptions such as
                    // TaskCanceledException.
                    await Assert.ThrowsAnyAsync<OperationCanceledException>(() => updater.UpdateAsync(false, reports, cancel.Token));
                }
                // The old file keeps its contents and the .part file is gone, so a cancelled
                // download never replaces a good file.
                Assert.Equal("viejo", File.ReadAllText(old));
                Assert.False(File.Exists(old + ".part"));
            }
        }
    }
}
