/*
 * Starts the viewer. It marks the process DPI-aware and reads saved settings. If the setting for
 * this kind of launch forbids extra copies and this process is not primary, it passes the file
 * argument to NotifyPrimary and exits without opening MainForm.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Miruka.Forms;
using Miruka.Services;

namespace Miruka
{
    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static void Main(string[] args)
        {
            if (Environment.OSVersion.Version.Major >= 6)
            {
                // If the native call fails, the failure is swallowed and startup continues without
                // DPI awareness.
                try { SetProcessDPIAware(); } catch { }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Only the first argument counts, and a blank or whitespace-only one makes this a
            // normal launch.
            string standaloneArg = args != null && args.Length > 0 ? args[0] : null;
            bool isStandaloneLaunch = !string.IsNullOrWhiteSpace(standaloneArg);

            var store = new AppSettingsStore();
            var settings = store.Load();

            bool preventMultipleLaunches = isStandaloneLaunch
                ? settings.PreventMultipleStandaloneInstances
                : settings.PreventMultipleNormalInstances;

            using (var instanceService = new SingleInstanceService(isStandaloneLaunch))
            {
                if (preventMultipleLaunches && !instanceService.IsPrimary)
                {
                    instanceService.NotifyPrimary(isStandaloneLaunch ? standaloneArg : null);
                    return;
                }
                Application.Run(new MainForm(standaloneArg, instanceService));
            }
        }
    }
}
