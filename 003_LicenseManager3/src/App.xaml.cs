/*
 * Starts the WPF application and chooses one of three startup modes from the command line. A /key=
 * argument activates that key and exits with its result. /u uninstalls and exits. Otherwise the
 * app takes the single-instance lock, shows the main window and restores the license in the
 * background. App_Startup runs this sequence and sets the static Navigator and
 * StartupInitialization that the rest of the app shares. Global exception handlers are attached
 * only in the windowed mode, and Dispatcher_ShutdownStarted releases the lock and stops background
 * work on exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using LicenseManager3.Logic;
using LicenseManager3.Logic.Entities;
using LicenseManager3.Logic.Helpers;
using LicenseManager3.Logic.Infrastructure;
using LicenseManager3.Services;
using LicenseManager3.Logic.Interfaces;
using System.Linq;
using System.Windows.Threading;
using LicenseManager3.Views;
using Application = System.Windows.Application;
using Task = System.Threading.Tasks.Task;

namespace LicenseManager3;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application {
    /// <summary>
    /// GetLicenseKey matches this case-sensitively as a prefix, and the rest of the argument is the
    /// key.
    /// </summary>
    private const string LICENSE_KEY_PARAM = "/key=";

    /// <summary>
    /// Set only in the windowed path, so it stays null in the /key= and /u modes.
    /// </summary>
    public static NavigationService Navigator { get; private set; } = null;
    /// <summary>
    /// Starts completed so awaiting it early does not block; App_Startup replaces it with the
    /// running InitializeStartup task so other code can await the same work.
    /// </summary>
    public static Task StartupInitialization { get; private set; } = Task.CompletedTask;

    public App() {
        Startup += App_Startup;
    }

    /// <summary>
    /// Releases the single-instance lock so a new instance can acquire it, then stops logging and
    /// cancels downloads and playback.
    /// </summary>
    private void Dispatcher_ShutdownStarted(object sender, EventArgs e) {
        LogManager.Instance.LogInfo("Shutdown started");
        SingleInstance.Release();
        LogManager.Instance.LogInfo("Shutdown completed");
        LogManager.Instance.AbortLogging();
        LicensingManager.Instance.CancelDownloadings();
        ArManager.Instance.CancelDownloading();
        SuryaOcrManager.Instance.CancelDownloading();
        PlayerManager.Instance.StopPlay();
    }

    private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e) {
        // ExceptionObject need not be an Exception, so a non-exception is wrapped using its text.
        var ex = e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString());
        LogManager.Instance.LogError("AppDomainUnhandledException", ex);
        ErrorDialog.Show(ex, e.IsTerminating);
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) {
        // Marking it handled keeps the dispatcher running instead of ending the app.
        e.Handled = true;
        LogManager.Instance.LogError("DispatcherUnhandled: ", e.Exception);
        var exception = e.Exception;

        // BeginInvoke queues the dialog to open after this handler returns, not inside the failing
        // dispatcher call.
        Dispatcher.BeginInvoke(new Action(() => {
            ErrorDialog.Show(exception, false);
        }));
    }

    private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e) {
        e.SetObserved();
        LogManager.Instance.LogError("UnobservedTaskException", e.Exception);
        // With exactly one inner exception the dialog shows that one; with two or more it shows
        // the AggregateException itself.
        var exception = e.Exception.InnerExceptions.Count == 1 ? e.Exception.InnerExceptions[0] : e.Exception;

        Dispatcher.BeginInvoke(new Action(() => {
            ErrorDialog.Show(exception, false);
        }));
    }

    /// <summary>
    /// Case-insensitive prefix test that is true only when exactly one argument matches. For
    /// example, {"/U"} with "/u" gives true, {"/u","/u"} gives false, and "/uninstall" also counts
    /// as a match for "/u".
    /// </summary>
    private static bool HasKey(string[] args, string targetKey) {
        targetKey = targetKey.ToLower();
        return args.Where(it => it.ToLower().StartsWith(targetKey)).Count() == 1;
    }

    /// <summary>
    /// Returns what follows "/key=" in the first argument starting with it, e.g. "/key=ABC-123"
    /// gives "ABC-123", and an empty string when none matches.
    /// </summary>
    private string GetLicenseKey(string[] args) {
        var licenseKey = string.Empty;
        var licenseParameter = args.Where(it => it.StartsWith(LICENSE_KEY_PARAM)).FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(licenseParameter)) {
            licenseKey = licenseParameter.Replace(LICENSE_KEY_PARAM, string.Empty);
        }
        return licenseKey;
    }

    /// <summary>
    /// Guards App_Startup so a repeated Startup event returns at once.
    /// </summary>
    private bool _alreadyStarted = false;

    private async void App_Startup(object sender, StartupEventArgs e) {
        LogManager.SystemLog("App_Startup");

        if (_alreadyStarted) return;
        _alreadyStarted = true;

        NormalizeMenuDropAlignment();
        
        // On failure CheckNewtonsoft has already requested shutdown.
        if (!CheckNewtonsoft()) return;

        LicensingManager.Instance.OfflineActivationAllowed = HasKey(e.Args, "/allow_offline");
        var licenseKeyFromFile = GetLicenseKey(e.Args);
        if (!string.IsNullOrWhiteSpace(licenseKeyFromFile)) {

            // The key mode never reaches InitializeStartup, so it loads translations and wires
            // dependencies itself before LicensingManager.Setup.
            var keyLocalizer = new LicenseManager3.Logic.Localizer();
            keyLocalizer.Load("Translation.json");
            Dependency.Setup(keyLocalizer);

            var setUpRes = await LicensingManager.Instance.Setup(licenseKeyFromFile);
            // Exit code 0 on success and -4 on failure, so a process that launched the app with
            // /key= can check the outcome.
            Current.Shutdown(setUpRes ? 0 : -4);
            return;
        }

        if (HasKey(e.Args, "/u")) {
            // UninstallEverything logs through the static SystemLog instead of this disabled
            // logger.
            LogManager.Instance.IsEnabled = false;
            LicensingManager.Instance.Uninstallation();
            UninstallEverything();
            Current.Shutdown();
            return;
        }
        
        var localizer = new LicenseManager3.Logic.Localizer();
        localizer.Load("Translation.json");

        // The restart switch is passed in, so an instance started by CheckNewtonsoft's restart is
        // flagged as such.
        bool singleInstanceAcquired =  SingleInstance.Acquire(HasKey(e.Args, SingleInstance.RESTART_SWITCH));
        if (!singleInstanceAcquired) {
            // Another instance holds the lock, so this one hands over to it and exits.
            SingleInstance.HandOverToRunning(localizer);
            Current.Shutdown();
            return;
        }

        Navigator = new NavigationService();

        var mw = new MainWindow();
        mw.Show();
        
        // These handlers are attached only now, so earlier startup failures do not pass through
        // them.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;

        // Started before the splash navigation, so the splash page can await the stored task.
        StartupInitialization = InitializeStartup(localizer);
        Navigator.GoTo(PageKey.Splash);
        await StartupInitialization;

        base.OnStartup(e);
    }

    private void NormalizeMenuDropAlignment() {
        ForceStandardMenuDropAlignment();

        SystemParameters.StaticPropertyChanged += (s, args) => {
            if (args.PropertyName == "MenuDropAlignment") {
                ForceStandardMenuDropAlignment();
            }
        };
    }

    /// <summary>
    /// When menus are set to open right-aligned, sets SystemParameters' private static field to
    /// false. A missing field skips SetValue and is logged, and any reflection error is logged, not
    /// thrown.
    /// </summary>
    private void ForceStandardMenuDropAlignment() {
        try {
            if (SystemParameters.MenuDropAlignment) {
                var field = typeof(SystemParameters).GetField("_menuDropAlignment",
                    BindingFlags.NonPublic | BindingFlags.Static);

                field?.SetValue(null, false);
                LogManager.Instance.LogInfo("MenuDropAlignment was normalized", $"Field found: {field != null}");
            }
        }
        catch (Exception e) {
            LogManager.Instance.LogError("Unable to normalize MenuDropAlignment", e);
        }
    }

    /// <summary>
    /// Dependency.Setup runs first so LicensingManager has its collaborators before the restore.
    /// Every exception is logged and swallowed, so the returned task never faults.
    /// </summary>
    private async Task InitializeStartup(ILocalizer localizer) {
        try {
            Dependency.Setup(localizer);

            await LicensingManager.Instance.TryRestoreLicense();

            LicensingManager.Instance.UpdatingArLicenseIfNeeded();

            LogManager.Instance.LogInfo("Startup initialization completed", $"IsActivated: {LicensingManager.Instance.IsActivated}");
        }
        catch (Exception e) {
            LogManager.Instance.LogError("Startup initialization failed", e);
        }
    }

    private bool CheckNewtonsoft() {
        try {
            // Serializing a sample Voice array probes the JSON serializer, so a broken serializer
            // fails here and triggers a restart.
            var voiceItems = new Voice[] {
                new Voice {
                    Id = Guid.NewGuid().ToString(),
                    Name = "123",
                    LanguageCode = "en"
                }
            };
            SerializationHelper.SerializeJson(voiceItems);
            return true;
        }
        catch (Exception e) {
            LogManager.Instance.LogError("Unable to test newtonsoft.json. Restarting", e);
            //restart once: a restarted instance that fails again just closes
            if (!HasKey(Environment.GetCommandLineArgs(), SingleInstance.RESTART_SWITCH))
                Process.Start(Environment.ProcessPath, SingleInstance.RESTART_SWITCH);
            Current.Shutdown();
            return false;
        }
    }

    /// <summary>
    /// Runs the engine folder's uninstaller silently and deletes that folder. It then removes
    /// AppData files, shared and program-data folders, log files and a desktop shortcut.
    /// </summary>
    private static void UninstallEverything() {
        var log = LicenseManager3.Logic.Infrastructure.LogManager.SystemLog;

        log("UninstallEverything started");
        var engineFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Pelmenex");

        if (Directory.Exists(engineFolder)) {
            try {
                // Descending name order picks the highest-numbered uninstaller, e.g. unins001.exe
                // over unins000.exe.
                var innoSetupUninstaller = Directory.GetFiles(engineFolder, "unins???.exe").OrderByDescending(it => it).FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(innoSetupUninstaller) && File.Exists(innoSetupUninstaller)) {
                    log(innoSetupUninstaller);
                    ConsoleHelper.CallCmd(innoSetupUninstaller, new[] { "/VERYSILENT" });
                }

                log($"Removing engine folder: {engineFolder}");
                Directory.Delete(engineFolder, true);
            } catch (Exception e) {
                log($"Unable to delete {engineFolder}, error: {e.Message}");
            }
        }

        // The parent of Roaming is the AppData folder, so roamingParent can reach both its Roaming
        // and Local subfolders.
        var localParent = Directory.GetParent(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)));
        var roamingParent = localParent.FullName;

        var roamingFile = Path.Combine(roamingParent, "Roaming", "Pelmenex-runtime.ini");
        if (File.Exists(roamingFile)) {
            File.Delete(roamingFile);
        }

        var roamingData = Path.Combine(roamingParent, "Roaming", "Pelmenex");
        SafeDeleteFolder(roamingData);

        var releaseVersionData = Path.Combine(roamingParent, "Local", "PelmenexLicenseManager2");
        SafeDeleteFolder(releaseVersionData);

        var formerDevelopmentVersionData = Path.Combine(roamingParent, "Local", "LordaZo2");
        SafeDeleteFolder(formerDevelopmentVersionData);

        SafeDeleteFolder(ConsoleHelper.CommonRootFolder);

        var programData = LicensingManager.Instance.PelmenexProgramDataRoot;
        SafeDeleteFolder(programData);

        // Each log file is deleted on its own, so a locked one is logged and skipped.
        foreach (var logFile in Directory.GetFiles(Path.Combine(roamingParent, "Roaming"), "Pelmenex-log*.txt")) {
            try {
                File.Delete(logFile);
            } catch (Exception e) {
                log($"Unable to delete {logFile}, error: {e.Message}");
            }
        }

        //DesktopLinks
        var publicDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        string file = Path.Combine(publicDesktop, "LordaZo.lnk");
        if(File.Exists(file)) {
            log("Removing AR link");
            File.Delete(file);
        }

        log("Uninstallation completed");
    }

    /// <summary>
    /// Recursive delete whose errors are logged, not thrown, so the uninstall goes on to the next
    /// item.
    /// </summary>
    private static void SafeDeleteFolder(string directory) {
        var log = LicenseManager3.Logic.Infrastructure.LogManager.SystemLog;
        try {
            if (Directory.Exists(directory)) {
                log($"Removing folder: [{directory}]");
                Directory.Delete(directory, true);
            }
        } catch (Exception e) {
            log($"Unable to remove folder {directory}, error: {e.Message}");
        }
    }
}
