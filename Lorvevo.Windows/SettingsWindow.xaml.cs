/*
 * Keeps one settings window whose frame switches between login, onboarding, registration,
 * account-created, tabbed settings, manual upload and download pages. Stored settings decide the
 * route: an empty "session_id" sends every settings, upload or download request to the login page,
 * and a missing "onboarding_shown" sends a fresh login to onboarding. Every navigation sits in a
 * try/catch that logs to analytics, so a failure leaves the frame on its current page. Moving or
 * deactivating the window is broadcast through the messenger so other parts of the app can
 * react.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Lorvevo.Desktop.Resources;
using Lorvevo.Models;
using Lorvevo.Models.Database;
using Lorvevo.Windows.Pages;
using Lorvevo.Windows.ViewModels;
using Xamarin.Forms;
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Desktop.Messages;

namespace Lorvevo.Windows;

/// <summary>
/// Interaction logic for SettingsWindow.xaml
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Backing field for Instance; only ClearInstance sets it back to null.
    /// </summary>
    private static SettingsWindow _instance;

    public enum SettingsTab { Backup, Manual, Settings, Account, None }

    /// <summary>
    /// Builds the window on the first read and returns that same window until ClearInstance runs,
    /// after which the next read builds a new one.
    /// </summary>
    public static SettingsWindow Instance
    {
        get
        {
            if (_instance == null)
                _instance = new SettingsWindow();

            return _instance;
        }
    }

    public static void ClearInstance()
    {
        _instance = null;
    }

    /// <summary>
    /// Through the null-conditional chain, a null frame or a null Source gives false rather than an
    /// exception; true only when the current Source URI contains "LoginPage".
    /// </summary>
    public bool IsShowingLoginPage() => MainFrame?.Source?.OriginalString.Contains("LoginPage") == true;

    /// <summary>
    /// Private, so the window can only be obtained through Instance.
    /// </summary>
    private SettingsWindow()
    {
        InitializeComponent();
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    public void OnLoggedIn()
    {
        try
        {
            // A missing or empty "onboarding_shown" value sends the user to the onboarding page;
            // any non-empty value skips it and builds a new tabbed settings page.
            if (string.IsNullOrEmpty(App.AppSettings.GetValueOrDefault("onboarding_shown", defaultValue: null))) {
                MainFrame.Navigate(new Uri("Pages/OnBoardingPage.xaml", UriKind.RelativeOrAbsolute));
            } else {
                var mainTabbedPage = new MainTabbedPage();
                MainFrame.Navigate(mainTabbedPage);
            }
        }
        catch (Exception ex)
        {
            App.Analytics.LogException("SettingsWindow.OnLoggedIn", ex);
        }
    }

    protected override void OnLocationChanged(EventArgs e)
    {
        base.OnLocationChanged(e);

        WeakReferenceMessenger.Default.Send(new SettingsWindowLocationChangedMessage());
    }

    public void OnAccountCreated(Dictionary<string, string> extraData)
    {
        try
        {
            // The extra data reaches the page's view model before navigation; a DataContext that
            // is not a BaseViewModel makes the cast throw, and the catch logs it.
            var page = new AccountCreatedPage();
            ((BaseViewModel)page.DataContext).SetExtraData(extraData);
            MainFrame.Navigate(page);
        }
        catch (Exception ex)
        {
            App.Analytics.LogException("SettingsWindow.OnAccountCreated", ex);
        }
    }

    public void OnLoggedOut()
    {
        try
        {
            MainFrame.Navigate(new Uri("Pages/LoginPage.xaml", UriKind.RelativeOrAbsolute));
        }
        catch (Exception ex)
        {
            App.Analytics.LogException("SettingsWindow.OnLoggedOut", ex);
        }
    }

    public void OpenSettings(SettingsTab tab = SettingsTab.None)
    {
        try
        {
            // An empty session_id counts as logged out, so the login page is shown instead of
            // settings; the same check guards OpenManualMode and OpenDownloadMode.
            if (string.IsNullOrEmpty(App.AppSettings.GetValueOrDefault("session_id", "")))
            {
                MainFrame.Navigate(new Uri("Pages/LoginPage.xaml", UriKind.RelativeOrAbsolute));
            }
            else
            {
                var mainTabbedPage = new MainTabbedPage();
                // The tab is chosen on the view model before the page is shown; Settings, Account
                // and None select nothing and leave the page's default tab.
                if (tab == SettingsTab.Manual)
                    ((MainTabViewModel)mainTabbedPage.DataContext).OnSelectManualTransfers(false);
                else if (tab == SettingsTab.Backup)
                    ((MainTabViewModel)mainTabbedPage.DataContext).OnSelectBackupPreferences(false);
                MainFrame.Navigate(mainTabbedPage);
            }
        }
        catch (Exception ex)
        {
            App.Analytics.LogException("SettingsWindow.OpenSettings", ex);
        }
    }

    public void OpenManualMode(List<ExplorerUploadRequests> requests = null)
    {
        try
        {
            if (string.IsNullOrEmpty(App.AppSettings.GetValueOrDefault("session_id", "")))
            {
                MainFrame.Navigate(new Uri("Pages/LoginPage.xaml", UriKind.RelativeOrAbsolute));
            }
            else
            {
                var page = new ManualModePage();
                var viewModel = (ManualModeViewModel)page.DataContext;
                // The view model gets the frame's navigation service so it can move the frame
                // itself; the requests, which may be null, are handed over only after Navigate.
                viewModel.SetNavigation(MainFrame.NavigationService);
                MainFrame.Navigate(page);
                viewModel.SetUploadRequests(requests);
            }
        }
        catch (Exception ex)
        {
            App.Analytics.LogException("SettingsWindow.OpenManualMode", ex);
        }
    }

    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);

        // Broadcast whenever the window loses focus.
        WeakReferenceMessenger.Default.Send(new SettingsWindowDeactivatedMessage());
    }

    public void OpenDownloadMode(List<ExplorerUploadRequests> requests = null)
    {
        try
        {
            if (string.IsNullOrEmpty(App.AppSettings.GetValueOrDefault("session_id", "")))
            {
                MainFrame.Navigate(new Uri("Pages/LoginPage.xaml", UriKind.RelativeOrAbsolute));
            }
            else
            {
                // The album picker is set up for download, with folder and multi-selection
                // enabled, before it is shown; SetStartingFolder is fired without awaiting, so
                // loading runs while the page appears.
                var page = new AlbumSelectionPage();
                var viewModel = (AlbumSelectionViewModel)page.DataContext;
                viewModel.SetShowTitleBar(DesktopStrings.album_selection_select_download);
                viewModel.EnableFolderSelection();
                viewModel.EnableMultiSelection();
                viewModel.SetNavigation(MainFrame.NavigationService);
                viewModel.SetStartingFolder(null).SafeFireAndForget();
                viewModel.SetDontCloseOnOk();
                // On confirmation, the chosen albums and source path go to a new downloads page,
                // which replaces the picker in the same frame.
                viewModel.SetSelectedCallback(async (sourcePath, selectedAlbums) => {
                    var manualDownloadsPage = new ManualDownloadsPage();
                    var manualDownloadsVm = (ManualDownloadsViewModel)manualDownloadsPage.DataContext;
                    manualDownloadsVm.SetSelectedAlbums(selectedAlbums);
                    manualDownloadsVm.SetSourcePath(sourcePath);
                    manualDownloadsVm.SetNavigation(MainFrame.NavigationService);
                    MainFrame.Navigate(manualDownloadsPage);
                });
                MainFrame.Navigate(page);
            }
        }
        catch (Exception ex)
        {
            App.Analytics.LogException("SettingsWindow.OpenManualMode", ex);
        }
    }

    public void ShowRegisterPage()
    {
        try
        {
            // Registration needs no session check, unlike the settings, upload and download
            // routes.
            MainFrame.Navigate(new Uri("Pages/RegisterPage.xaml", UriKind.RelativeOrAbsolute));
        }
        catch (Exception ex)
        {
            App.Analytics.LogException("SettingsWindow.ShowRegisterPage", ex);
        }
    }
}
