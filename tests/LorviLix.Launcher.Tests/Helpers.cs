using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The forms share one X display and the stand-ins one stubs folder: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorviLix.Launcher.Tests
{
    internal static class Helpers
    {
        // Mono's WindowsFormsSynchronizationContext posts every await to one control, made on the
        // first thread that made a control, so the tests make and pump all theirs on one thread.
        private static readonly BlockingCollection<Action> UiWork = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            BlockingCollection<Action> work = new BlockingCollection<Action>();
            Thread thread = new Thread(() =>
            {
                foreach (Action action in work.GetConsumingEnumerable())
                {
                    action();
                }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        public static void OnUiThread(Action body)
        {
            ExceptionDispatchInfo error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                UiWork.Add(() =>
                {
                    try
                    {
                        body();
                    }
                    catch (Exception ex)
                    {
                        error = ExceptionDispatchInfo.Capture(ex);
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
            error?.Throw();
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "lorvilix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string StubsFolder()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
            {
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            }
            return Path.Combine(folder, "stubs");
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // A client folder whose launcher.ini points at free loopback ports where nothing listens,
        // then holds these lines, which override those.
        public static string NewClient(params string[] ini)
        {
            string folder = NewFolder();
            File.WriteAllLines(Path.Combine(folder, "launcher.ini"), new[]
            {
                "UpdateUrl=http://127.0.0.1:" + FreePort() + "/", "ServerHost=127.0.0.1", "ServerPort=" + FreePort(),
            }.Concat(ini));
            return folder;
        }

        public static LauncherForm NewForm(params string[] ini)
        {
            return new LauncherForm(LauncherConfig.Load(NewClient(ini)));
        }

        public static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        public static T Property<T>(object target, string name)
        {
            return (T)target.GetType().GetProperty(name).GetValue(target);
        }

        // Calls a protected or private method, such as the OnClick that a real click ends in.
        public static object Call(object target, string name, params object[] args)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (method != null)
                {
                    return method.Invoke(target, args);
                }
            }
            throw new MissingMethodException(name);
        }

        public static void Click(Control control)
        {
            Call(control, "OnClick", EventArgs.Empty);
        }

        // Pumps the form's messages, so that its awaits go on, until the condition holds; off the
        // UI thread it only waits.
        public static void WaitFor(Func<bool> condition, bool pump = true)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                if (pump)
                {
                    Application.DoEvents();
                }
                Thread.Sleep(10);
            }
        }

        // Shows the form and waits until the update, the news and the server check are done.
        public static void ShowAndSettle(LauncherForm form)
        {
            form.Show();
            WaitFor(() => !Field<bool>(form, "_busy") && Field<string>(form, "_status") != "Preparando..."
                && Field<int>(form, "_serverState") != 0 && Field<NewsView>(form, "_news").News != "Cargando noticias...");
        }
    }

    // The stand-in update and login servers of stubs/servers.py on free loopback ports.
    public sealed class StandIns : IDisposable
    {
        private readonly Process _process;

        public StandIns() : this(Path.Combine(Helpers.StubsFolder(), "cliente"))
        {
        }

        internal StandIns(string folder)
        {
            Folder = folder;
            UpdatePort = Helpers.FreePort();
            GamePort = Helpers.FreePort();
            _process = Process.Start(new ProcessStartInfo("python3",
                string.Format("\"{0}\" \"{1}\" {2} {3}", Path.Combine(Helpers.StubsFolder(), "servers.py"), folder, UpdatePort, GamePort))
            {
                UseShellExecute = false,
            });
            Helpers.WaitFor(() =>
            {
                try
                {
                    using (TcpClient client = new TcpClient("127.0.0.1", UpdatePort))
                    {
                        return true;
                    }
                }
                catch (SocketException)
                {
                    return false;
                }
            }, false);
        }

        public string Folder { get; }
        public int UpdatePort { get; }
        public int GamePort { get; }

        public string[] Ini
        {
            get
            {
                return new[]
                {
                    "UpdateUrl=http://127.0.0.1:" + UpdatePort + "/",
                    "ServerHost=127.0.0.1",
                    "ServerPort=" + GamePort,
                };
            }
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
