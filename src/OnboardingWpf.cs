using System;
using System.Windows.Forms;

namespace Selnevan.Bridge
{
    /// <summary>
    /// The window start. It runs BridgeWindow in a WinForms message loop (no WPF is used): the
    /// compact status window where a bridge service is installed (or that cannot be ruled out),
    /// the four-step wizard otherwise. Exceptions raised inside the loop are not swallowed by
    /// WinForms' own dialog; they leave Run so that Bootstrap's Crash path records them and the
    /// program exits 12. A window closed normally returns 0.
    /// </summary>
    internal static class OnboardingWpf
    {
        internal static int Run()
        {
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (BridgeWindow window = new BridgeWindow(WindowsServices.AnyServiceInstalled())) Application.Run(window);
            return 0;
        }
    }
}
