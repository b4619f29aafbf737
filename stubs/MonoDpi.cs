// Stand-in for the DPI members of .NET 4.7's Windows Forms, which Mono lacks: compiled only off
// Windows, where LauncherForm binds to this Form instead of System.Windows.Forms.Form. Mono raises
// no DPI change, so nothing calls OnDpiChanged here; on Windows the framework's own members are used.
using System;
using System.Drawing;

namespace LorviLix.Launcher
{
    internal class Form : System.Windows.Forms.Form
    {
        // The screen's DPI as Mono's GDI+ reports it.
        protected new int DeviceDpi
        {
            get
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                {
                    return (int)Math.Round(g.DpiX);
                }
            }
        }

        protected virtual void OnDpiChanged(DpiChangedEventArgs e)
        {
        }
    }

    internal sealed class DpiChangedEventArgs : EventArgs
    {
        public int DeviceDpiNew { get; set; }
    }
}
