/*
 * Keeps a single copy of the program running through a named system mutex. Acquire tries to create
 * and own the mutex, and can retry while a restarting copy shuts down. Release disposes the handle
 * stored in _mutex. When Acquire fails, HandOverToRunning brings the other process's main window
 * forward, or shows a localized already-running warning if no such window exists.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using LicenseManager3.Logic.Interfaces;

namespace LicenseManager3
{
    public static class SingleInstance
    {
        private const string MUTEX_NAME = "db2a1c6e-da12-4a65-8c8d-d145da6a6ed2";
        private const string PROCESS_NAME = "LicenseManager2";
        private const string APP_TITLE = "Pelmenex License Manager 2";

        public const string RESTART_SWITCH = "/restart";
        private const int RESTART_WAIT_ATTEMPTS = 20;
        private const int RESTART_WAIT_DELAY_MS = 500;

        private static Mutex? _mutex;

        public static bool Acquire(bool waitForPrevious)
        {
            bool createdNew;
            // When waiting for a restart there are 20 tries with a 500 ms pause between them: at
            // most 19 pauses, about 9.5 seconds. Otherwise there is a single try.
            int attempts = waitForPrevious ? RESTART_WAIT_ATTEMPTS : 1;

            do
            {
                _mutex = new Mutex(true, MUTEX_NAME, out createdNew);
                attempts--;

                if (!createdNew && attempts > 0)
                {
                    // The handle to the existing mutex is closed before sleeping. Once the other
                    // instance's handle is gone too, the next try can create the mutex afresh.
                    _mutex.Dispose();
                    Thread.Sleep(RESTART_WAIT_DELAY_MS);
                }
            } while (!createdNew && attempts > 0);

            return createdNew;
        }

        public static void Release()
        {
            _mutex?.Dispose();
            _mutex = null;
        }

        public static void HandOverToRunning(ILocalizer localizer)
        {
            var currentProcess = Process.GetCurrentProcess();
            var otherProcess = Process
                .GetProcessesByName(PROCESS_NAME)
                .Where(it => it.Id != currentProcess.Id)
                .FirstOrDefault();

            // A process without a main window handle cannot be switched to, so the user gets a
            // message instead.
            if (otherProcess == null || otherProcess.MainWindowHandle == nint.Zero)
            {
                // The message language follows the system UI culture: Hebrew gets right-to-left
                // reading and alignment, and anything else gets English. This also changes the
                // localizer's current language.
                bool hebrew = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "he";
                localizer.CurrentLanguage = hebrew ? "he" : "en";
                var options = hebrew ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : MessageBoxOptions.None;

                MessageBox.Show(
                    localizer["System:AlreadyRunning"],
                    APP_TITLE,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    MessageBoxResult.OK,
                    options);
                return;
            }

            SwitchToThisWindow(otherProcess.MainWindowHandle, true);
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern nint SwitchToThisWindow(nint hWnd, bool fUnknown);
    }
}
