/*
 * Runs the main WPF window of a VPN client. The constructor creates the VPN, region, auth,
 * public-IP, API, certificate and usage-tracking services, then subscribes to their events and
 * turns them into panel visibility, button state and log text. Login has three stages: name and
 * email, then passcode, then certificate generation, after which the server selection panel is
 * shown. Connect rechecks the usage limit and certificate validity before it hands a config path
 * and a region endpoint to the VPN manager. Service events are moved onto the UI thread with
 * Dispatcher.Invoke. currentAuthStep and the Connect button's enabled state are shared by the
 * login, connection and usage-limit paths.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace PQCvpn
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Acts as the log hub: the certificate, auth and region services forward their log
        /// messages to its AddLog, and its LogAdded event fills the log text box through
        /// OnLogAdded.
        /// </summary>
        private readonly PQCVPNManager vpnManager;
        private readonly RegionService regionService;
        private readonly AuthManager authManager;
        private readonly PublicIPService publicIPService;
        private readonly PQCAPIClient pqcAPIClient;
        private readonly VPNCertificateManager certManager;
        private readonly UsageTrackingManager usageTrackingManager;
        /// <summary>
        /// Replaced as a whole by OnRegionsLoaded. OnConnectionStateChanged reads its Count to
        /// decide whether the region combo box may be enabled.
        /// </summary>
        private List<Region> regions = new List<Region>();
        /// <summary>
        /// Gates the VPN views: OnStatusChanged shows the connected panel, and
        /// OnConnectionStateChanged returns to server selection, only when this is LoggedIn.
        /// </summary>
        private AuthStep currentAuthStep = AuthStep.EnterEmail;
        /// <summary>
        /// Set from the stored "terms_accepted" setting at startup, and after the first successful
        /// validation in SendPasscodeButton_Click, so the setting is written at most once per run.
        /// </summary>
        private bool termsAcceptedPersisted = false;

        /// <summary>
        /// Plain text that ToSButton_Click copies into the terms overlay each time it is opened.
        /// </summary>
        private const string SampleToSContent = @"Terms of Service

1. Acceptance of Terms
By using PQCvpn, you agree to these terms.

2. Service Description
PQCvpn provides secure VPN connections using post-quantum cryptography.

3. User Responsibilities
• Keep your credentials secure
• Do not share your account
• Use the service lawfully

4. Privacy
We do not log your browsing activity. Usage data is stored locally.

5. Limitations
Service availability may vary. We are not liable for connection issues.

Last updated: January 2026";

        /// <summary>
        /// The login stage that decides which panel follows a status or connection change.
        /// </summary>
        private enum AuthStep
        {
            EnterEmail,
            EnterPasscode,
            LoggedIn
        }

        /// <summary>
        /// Creates the services and wires their events before any of them is started, so that early
        /// region, log or status events are not missed.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            vpnManager = new PQCVPNManager();
            regionService = new RegionService();
            authManager = new AuthManager();
            publicIPService = new PublicIPService();
            pqcAPIClient = new PQCAPIClient();
            certManager = new VPNCertificateManager();
            // A shared instance rather than a new one, so it outlives this window. OnClosed
            // detaches the handlers set here.
            usageTrackingManager = UsageTrackingManager.Shared;

            // Each of these handlers wraps its control updates in Dispatcher.Invoke, so the VPN
            // manager may raise them from any thread.
            vpnManager.StatusChanged += OnStatusChanged;
            vpnManager.LogAdded += OnLogAdded;
            vpnManager.ConnectionStateChanged += OnConnectionStateChanged;
            vpnManager.StatsUpdated += OnStatsUpdated;

            regionService.RegionsLoaded += OnRegionsLoaded;
            regionService.ErrorOccurred += OnRegionError;
            // Anonymous forwarders that route service log lines into the VPN manager's log.
            regionService.LogAdded += (s, msg) => vpnManager.AddLog(msg);

            publicIPService.IPFetched += OnPublicIPFetched;

            certManager.LogAdded += (s, msg) => vpnManager.AddLog(msg);
            authManager.LogAdded += (s, msg) => vpnManager.AddLog(msg);

            // Setup usage tracking manager
            usageTrackingManager.PropertyChanged += OnUsageTrackingPropertyChanged;
            // A plain delegate property, not an event, so this assignment replaces any earlier
            // callback. OnClosed sets it back to null.
            usageTrackingManager.OnDisconnectRequired = OnDisconnectRequired;
            usageTrackingManager.LogAdded += OnUsageTrackingLogAdded;

            // Set up callback for VPNManager to get valid access token (with auto-refresh)
            vpnManager.GetAccessToken = async () => await authManager.GetValidAccessTokenAsync();

            // Order matters here: the bundled config is set first, and LoadAuthState may then
            // overwrite ConfigPath with the stored certificate config, so a valid certificate
            // takes precedence.
            SetBuiltInConfigPath();
            LoadAuthState();
            // Not awaited. The list arrives later through RegionsLoaded, or an error through
            // ErrorOccurred.
            regionService.FetchRegionsAsync();

            // Test PQC API connection in background
            TestPQCAPI();

            // Subscribe to usage history changes and restore terms state
            try
            {
                // Any exception from the shared history manager is swallowed here, so the window
                // still opens, just without live history refreshes.
                UsageHistoryManager.Shared.RecordsChanged += OnUsageHistoryChanged;
            }
            catch (Exception) { }

            // Runs after LoadAuthState, which never reads termsAcceptedPersisted, so this order is
            // safe.
            LoadTermsAcceptedState();

            // Closing fires before OnClosed, so the final usage report is sent while the VPN is
            // still connected.
            Closing += OnWindowClosing;
        }

        /// <summary>
        /// Reports usage only when connected with an active session, and blocks the UI thread to do
        /// so. Whatever the outcome, leftover processes are then killed.
        /// </summary>
        private void OnWindowClosing(object? sender, CancelEventArgs e)
        {
            if (vpnManager.IsConnected && usageTrackingManager.IsSessionActive)
            {
                vpnManager.AddLog("App closing - sending final usage report...");

                // Send final usage report synchronously (short timeout so window closes promptly)
                try
                {
                    // Synchronous wait on the token task, because a Closing handler cannot await.
                    var accessToken = authManager.GetValidAccessTokenAsync().GetAwaiter().GetResult();
                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        // Wait returns false when 5 seconds pass without completion. The task is
                        // not cancelled, and closing proceeds either way. A faulted task throws
                        // from Wait and lands in the catch below.
                        var success = usageTrackingManager.EndSessionAsync(accessToken).Wait(TimeSpan.FromSeconds(5));
                        if (success) { vpnManager.AddLog("Final usage report sent successfully"); }
                        else { vpnManager.AddLog("Final usage report timed out after 5 seconds"); }
                    }
                }
                catch (Exception ex) { vpnManager.AddLog($"Failed to send final report: {ex.Message}"); }
            }

            // Kill any orphaned processes
            vpnManager.KillProcessesOnExit();
        }

        /// <summary>
        /// Calls the API client's health check once at startup and logs success or the exception
        /// message. A failure changes no UI state.
        /// </summary>
        private async void TestPQCAPI()
        {
            vpnManager.AddLog("PQC mTLS API connection...");

            try
            {
                await pqcAPIClient.HealthCheckAsync();
                vpnManager.AddLog("PQC mTLS connection successful!");
            }
            catch (Exception ex)
            {
                vpnManager.AddLog($"PQC API Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Looks for Assets\client.pqcvpn beside the executing assembly. If the file is missing,
        /// ConfigPath is left untouched.
        /// </summary>
        private void SetBuiltInConfigPath()
        {
            var exePath = Assembly.GetExecutingAssembly().Location;
            // If the directory is null, an empty string is used instead, so the combined path
            // becomes relative ("Assets\client.pqcvpn") and resolves against the current
            // directory.
            var exeDir = System.IO.Path.GetDirectoryName(exePath) ?? string.Empty;
            var assetsPath = System.IO.Path.Combine(exeDir, "Assets", "client.pqcvpn");

            if (File.Exists(assetsPath))
            {
                vpnManager.ConfigPath = assetsPath;
            }
        }

        /// <summary>
        /// Restores a saved session at startup. With no logged-in user, nothing here runs and the
        /// panels keep their XAML state.
        /// </summary>
        private void LoadAuthState()
        {
            if (authManager.IsLoggedIn && authManager.CurrentUser != null)
            {
                currentAuthStep = AuthStep.LoggedIn;

                // Check certificate validity before enabling Connect button
                var validPath = certManager.GetValidConfigPath();
                // Three outcomes: a valid certificate sets ConfigPath and enables Connect; a
                // stored but invalid one enables Connect so that ConnectButton_Click renews it;
                // with no certificate the button's state is not changed here.
                if (!string.IsNullOrEmpty(validPath))
                {
                    vpnManager.ConfigPath = validPath;
                    ConnectButton.IsEnabled = true;
                    vpnManager.AddLog("Connect button enabled: valid certificate found");
                }
                else if (certManager.HasStoredCertificate)
                {
                    // Certificate expired but valid access token exists - allow connect (will auto-renew)
                    ConnectButton.IsEnabled = true;
                    vpnManager.AddLog("Connect button enabled: certificate expired, will auto-renew on connect");
                }
                else
                {
                    vpnManager.AddLog("Connect button disabled: no stored certificate");
                }

                ShowServerSelectionPanel();
                // Not awaited. FetchUsageDataAsync catches its own exceptions and reports them
                // only to the log.
                FetchUsageDataAsync();
            }
        }

        /// <summary>
        /// Refreshes current usage and then the usage limits with a single token. Nothing is
        /// returned; callers read the outcome from usageTrackingManager properties such as
        /// LimitExceeded.
        /// </summary>
        private async Task FetchUsageDataAsync()
        {
            // Don't fetch if VPN is connected and session is active
            // The session start/end API calls will update usage data
            if (usageTrackingManager.IsSessionActive)
            {
                vpnManager.AddLog("Skipping usage fetch during active session");
                return;
            }

            try
            {
                var accessToken = await authManager.GetValidAccessTokenAsync();
                // A null or empty token stops both fetches and leaves the usage values as they
                // were.
                if (string.IsNullOrEmpty(accessToken))
                {
                    vpnManager.AddLog("No access token available for usage API");
                    return;
                }

                // Fetch current usage
                var (usageSuccess, usageError) = await usageTrackingManager.FetchCurrentUsageAsync(accessToken);
                // A failure that comes with an empty error text is not logged.
                if (!usageSuccess && !string.IsNullOrEmpty(usageError))
                {
                    vpnManager.AddLog($"Failed to fetch current usage: {usageError}");
                }

                // Fetch usage limits
                var (limitsSuccess, limitsError) = await usageTrackingManager.FetchUsageLimitsAsync(accessToken);
                if (!limitsSuccess && !string.IsNullOrEmpty(limitsError))
                {
                    vpnManager.AddLog($"Failed to fetch usage limits: {limitsError}");
                }
            }
            catch (Exception ex)
            {
                vpnManager.AddLog($"Error fetching usage data: {ex.Message}");
            }
        }

        // Menu Handlers
        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            MenuPopup.IsOpen = !MenuPopup.IsOpen;
        }

        /// <summary>
        /// Uses Hidden rather than Collapsed, so each checkmark keeps its layout space and the menu
        /// labels stay aligned. An unknown name hides all four marks.
        /// </summary>
        private void UpdateMenuCheckmarks(string activeMenu)
        {
            MenuHomeCheck.Visibility = activeMenu == "Home" ? Visibility.Visible : Visibility.Hidden;
            MenuLiveUsageCheck.Visibility = activeMenu == "LiveUsage" ? Visibility.Visible : Visibility.Hidden;
            MenuUsageHistoryCheck.Visibility = activeMenu == "UsageHistory" ? Visibility.Visible : Visibility.Hidden;
            MenuLogFileCheck.Visibility = activeMenu == "LogFile" ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Only this handler and BackToHome_Click set MenuTitle. The other menu items leave the
        /// previous title in place.
        /// </summary>
        private void MenuHome_Click(object sender, RoutedEventArgs e)
        {
            MenuPopup.IsOpen = false;
            MenuTitle.Text = "Home";
            UpdateMenuCheckmarks("Home");
            ShowHomePanel();
            // Refresh usage data when going home
            if (authManager.IsLoggedIn)
            {
                // Fire-and-forget, which is acceptable because the method catches its own
                // exceptions.
                _ = FetchUsageDataAsync();
            }
        }

        private void MenuLiveUsage_Click(object sender, RoutedEventArgs e)
        {
            MenuPopup.IsOpen = false;
            UpdateMenuCheckmarks("LiveUsage");
            ShowLiveUsagePanel();
        }

        private void MenuUsageHistory_Click(object sender, RoutedEventArgs e)
        {
            MenuPopup.IsOpen = false;
            UpdateMenuCheckmarks("UsageHistory");
            ShowUsageHistoryPanel();
        }

        private void MenuLogFile_Click(object sender, RoutedEventArgs e)
        {
            MenuPopup.IsOpen = false;
            UpdateMenuCheckmarks("LogFile");
            ShowLogFilePanel();
        }

        /// <summary>
        /// Opens the help page in the default browser through the shell. A launch failure is
        /// ignored.
        /// </summary>
        private void MenuHelp_Click(object sender, RoutedEventArgs e)
        {
            MenuPopup.IsOpen = false;
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://www.vendor.example/docs.html",
                    UseShellExecute = true
                });
            }
            catch (Exception) { }
        }

        private void MenuAbout_Click(object sender, RoutedEventArgs e)
        {
            MenuPopup.IsOpen = false;
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://vendor.example/product.html",
                    UseShellExecute = true
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same as MenuHome_Click, minus closing the popup.
        /// </summary>
        private void BackToHome_Click(object sender, RoutedEventArgs e)
        {
            MenuTitle.Text = "Home";
            UpdateMenuCheckmarks("Home");
            ShowHomePanel();
            // Refresh usage data when going home
            if (authManager.IsLoggedIn)
            {
                _ = FetchUsageDataAsync();
            }
        }

        /// <summary>
        /// The four content panels are mutually exclusive: each Show method makes exactly one
        /// visible. A new panel has to be added to all four.
        /// </summary>
        private void ShowHomePanel()
        {
            HomePanel.Visibility = Visibility.Visible;
            LiveUsagePanel.Visibility = Visibility.Collapsed;
            UsageHistoryPanel.Visibility = Visibility.Collapsed;
            LogFilePanel.Visibility = Visibility.Collapsed;
        }

        private void ShowLiveUsagePanel()
        {
            HomePanel.Visibility = Visibility.Collapsed;
            LiveUsagePanel.Visibility = Visibility.Visible;
            UsageHistoryPanel.Visibility = Visibility.Collapsed;
            LogFilePanel.Visibility = Visibility.Collapsed;
            // Needed because StatsUpdated only refreshes the text values, not which stats elements
            // are visible.
            UpdateStatisticsUI();
        }

        private void ShowUsageHistoryPanel()
        {
            HomePanel.Visibility = Visibility.Collapsed;
            LiveUsagePanel.Visibility = Visibility.Collapsed;
            UsageHistoryPanel.Visibility = Visibility.Visible;
            LogFilePanel.Visibility = Visibility.Collapsed;
            // Rebuilt every time the panel opens, in addition to the rebuilds driven by
            // RecordsChanged.
            RefreshUsageHistoryUI();
        }

        private void ShowLogFilePanel()
        {
            HomePanel.Visibility = Visibility.Collapsed;
            LiveUsagePanel.Visibility = Visibility.Collapsed;
            UsageHistoryPanel.Visibility = Visibility.Collapsed;
            LogFilePanel.Visibility = Visibility.Visible;
        }

        // Auth Event Handlers
        private void SendPasscodeButton_Click(object sender, RoutedEventArgs e)
        {
            string fullName = FullNameTextBox.Text.Trim();
            string email = EmailTextBox.Text.Trim();

            if (string.IsNullOrEmpty(fullName))
            {
                ShowEmailValidation("Please enter your full name");
                FullNameTextBox.Focus();
                return;
            }

            if (!IsValidEmail(email))
            {
                ShowEmailValidation("Please enter a valid email address");
                EmailTextBox.Focus();
                return;
            }

            HideEmailValidation();

            // Accept and persist terms
            if (!termsAcceptedPersisted)
            {
                // Written before the passcode request, so acceptance is stored even if sending
                // then fails.
                UsageHistoryManager.Shared.SaveAppSetting("terms_accepted", "true");
                termsAcceptedPersisted = true;
            }

            authManager.SendPasscode(email, fullName, (success) =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (success)
                    {
                        // These labels are the only source LoginButton_Click uses for the email
                        // and name, so they must be set before the passcode panel appears.
                        PasscodeNameLabel.Text = fullName;
                        PasscodeEmailLabel.Text = email;
                        currentAuthStep = AuthStep.EnterPasscode;
                        ShowPasscodePanel();
                    }
                    else
                    {
                        ShowEmailValidation(authManager.ErrorMessage ?? "Failed to send passcode");
                    }
                });
            });
        }

        /// <summary>
        /// Verifies the passcode, fetches a token and generates a certificate. The button is
        /// disabled across the awaits so a second click cannot start a parallel verification.
        /// Verification failure keeps the user on the passcode panel; certificate failure still
        /// completes login.
        /// </summary>
        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            string passcode = PasscodeTextBox.Text.Trim();
            // Read from the labels set by SendPasscodeButton_Click, not from the email text box.
            string email = PasscodeEmailLabel.Text;
            string name = PasscodeNameLabel.Text;

            if (string.IsNullOrEmpty(passcode))
            {
                ShowPasscodeValidation("Please enter the passcode");
                PasscodeTextBox.Focus();
                return;
            }

            HidePasscodeValidation();
            LoginButton.IsEnabled = false;
            LoginButton.Content = "Verifying...";

            bool success = await authManager.VerifyPasscodeAsync(email, passcode, name);

            if (success)
            {
                // Now get access token for certificate request
                vpnManager.AddLog("Passcode verified. Generating VPN certificate...");
                LoginButton.Content = "Generating certificate...";

                // Requested only after verification succeeds, because certificate signing needs an
                // authenticated token.
                var accessToken = await authManager.GetValidAccessTokenAsync();
                if (string.IsNullOrEmpty(accessToken))
                {
                    ShowPasscodeValidation("Failed to get access token");
                    LoginButton.IsEnabled = true;
                    LoginButton.Content = "Verify passcode";
                    // This early return restores the button itself, because it skips the reset at
                    // the end of the method.
                    return;
                }

                // Generate certificate and sign it
                bool certSuccess = await certManager.GenerateAndSignCertificateAsync(accessToken);

                if (certSuccess)
                {
                    vpnManager.AddLog("VPN certificate generated successfully!");

                    // Update VPN manager config path to point to new certificate files
                    var configPath = certManager.GetValidConfigPath();
                    // If no valid config comes back, ConfigPath and the Connect button are left as
                    // they were.
                    if (!string.IsNullOrEmpty(configPath))
                    {
                        vpnManager.ConfigPath = configPath;
                        ConnectButton.IsEnabled = true;
                        vpnManager.AddLog("Connect button enabled: new certificate generated");
                    }

                    currentAuthStep = AuthStep.LoggedIn;
                    ShowServerSelectionPanel();
                    // Fetch usage data after login
                    _ = FetchUsageDataAsync();
                }
                else
                {
                    // Certificate generation failed, but still login
                    // User can retry certificate generation later
                    ShowPasscodeValidation(certManager.ErrorMessage ?? "Failed to generate certificate");
                    vpnManager.AddLog("Warning: Certificate generation failed. VPN may not work.");
                    currentAuthStep = AuthStep.LoggedIn;
                    ShowServerSelectionPanel();
                    // Fetch usage data after login
                    _ = FetchUsageDataAsync();
                }
            }
            else
            {
                ShowPasscodeValidation(authManager.ErrorMessage ?? "Invalid passcode");
            }

            // Reached after both the success and the rejected-passcode branches, restoring the
            // button label and state.
            LoginButton.IsEnabled = true;
            LoginButton.Content = "Verify passcode";
        }

        /// <summary>
        /// Keeps the entered name and email but drops the passcode, so resending only needs the
        /// terms box ticked again.
        /// </summary>
        private void BackToEmailButton_Click(object sender, RoutedEventArgs e)
        {
            currentAuthStep = AuthStep.EnterEmail;
            PasscodeTextBox.Clear();
            HidePasscodeValidation();
            ShowEmailPanel();
        }

        /// <summary>
        /// Disconnects if needed, then clears the stored certificate and the auth state before
        /// resetting the login fields. ConnectButton.IsEnabled is not changed here, but the server
        /// panel that holds it is hidden by ShowEmailPanel.
        /// </summary>
        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            vpnManager.AddLog("Logging out...");

            if (vpnManager.IsConnected)
            {
                vpnManager.Disconnect();
            }

            // Clear stored certificate before logout
            certManager.ClearStoredCertificate();

            authManager.Logout();
            currentAuthStep = AuthStep.EnterEmail;

            FullNameTextBox.Clear();
            EmailTextBox.Clear();
            PasscodeTextBox.Clear();
            HideEmailValidation();
            HidePasscodeValidation();

            LogoutButton.Visibility = Visibility.Collapsed;
            ShowEmailPanel();

            vpnManager.AddLog("Logout complete. All credentials cleared.");
        }

        // Panel Visibility
        private void ShowEmailPanel()
        {
            EnterEmailPanel.Visibility = Visibility.Visible;
            EnterPasscodePanel.Visibility = Visibility.Collapsed;
            ServerSelectionPanel.Visibility = Visibility.Collapsed;
            ConnectedPanel.Visibility = Visibility.Collapsed;

            // Show terms checkbox, disable button until checked
            TermsCheckboxPanel.Visibility = Visibility.Visible;
            TermsCheckbox.IsChecked = false;
            SendPasscodeButton.IsEnabled = false;

            HideEmailValidation();
        }

        private void ShowPasscodePanel()
        {
            EnterEmailPanel.Visibility = Visibility.Collapsed;
            EnterPasscodePanel.Visibility = Visibility.Visible;
            ServerSelectionPanel.Visibility = Visibility.Collapsed;
            ConnectedPanel.Visibility = Visibility.Collapsed;
        }

        private void ShowServerSelectionPanel()
        {
            EnterEmailPanel.Visibility = Visibility.Collapsed;
            EnterPasscodePanel.Visibility = Visibility.Collapsed;
            ServerSelectionPanel.Visibility = Visibility.Visible;
            ConnectedPanel.Visibility = Visibility.Collapsed;

            LogoutButton.Visibility = Visibility.Visible;
            // Logout is allowed only while disconnected. ShowConnectedPanel and
            // OnConnectionStateChanged keep this in step.
            LogoutButton.IsEnabled = !vpnManager.IsConnected;

            // Falls back to "User" and an empty email when no current user is loaded.
            WelcomeText.Text = authManager.CurrentUser?.Name ?? "User";
            WelcomeEmailText.Text = authManager.CurrentUser?.Email ?? "";
        }

        /// <summary>
        /// Switches to the connected view and starts the public IP lookup. With no selected region,
        /// ConnectedToText keeps whatever it last showed.
        /// </summary>
        private void ShowConnectedPanel()
        {
            EnterEmailPanel.Visibility = Visibility.Collapsed;
            EnterPasscodePanel.Visibility = Visibility.Collapsed;
            ServerSelectionPanel.Visibility = Visibility.Collapsed;
            ConnectedPanel.Visibility = Visibility.Visible;

            // Keep logout button visible but disabled while connected
            LogoutButton.Visibility = Visibility.Visible;
            LogoutButton.IsEnabled = false;

            ConnectedWelcomeText.Text = authManager.CurrentUser?.Name ?? "User";
            ConnectedEmailText.Text = authManager.CurrentUser?.Email ?? "";

            if (RegionComboBox.SelectedItem is Region selectedRegion)
            {
                ConnectedToText.Text = $"Connected to {selectedRegion.Name}";
            }

            PublicIPText.Text = "Fetching...";
            // Not awaited. OnPublicIPFetched replaces "Fetching..." when the IPFetched event
            // arrives.
            publicIPService.FetchPublicIPAsync(3000);
        }

        // Validation
        private void ShowEmailValidation(string message)
        {
            EmailValidationMessage.Text = message;
            EmailValidationMessage.Visibility = Visibility.Visible;
        }

        private void HideEmailValidation()
        {
            EmailValidationMessage.Visibility = Visibility.Collapsed;
        }

        private void ShowPasscodeValidation(string message)
        {
            PasscodeValidationMessage.Text = message;
            PasscodeValidationMessage.Visibility = Visibility.Visible;
        }

        private void HidePasscodeValidation()
        {
            PasscodeValidationMessage.Visibility = Visibility.Collapsed;
        }

        private bool IsValidEmail(string email)
        {
            if (string.IsNullOrEmpty(email)) return false;
            var regex = new System.Text.RegularExpressions.Regex(@"^[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}$");
            return regex.IsMatch(email);
        }

        // VPN Event Handlers
        private void OnRegionsLoaded(object? sender, List<Region> loadedRegions)
        {
            Dispatcher.Invoke(() =>
            {
                regions = loadedRegions;
                RegionComboBox.ItemsSource = regions;
                // Enabled here even if a connection is up. The next OnConnectionStateChanged
                // applies the connected rule again.
                RegionComboBox.IsEnabled = true;
                if (regions.Count > 0)
                {
                    RegionComboBox.SelectedIndex = 0;
                }
            });
        }

        private void OnRegionError(object? sender, string errorMessage)
        {
            Dispatcher.Invoke(() =>
            {
                // Silently fail - region list is optional
            });
        }

        private void RegionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Certificate is generated at login, not on region selection
        }

        /// <summary>
        /// Gate order: the cached limit, then refreshed usage, then the limit again, then the
        /// certificate (renewed if invalid), then the config path, and finally Connect with the
        /// selected region. Each early return logs its reason. The renewal and missing-config
        /// returns also re-enable the button so the user can retry.
        /// </summary>
        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // Check usage limit first
            if (usageTrackingManager.LimitExceeded)
            {
                vpnManager.AddLog("Usage limit exceeded. Cannot connect.");
                return;
            }

            // Fetch latest usage data before connecting
            await FetchUsageDataAsync();

            // Check again after fetching (in case limit was exceeded since last check)
            if (usageTrackingManager.LimitExceeded)
            {
                vpnManager.AddLog("Usage limit exceeded. Cannot connect.");
                // Called directly so the limit panel and the disabled Connect button appear,
                // whatever property events have already been handled.
                UpdateLimitExceededUI();
                return;
            }

            // Ensure we have a valid certificate
            if (!certManager.IsCertificateValid)
            {
                vpnManager.AddLog("Certificate expired or not found. Renewing...");

                // Disable Connect button while renewing certificate
                ConnectButton.IsEnabled = false;
                vpnManager.AddLog("Connect button disabled: renewing certificate");
                ConnectButton.Content = "Renewing certificate...";

                var accessToken = await authManager.GetValidAccessTokenAsync();
                if (string.IsNullOrEmpty(accessToken))
                {
                    vpnManager.AddLog("Failed to get access token. Please login again.");
                    ConnectButton.IsEnabled = true;
                    vpnManager.AddLog("Connect button enabled: token fetch failed, user can retry");
                    ConnectButton.Content = "Connect";
                    return;
                }

                bool certSuccess = await certManager.GenerateAndSignCertificateAsync(accessToken);
                // Reset before the success check, so the label is restored on both outcomes. On
                // success IsEnabled stays false until OnConnectionStateChanged or
                // UpdateLimitExceededUI evaluates it again.
                ConnectButton.Content = "Connect";

                if (!certSuccess)
                {
                    vpnManager.AddLog($"Certificate renewal failed: {certManager.ErrorMessage}");
                    // Re-enable Connect button if renewal failed
                    ConnectButton.IsEnabled = true;
                    vpnManager.AddLog("Connect button enabled: renewal failed, user can retry");
                    return;
                }

                vpnManager.AddLog("Certificate renewed successfully!");
            }

            // Set the config path from certificate manager
            var configPath = certManager.GetValidConfigPath();
            if (string.IsNullOrEmpty(configPath))
            {
                vpnManager.AddLog("No valid config available. Please login again.");
                ConnectButton.IsEnabled = true;
                vpnManager.AddLog("Connect button enabled: no valid config, user can retry");
                return;
            }

            vpnManager.ConfigPath = configPath;

            string? endpoint = null;
            // The endpoint is the region's Ipv4 field, or null when nothing is selected.
            if (RegionComboBox.SelectedItem is Region selectedRegion)
            {
                endpoint = selectedRegion.Ipv4;
            }

            vpnManager.Connect(endpoint);
        }

        private void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            vpnManager.Disconnect();
        }

        private void ClearLogsButton_Click(object sender, RoutedEventArgs e)
        {
            vpnManager.ClearLogs();
            // Clears both the manager's log store and the visible text. The text box is what
            // ExportLogsButton_Click saves.
            LogTextBox.Clear();
        }

        /// <summary>
        /// Sets the status text and the indicator colour by exact string match. For example,
        /// "Connecting..." gives orange, and any unlisted status such as "Disconnected" gives gray.
        /// Only a "Connected" status while logged in switches to the connected panel.
        /// </summary>
        private void OnStatusChanged(object? sender, string status)
        {
            Dispatcher.Invoke(() =>
            {
                StatusText.Text = status;

                StatusIndicator.Fill = status switch
                {
                    "Connected" => new SolidColorBrush(Colors.Green),
                    "Connecting..." or "Disconnecting..." => new SolidColorBrush(Colors.Orange),
                    "Error" => new SolidColorBrush(Colors.Red),
                    _ => new SolidColorBrush(Colors.Gray)
                };

                if (status == "Connected" && currentAuthStep == AuthStep.LoggedIn)
                {
                    ShowConnectedPanel();
                }
            });
        }

        /// <summary>
        /// Appends the line and scrolls to it. Dispatcher.Invoke is synchronous, so the thread
        /// raising LogAdded waits until the line is shown.
        /// </summary>
        private void OnLogAdded(object? sender, string log)
        {
            Dispatcher.Invoke(() =>
            {
                LogTextBox.AppendText(log + Environment.NewLine);
                LogScrollViewer.ScrollToEnd();
            });
        }

        /// <summary>
        /// Recomputes Connect, region and logout enablement after a connect or disconnect. Connect
        /// is enabled when disconnected and either a config path or a stored certificate exists.
        /// For example, disconnected with an empty ConfigPath but a stored certificate gives
        /// enabled. The usage limit is not considered here; ConnectButton_Click checks it on click.
        /// </summary>
        private void OnConnectionStateChanged(object? sender, bool isConnected)
        {
            Dispatcher.Invoke(() =>
            {
                // Check if we have a valid config path or can generate one
                var hasConfig = !string.IsNullOrEmpty(vpnManager.ConfigPath);
                var hasStoredCert = certManager.HasStoredCertificate;
                var canConnect = !isConnected && (hasConfig || hasStoredCert);

                ConnectButton.IsEnabled = canConnect;
                if (isConnected)
                {
                    vpnManager.AddLog("Connect button disabled: VPN is connected");
                }
                else if (canConnect)
                {
                    vpnManager.AddLog("Connect button enabled: VPN disconnected, config/cert available");
                }
                else
                {
                    vpnManager.AddLog($"Connect button disabled: hasConfig={hasConfig}, hasStoredCert={hasStoredCert}");
                }

                // The region can be changed only while disconnected and when at least one region
                // is loaded.
                RegionComboBox.IsEnabled = !isConnected && regions.Count > 0;
                LogoutButton.IsEnabled = !isConnected;

                // Returns from the connected view to server selection after a disconnect, but only
                // for a logged-in user.
                if (!isConnected && currentAuthStep == AuthStep.LoggedIn)
                {
                    ShowServerSelectionPanel();
                }

                // Update statistics UI
                UpdateStatisticsUI();
            });
        }

        private void OnPublicIPFetched(object? sender, string ip)
        {
            Dispatcher.Invoke(() =>
            {
                // An empty or null IP is shown as "Unknown".
                PublicIPText.Text = string.IsNullOrEmpty(ip) ? "Unknown" : ip;
            });
        }

        // Statistics UI Updates
        private void UpdateStatisticsUI()
        {
            bool isConnected = vpnManager.IsConnected && vpnManager.Status == "Connected";

            // Toggle panels
            StatsNotConnected.Visibility = isConnected ? Visibility.Collapsed : Visibility.Visible;
            StatsGrid.Visibility = isConnected ? Visibility.Visible : Visibility.Collapsed;
            StatsLiveIndicator.Visibility = isConnected ? Visibility.Visible : Visibility.Collapsed;
            StatsLiveText.Visibility = isConnected ? Visibility.Visible : Visibility.Collapsed;
            ResetStatsButton.Visibility = isConnected ? Visibility.Visible : Visibility.Collapsed;

            if (isConnected)
            {
                var stats = vpnManager.Stats;
                BytesInText.Text = stats.FormattedBytesIn;
                BytesOutText.Text = stats.FormattedBytesOut;
                // "N0" adds group separators and no decimals, for example 1234567 becomes
                // "1,234,567" in an en-US culture.
                PacketsInText.Text = stats.PacketsIn.ToString("N0");
                PacketsOutText.Text = stats.PacketsOut.ToString("N0");
                // Uses the IP last fetched by publicIPService, not a value from the stats.
                InterfaceNameText.Text = !string.IsNullOrEmpty(publicIPService.PublicIP)
                    ? $"IP: {publicIPService.PublicIP}"
                    : "IP: -";
                ConnectedTimeText.Text = stats.FormattedConnectedTime;
            }
            else
            {
                BytesInText.Text = "0 B";
                BytesOutText.Text = "0 B";
                PacketsInText.Text = "0";
                PacketsOutText.Text = "0";
                InterfaceNameText.Text = "IP: -";
                ConnectedTimeText.Text = "00:00:00";
            }
        }

        /// <summary>
        /// Uses the same live condition as UpdateStatisticsUI, but only refreshes text and takes
        /// values from the event argument instead of vpnManager.Stats. Visibility changes are left
        /// to UpdateStatisticsUI.
        /// </summary>
        private void OnStatsUpdated(object? sender, NetworkStats stats)
        {
            Dispatcher.Invoke(() =>
            {
                if (vpnManager.IsConnected && vpnManager.Status == "Connected")
                {
                    BytesInText.Text = stats.FormattedBytesIn;
                    BytesOutText.Text = stats.FormattedBytesOut;
                    PacketsInText.Text = stats.PacketsIn.ToString("N0");
                    PacketsOutText.Text = stats.PacketsOut.ToString("N0");
                    InterfaceNameText.Text = !string.IsNullOrEmpty(publicIPService.PublicIP)
                        ? $"IP: {publicIPService.PublicIP}"
                        : "IP: -";
                    ConnectedTimeText.Text = stats.FormattedConnectedTime;
                }
            });
        }

        private void ResetStatsButton_Click(object sender, RoutedEventArgs e)
        {
            // The shown figures change on the next StatsUpdated event or panel refresh, not here.
            vpnManager.ResetStats();
        }

        // Usage History UI Updates
        private void OnUsageHistoryChanged(object? sender, EventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                RefreshUsageHistoryUI();
            });
        }

        /// <summary>
        /// Updates the totals, clears the rows and adds one row per record in the order Records
        /// returns them. An empty list gets a single gray placeholder line instead.
        /// </summary>
        private void RefreshUsageHistoryUI()
        {
            var historyManager = UsageHistoryManager.Shared;

            TotalDurationText.Text = historyManager.FormattedTotalDuration;
            TotalUsageText.Text = historyManager.FormattedTotalUsage;

            UsageRecordsPanel.Children.Clear();

            if (historyManager.Records.Count == 0)
            {
                var noRecordsText = new TextBlock
                {
                    Text = "No usage history yet",
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Colors.Gray),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 20, 0, 0)
                };
                UsageRecordsPanel.Children.Add(noRecordsText);
            }
            else
            {
                foreach (var record in historyManager.Records)
                {
                    var recordRow = CreateUsageRecordRow(record);
                    UsageRecordsPanel.Children.Add(recordRow);
                }
            }
        }

        /// <summary>
        /// Builds a two-column row: a star-width left column with date and duration, and an
        /// auto-width right column sized to the byte totals, which get the remaining space after
        /// the left column takes its share.
        /// </summary>
        private Border CreateUsageRecordRow(UsageRecord record)
        {
            var border = new Border
            {
                Background = new SolidColorBrush(Colors.White),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(5, 3, 5, 3),
                Padding = new Thickness(10, 8, 10, 8)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Left side: date and duration
            var leftPanel = new StackPanel();
            var dateText = new TextBlock
            {
                Text = record.FormattedDate,
                FontSize = 12,
                FontWeight = FontWeights.Medium
            };
            var durationText = new TextBlock
            {
                Text = $"Duration: {record.FormattedDuration}",
                FontSize = 11,
                Foreground = new SolidColorBrush(Colors.Gray)
            };
            leftPanel.Children.Add(dateText);
            leftPanel.Children.Add(durationText);
            Grid.SetColumn(leftPanel, 0);

            // Right side: usage data
            var rightPanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
            var dataText = new TextBlock
            {
                Text = record.FormattedTotalBytes,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            var inOutText = new TextBlock
            {
                Text = $"In: {record.FormattedBytesIn} / Out: {record.FormattedBytesOut}",
                FontSize = 10,
                Foreground = new SolidColorBrush(Colors.Gray),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            rightPanel.Children.Add(dataText);
            rightPanel.Children.Add(inOutText);
            Grid.SetColumn(rightPanel, 1);

            grid.Children.Add(leftPanel);
            grid.Children.Add(rightPanel);
            border.Child = grid;

            return border;
        }

        /// <summary>
        /// Writes ExportToCSV's text to a user-chosen file named with the current local timestamp,
        /// for example usage_history_20240102_030405.csv. Write errors are shown in a message box
        /// instead of being thrown.
        /// </summary>
        private void ExportUsageButton_Click(object sender, RoutedEventArgs e)
        {
            var historyManager = UsageHistoryManager.Shared;

            if (historyManager.Records.Count == 0)
            {
                MessageBox.Show("No usage history to export.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Export Usage History",
                Filter = "CSV Files (*.csv)|*.csv",
                FileName = $"usage_history_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var csv = historyManager.ExportToCSV();
                    // WriteAllText replaces any existing file at the chosen path.
                    File.WriteAllText(dialog.FileName, csv);
                    vpnManager.AddLog($"Usage history exported to: {dialog.FileName}");
                    MessageBox.Show("Usage history exported successfully.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to export: {ex.Message}", "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Clears records only after an explicit Yes. Any other answer leaves the history
        /// untouched.
        /// </summary>
        private void ClearUsageButton_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("Are you sure you want to clear all usage history?",
                "Clear Usage History", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                UsageHistoryManager.Shared.ClearAllRecords();
                vpnManager.AddLog("Usage history cleared");
            }
        }

        /// <summary>
        /// Exports what the log text box holds, so lines removed by ClearLogsButton_Click are not
        /// included. Whitespace-only text counts as empty.
        /// </summary>
        private void ExportLogsButton_Click(object sender, RoutedEventArgs e)
        {
            var logs = LogTextBox.Text;
            if (string.IsNullOrWhiteSpace(logs))
            {
                MessageBox.Show("No logs to export.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Export Logs",
                Filter = "Text Files (*.txt)|*.txt",
                FileName = $"pqcvpn_logs_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    File.WriteAllText(dialog.FileName, logs);
                    vpnManager.AddLog($"Logs exported to: {dialog.FileName}");
                    MessageBox.Show("Logs exported successfully.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to export: {ex.Message}", "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        // Usage Tracking UI Update Methods
        private void OnUsageTrackingPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                switch (e.PropertyName)
                {
                    case "LimitExceeded":
                        UpdateLimitExceededUI();
                        break;
                    case "BytesRemaining":
                    case "TimeRemainingSeconds":
                    case "FormattedBytesRemaining":
                    case "FormattedTimeRemaining":
                        UpdateUsageLimitsUI();
                        break;
                    case "ShowDisconnectWarning":
                    case "DisconnectCountdown":
                        UpdateDisconnectWarningUI();
                        break;
                }
            });
        }

        /// <summary>
        /// No dispatching is needed here because AddLog raises LogAdded, and OnLogAdded marshals to
        /// the UI thread.
        /// </summary>
        private void OnUsageTrackingLogAdded(string msg)
        {
            vpnManager.AddLog(msg);
        }

        /// <summary>
        /// Runs Disconnect on the UI thread. The disconnect then reaches this window through
        /// ConnectionStateChanged like any other disconnect.
        /// </summary>
        private void OnDisconnectRequired()
        {
            Dispatcher.Invoke(() =>
            {
                vpnManager.AddLog("Usage limit reached. Disconnecting VPN...");
                vpnManager.Disconnect();
            });
        }

        /// <summary>
        /// Exceeded: disables Connect and swaps the limits panel for the limit message. Not
        /// exceeded: restores the limits panel and applies the same enablement rule as
        /// OnConnectionStateChanged. Both branches log the button state.
        /// </summary>
        private void UpdateLimitExceededUI()
        {
            if (usageTrackingManager.LimitExceeded)
            {
                // Disable Connect button when limit exceeded
                ConnectButton.IsEnabled = false;
                vpnManager.AddLog("Connect button disabled: usage limit exceeded");

                // Show limit exceeded panel
                LimitExceededPanel.Visibility = Visibility.Visible;
                UsageLimitsPanel.Visibility = Visibility.Collapsed;

                if (usageTrackingManager.PeriodEnd.HasValue)
                {
                    // Converted to local time and formatted with "g", the current culture's short
                    // date plus short time.
                    var resetTime = usageTrackingManager.PeriodEnd.Value.ToLocalTime();
                    LimitExceededText.Text = $"Daily limit exceeded.\nResets at {resetTime:g}";
                }
                else
                {
                    LimitExceededText.Text = "Daily limit exceeded.\nPlease try again later.";
                }
            }
            else
            {
                // Hide limit exceeded panel
                LimitExceededPanel.Visibility = Visibility.Collapsed;
                UsageLimitsPanel.Visibility = Visibility.Visible;

                // Re-enable Connect button if VPN is not connected and certificate/config is available
                var hasConfig = !string.IsNullOrEmpty(vpnManager.ConfigPath);
                var hasStoredCert = certManager.HasStoredCertificate;
                var canConnect = !vpnManager.IsConnected && (hasConfig || hasStoredCert);
                ConnectButton.IsEnabled = canConnect;
                if (canConnect)
                {
                    vpnManager.AddLog("Connect button enabled: limit not exceeded");
                }
                else
                {
                    vpnManager.AddLog($"Connect button disabled: isConnected={vpnManager.IsConnected}, hasConfig={hasConfig}, hasStoredCert={hasStoredCert}");
                }
            }
        }

        /// <summary>
        /// Shows or hides the countdown overlay. The text is rebuilt on each ShowDisconnectWarning
        /// or DisconnectCountdown change, so it follows every tick the manager reports.
        /// </summary>
        private void UpdateDisconnectWarningUI()
        {
            if (usageTrackingManager.ShowDisconnectWarning)
            {
                DisconnectWarningOverlay.Visibility = Visibility.Visible;
                DisconnectCountdownText.Text = $"Disconnecting in {usageTrackingManager.DisconnectCountdown} seconds";
            }
            else
            {
                DisconnectWarningOverlay.Visibility = Visibility.Collapsed;
            }
        }

        private void UpdateUsageLimitsUI()
        {
            // For example, BytesRemaining of 0 or less gives "0 B" even if the formatted text says
            // otherwise. Otherwise non-empty text is shown as given. Both the login panel and the
            // connected panel get the same value.
            string displayText = usageTrackingManager.FormattedBytesRemaining;

            // A non-positive remainder shows "0 B". The "--" branch is reached only when the text
            // is empty but bytes are still positive.
            if (string.IsNullOrEmpty(displayText) || usageTrackingManager.BytesRemaining <= 0)
            {
                displayText = usageTrackingManager.BytesRemaining > 0
                    ? "--"
                    : "0 B";
            }

            // Update usage limits display (in login panel)
            BytesRemainingText.Text = displayText;

            // Update connected panel usage display
            ConnectedBytesRemainingText.Text = displayText;
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or the unit reaches TB, then truncates to
        /// two decimals instead of rounding. For example, 1536 gives "1.50 KB", 1023 gives "1023
        /// B", and 1048575 gives "1023.99 KB" rather than "1024.00 KB". Negative input skips the
        /// loop and prints as bytes. The decimal separator follows the current culture.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            double truncated = Math.Truncate(len * 100) / 100;
            if (order == 0)
                return $"{(int)len} {sizes[order]}";
            return $"{truncated:F2} {sizes[order]}";
        }

        // ToS Modal Handlers
        private void ToSButton_Click(object sender, RoutedEventArgs e)
        {
            // Re-assigned on every open, so the text box always starts from the fixed terms text.
            ToSContentText.Text = SampleToSContent;
            ToSOverlay.Visibility = Visibility.Visible;
        }

        private void CloseToSButton_Click(object sender, RoutedEventArgs e)
        {
            ToSOverlay.Visibility = Visibility.Collapsed;
        }

        private void ToSOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // OriginalSource is the element actually clicked, so only clicks on the dimmed
            // backdrop close the overlay, not clicks inside its content.
            if (e.OriginalSource == ToSOverlay)
                ToSOverlay.Visibility = Visibility.Collapsed;
        }

        private void LoadTermsAcceptedState()
        {
            // Only the exact string "true" counts. Null or any other value leaves
            // termsAcceptedPersisted false.
            var accepted = UsageHistoryManager.Shared.LoadAppSetting("terms_accepted");
            if (accepted == "true")
            {
                termsAcceptedPersisted = true;
            }
        }

        private void TermsCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, so comparing with true keeps Send disabled for both unchecked
            // and indeterminate.
            bool canSendPasscode = TermsCheckbox.IsChecked == true;
            SendPasscodeButton.IsEnabled = canSendPasscode;
        }

        private void TermsLink_Click(object sender, MouseButtonEventArgs e)
        {
            // UseShellExecute = true hands the URL to the system's default handler, normally the
            // browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://vendor.example/terms.html#vpn-terms",
                UseShellExecute = true
            });
        }

        private void BrariZoLink_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://vendor.example",
                UseShellExecute = true
            });
        }

        private void DonationLink_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://www.paypal.com/donate/?hosted_button_id=YOUR_PAYPAL_BUTTON_ID",
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Disconnects a connection that is still open, then detaches the named handlers so the
        /// services, above all the shared usage manager, stop calling into the closed window.
        /// Errors while detaching from the shared managers are swallowed.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (vpnManager.IsConnected)
            {
                vpnManager.Disconnect();
            }

            vpnManager.StatusChanged -= OnStatusChanged;
            vpnManager.LogAdded -= OnLogAdded;
            vpnManager.ConnectionStateChanged -= OnConnectionStateChanged;
            vpnManager.StatsUpdated -= OnStatsUpdated;

            regionService.RegionsLoaded -= OnRegionsLoaded;
            regionService.ErrorOccurred -= OnRegionError;

            publicIPService.IPFetched -= OnPublicIPFetched;

            try
            {
                UsageHistoryManager.Shared.RecordsChanged -= OnUsageHistoryChanged;
            }
            catch { }

            try
            {
                usageTrackingManager.PropertyChanged -= OnUsageTrackingPropertyChanged;
                usageTrackingManager.LogAdded -= OnUsageTrackingLogAdded;
                // Clearing the delegate stops the shared manager from asking this closed window to
                // disconnect.
                usageTrackingManager.OnDisconnectRequired = null;
            }
            catch { }

            base.OnClosed(e);
        }
    }
}
