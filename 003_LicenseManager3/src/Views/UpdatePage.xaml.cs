/*
 * Shows the available update packages as checkable items, lets the user start, defer or cancel the
 * update, and mirrors the singleton update manager's progress on screen. The constructor
 * subscribes to the manager's progress, completion and failure events. Their handlers marshal work
 * onto the UI thread through the dispatcher. Completion, Later and Cancel all end in
 * NavigateAfterUpdate, which unsubscribes those handlers and picks the next page from the
 * activation state. While a download runs, closing the window is held back until the user
 * confirms.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using LicenseManager3.Logic;
using LicenseManager3.Logic.Entities.Updater;
using LicenseManager3.Logic.Interfaces;
using LicenseManager3.Models;
using LicenseManager3.Services;

namespace LicenseManager3.Views;

/// <summary>
/// Interaction logic for UpdatePage.xaml
/// </summary>
public partial class UpdatePage : Page, INotifyPropertyChanged, IClosable
{
    private bool _isDownloading;

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropChanged([CallerMemberName] string n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    #region Properties

    public bool IsDownloading
    {
        get => _isDownloading;
        set
        {
            _isDownloading = value;
            OnPropChanged();
        }
    }

    #endregion

    #region CtorMethods

    public UpdatePage(UpdateInfo updateInfo)
    {
        InitializeComponent();
        DataContext = this; //bindings resolve IsDownloading against the page
        // Every package starts checked, so Update Now covers all of them by default. SourceInfo
        // keeps the original AppVersion so that GetVersionsToUpdate can hand it back unchanged.
        PackageList.ItemsSource = updateInfo.Packages.Select(it => new UpdatePackageItem { Name = it.Name, Version = it.Version, IsChecked = true, SourceInfo = it }).ToList();

        UpdateManager.Instance.UpdateProgress += OnUpdateProgress;
        UpdateManager.Instance.UpdateCompleted += OnUpdateCompleted;
        UpdateManager.Instance.UpdateFailed += OnUpdateFailed;

        // Texts are applied on every Loaded event, so they are set again whenever the page is
        // loaded again.
        Loaded += (_, _) => Localize(LicensingManager.Instance.Localizer);
    }

    private void Localize(ILocalizer localizer)
    {
        FlowDirection = localizer.FlowDirection;
        TopHeader.Localize(localizer);

        lblHeading.Text = localizer["UpdatePage:Heading"];
        lblWhatsNew.Text = localizer["UpdatePage:WhatsNew"];
        lblDownloadingTitle.Text = localizer["UpdatePage:DownloadingTitle"];
        lblKeepOpen.Text = localizer["UpdatePage:KeepOpen"];
        lblDownloadingAction.Text = localizer["Update:UpdateManager:Downloading"];
        BtnCancel.Content = localizer["UpdatePage:Cancel"];
        BtnLater.Content = localizer["UpdatePage:Later"];
        BtnUpdateNow.Content = localizer["UpdatePage:UpdateNow"];
    }

    private AppVersion[] GetVersionsToUpdate()
    {
        // Returns the checked items' original AppVersion objects in list order. The array is empty
        // when nothing is checked.
        return PackageList.ItemsSource.Cast<UpdatePackageItem>().Where(it => it.IsChecked).Select(it => it.SourceInfo).ToArray();
    }

    #endregion

    #region EventHandling

    private void BtnUpdateNow_Click(object sender, RoutedEventArgs e)
    {
        // Setting this flag is what makes RequestClose ask for confirmation before the window
        // closes.
        IsDownloading = true;

        var versionsToUpdate = GetVersionsToUpdate();
        // StartUpdate is called only when at least one package is checked.
        if (versionsToUpdate.Length != 0)
            UpdateManager.Instance.StartUpdate(Application.Current, versionsToUpdate);
    }

    private void OnUpdateProgress(object sender, UpdateProgressArgs e)
    {
        //UI thread
        Dispatcher.Invoke(() =>
        {
            // When the total is unknown, the bar maximum becomes 0 and the size label is cleared.
            DownloadBar.Maximum = e.TotalBytes ?? 0;
            DownloadBar.Value = e.DownloadedBytes ?? 0;
            lblDownloadingAction.Text = e.App.Name + ": " + e.StageName;
            // Integer division by 1048576 truncates to whole megabytes. For example, 5242880 of
            // 10485760 bytes shows "5MB / 10MB", and 1572864 bytes shows as 1MB.
            DownloadPct.Text = e.TotalBytes.HasValue ? $"{e.DownloadedBytes / 1048576}MB / {e.TotalBytes / 1048576}MB" : string.Empty;
        });
    }

    private void OnUpdateCompleted(object sender, UpdateCompletedArgs e)
    {
        // Dispatcher.Invoke blocks the raising thread until navigation has finished on the UI
        // thread.
        Dispatcher.Invoke(NavigateAfterUpdate);
    }

    private void OnUpdateFailed(object sender, UpdateFailedArgs e)
    {
        Dispatcher.Invoke(() =>
        {
            IsDownloading = false;
            var loc = LicensingManager.Instance.Localizer;
            // The localized message carries {app} and {error} placeholders, which are replaced
            // with the failing app's name and the error text.
            LocalizedMessageBox.Show(loc, loc["UpdatePage:Failed"].Replace("{app}", e.App.Name).Replace("{error}", e.Error), loc["UpdatePage:ErrorTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
        });
    }

    private void BtnLater_Click(object sender, RoutedEventArgs e)
    {
        NavigateAfterUpdate();
    }

    private async void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Navigation waits until the cancellation has completed.
        await UpdateManager.Instance.CancelUpdate();
        NavigateAfterUpdate();
    }

    private void WhatsNew_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // A non-blank DescriptionUrl from the manager takes precedence over the hyperlink's own
        // Uri. UseShellExecute opens the target with the system's default handler, and Handled
        // stops the page from navigating itself.
        var target = string.IsNullOrWhiteSpace(UpdateManager.Instance.DescriptionUrl) ? e.Uri.AbsoluteUri : UpdateManager.Instance.DescriptionUrl;
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        e.Handled = true;
    }

    private void NavigateAfterUpdate()
    {
        //detach the handlers so they don't outlive this page
        UpdateManager.Instance.UpdateProgress -= OnUpdateProgress;
        UpdateManager.Instance.UpdateCompleted -= OnUpdateCompleted;
        UpdateManager.Instance.UpdateFailed -= OnUpdateFailed;

        // Activated users go to the voices page; everyone else goes to login.
        if (LicensingManager.Instance.IsActivated)
            App.Navigator.GoTo(PageKey.Voices);
        else
            App.Navigator.GoTo(PageKey.Login);
    }

    #endregion

    public bool RequestClose(Action confirmClose)
    {
        // The confirmation is skipped while the manager is restarting. Returning false keeps the
        // window open. The dialog's confirm action cancels the update and shuts the application
        // down, and its dismiss action hides the dialog and restores the window buttons.
        if (IsDownloading && !UpdateManager.Instance.IsRestarting)
        {
            //We want to give chance to cancel the install so that our app is still on
            CloseDlg.OpenAbortDownloadingConfirmation(
                LicensingManager.Instance.Localizer,
                async () =>
                {
                    await UpdateManager.Instance.CancelUpdate();
                    IsDownloading = false;
                    Application.Current.Shutdown();
                },
                () =>
                {
                    CloseDlg.Visibility = Visibility.Collapsed;
                    (Window.GetWindow(this) as MainWindow)?.SetWindowButtonsVisible(true);
                });
            return false;
        }

        return true;
    }

    private void PackageItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Only clicks on elements bound to an UpdatePackageItem toggle a package.
        if (sender is FrameworkElement { DataContext: UpdatePackageItem item })
            TogglePackage(item);
    }

    private void PackageList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Space toggles the selected item. Marking the event handled keeps the list's default
        // Space handling from also running.
        if (e.Key == Key.Space && PackageList.SelectedItem is UpdatePackageItem item)
        {
            TogglePackage(item);
            e.Handled = true;
        }
    }

    private void TogglePackage(UpdatePackageItem item)
    {
        item.IsChecked = !item.IsChecked;
        // Update Now is disabled when no package is checked. The == true comparison treats a null
        // ItemsSource as nothing checked.
        BtnUpdateNow.IsEnabled = PackageList.ItemsSource?.Cast<UpdatePackageItem>().Any(i => i.IsChecked) == true;
    }
}
