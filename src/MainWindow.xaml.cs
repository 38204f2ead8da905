/*
 * Drives the main window: sign-in and sign-out against a password-grant token endpoint, display of
 * the signed-in pharmacy, language switching, log upload and in-place updates through Velopack.
 * The constructor shows a loading overlay and calls ValidateToken. ValidateToken uses the stored
 * token to choose between the signed-in view and a prefilled login form, then closes the overlay.
 * Update state lives in static Versioning fields: newVersionUpdate caches the last update found,
 * and isCheckingForUpdates makes the periodic check return early while a manual install runs. Each
 * network call creates its own HttpClient and builds its URL by appending a path to a configured
 * base address.
 */
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using static zalvimex.eid.reader.Helper;
using System.Net.Http.Headers;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Velopack;
using Velopack.Locators;
using Velopack.Logging;
using System.Net;

namespace zalvimex.eid.reader
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Card view taken from the application resources under the key "card" during construction.
        /// </summary>
        private readonly EidCardView _view;

        /// <summary>
        /// Read from the executing assembly on every access. The version label shows the update
        /// manager's current version instead.
        /// </summary>
        private Version _currentVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        private AppSettings _settings { get; set; }
        /// <summary>
        /// Order matters here. Settings are stored before ValidateToken runs, because its network
        /// calls read the API base addresses. The language handler is attached before Initialize,
        /// so a change raised during initialization reaches it.
        /// </summary>
        public MainWindow(IOptions<AppSettings> settings)
        {
            InitializeComponent();

            // On first run, ValidateToken installs updates before anything else, so the overlay
            // shows the update texts plus a third, quote line.
            if (App._isFirstRun)
            {
                StartLoadingAnimation(Util.LanguageManager.GetString("Updating"),
                    Util.LanguageManager.GetString("UpdateStatus"),
                    Util.LanguageManager.GetString("WatingForUpdate"));
            }
            else
            {
                StartLoadingAnimation(Util.LanguageManager.GetString("Loading"),
                        Util.LanguageManager.GetString("WaitToLoad"));
            }

            _settings = settings.Value;
            // Placeholder text, overwritten below with the update manager's major.minor.patch
            // version.
            VersionLabel.Text = "debug-version";
            _view = (EidCardView)Application.Current.FindResource("card");
            // Not awaited, because the method is async void: it runs up to its first await and
            // then the constructor continues. It stops the loading overlay itself when it
            // finishes.
            ValidateToken();
            Util.LanguageManager.LanguageChanged += OnLanguageChanged;
            Util.LanguageManager.Initialize();

            this.VersionLabel.Text = $"v{Versioning.updateManager.CurrentVersion.Major}.{Versioning.updateManager.CurrentVersion.Minor}.{Versioning.updateManager.CurrentVersion.Patch} \n";
            
            // Timer that periodically checks for new updates
            DispatcherTimer updateTimer = new DispatcherTimer();
            updateTimer.Tick += CheckUpdatesAvailabilityEvent;
            // The interval comes from configuration in seconds; for example, 3600 gives one check
            // per hour. Each tick runs CheckUpdatesAvailability, which prompts only when it finds
            // a new update.
            updateTimer.Interval = new TimeSpan(hours: 0,
                minutes: 0,
                seconds: _settings.ZalvimexUpdateFrequencyCheckSeconds);
            updateTimer.Start();
        
        }


        private void UnCheckedRememberMe(object sender, RoutedEventArgs e)
        {
            // Clears the stored credentials but leaves the remember-me flag as it was last saved.
            Helper.SaveData(string.Empty, Constants.USER_NAME);
            Helper.SaveData(string.Empty, Constants.PWD);
        }

        private void CheckedRememberMe(object sender, RoutedEventArgs e)
        {
            RememberMe();
        }

        private void RememberMe()
        {
            var username = UsernameTextBox.Text;
            var pwd = PasswordBox.Password;
            // Fall back to remembered data
            if (username == string.Empty || pwd == string.Empty)
            {
                username = Helper.ReadData(Constants.USER_NAME);
                pwd = Helper.ReadData(Constants.PWD);
            }
            // If either field is empty, both values are replaced by the stored pair. For example,
            // a typed user name with an empty password saves the old stored user name and
            // password, not the typed name.
            Helper.SaveData(username, Constants.USER_NAME);
            Helper.SaveData(pwd, Constants.PWD);
            // Written from the checkbox state. ValidateToken and the sign-out branch read this
            // flag to decide whether to prefill the form.
            Helper.SaveData(RememberMeCheckBox.IsChecked == true ? Constants.REMEMBER_YES : Constants.REMEMBER_NO, Constants.REMEMBER_ME);
        }

        /// <summary>
        /// Renders the window from the stored token: a present, unexpired token gives the signed-in
        /// view, and anything else shows the login form. It runs from the constructor and again on
        /// every language change, so all texts are set again through LanguageManager.
        /// </summary>
        private async void ValidateToken()
        {
            // check for any new updates
            if (App._isFirstRun)
            {
                await CheckAndInstallUpdates();
            } 
            var tokenModel = await GetExistingTokenModel();

            if (tokenModel != null && !tokenModel.HasExpired())
            {
                string pharmacyName;
                try
                {
                    pharmacyName = await GetPharmacyNameAPI(tokenModel);
                    Helper.SaveData(pharmacyName, Constants.PHARMACY_NAME);
                }
                catch (Exception ex)
                {
                    // Offline: the name saved at the last sign-in is shown.
                    Logger.LogError("ValidateToken: Could not get the pharmacy name", ex);
                    pharmacyName = Helper.ReadData(Constants.PHARMACY_NAME) ?? string.Empty;
                }

                // Each successful validation also uploads the current log file. Upload failures
                // are written to the log, not thrown.
                await Logger.SubmitLogFile();

                TitleLabel.Text = GetWelcomeMessage(pharmacyName);
                SubtitleLabel.Text = Util.LanguageManager.GetString("LoggedIn");
                LoginButton.Content = Util.LanguageManager.GetString("LogOut");
                UsernameTextBox.Visibility = Visibility.Hidden;
                RememberMeCheckBox.Visibility = Visibility.Hidden;
                MinimizeButton.Visibility = Visibility.Visible;
                ErrorMessageTextBlock.Visibility = Visibility.Hidden;
                PasswordBox.Visibility = Visibility.Hidden;
                PasswordLabel.Visibility = Visibility.Hidden;
                UserNameLabel.Visibility = Visibility.Hidden;
            }
            else
            {
                RememberMeCheckBox.IsChecked = (Helper.ReadData(Constants.REMEMBER_ME) == Constants.REMEMBER_YES);
                UsernameTextBox.Text = Helper.ReadData(Constants.USER_NAME);
                PasswordBox.Password = Helper.ReadData(Constants.PWD);
                MinimizeButton.Visibility = Visibility.Hidden;
                LoginButton.Content = Util.LanguageManager.GetString("LoginButton");
            }
            // Cleared after the first pass, so later calls, such as after a language change, skip
            // the update install.
            App._isFirstRun = false;
            // Keeps the overlay visible for 500 ms after validation finishes before hiding it.
            await Task.Delay(500);
            StopLoadingAnimation();

        }

        private string GetPCName()
        {
            // A stored name counts only when it is neither null nor empty; otherwise the Windows
            // machine name is returned.
            if(Helper.ReadData(Constants.PC_NAME) != null && Helper.ReadData(Constants.PC_NAME) != string.Empty)
            {
                return Helper.ReadData(Constants.PC_NAME);
            }
            return Environment.MachineName;
        }

        private string GetWelcomeMessage(string pharmacyName)
        {
            // Double quotes are removed from the name. For example, a stored value of "North" in
            // quotes gives the localized greeting, a space and North.
            return Util.LanguageManager.GetString("WelcomeMessage") + " " + pharmacyName.Replace("\"", "");
        }

        /// <summary>
        /// Only exceptions that escape SubmitLogFile show the failure box. Upload errors it handles
        /// itself are written to the log only.
        /// </summary>
        private async void SendLogs(object sender, RoutedEventArgs e)
        {
            try
            {
                await Logger.SubmitLogFile();
                MessageBox.Show(Util.LanguageManager.GetString("ProblemReportSent") ?? "", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Util.LanguageManager.GetString("ProblemReportFailed") + ": " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ShutDown(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }
        
        /// <summary>
        /// Closes the main window instead of calling Shutdown. Whether the process keeps running
        /// depends on the application's shutdown settings.
        /// </summary>
        private void MinimizeToSystemTray(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.MainWindow.Close();
        }

        private async void OnLanguageChanged(object sender, EventArgs e)
        {
            // Refresh and UpdateLanguage run first, so the texts that ValidateToken sets come from
            // the new language. ValidateToken is not awaited here, but the update check is.
            LanguageLocalizationHelper.Instance.Refresh();

            UpdateLanguage();
            ValidateToken();
            await CheckUpdatesAvailability(false);
        }
        
        private void UpdateLanguage()
        {
            DutchMenuItem.IsChecked = false;
            EnglishMenuItem.IsChecked = false;
            FrenchMenuItem.IsChecked = false;
            // Any language code other than these three leaves all menu items unchecked.
            switch (Util.LanguageManager.CurrentLanguage)
            {
                case "nl":
                    DutchMenuItem.IsChecked = true;
                    break;
                case "en":
                    EnglishMenuItem.IsChecked = true;
                    break;
                case "fr":
                    FrenchMenuItem.IsChecked = true;
                    break;
            }
        }
        
        private void ToDutch(object sender, RoutedEventArgs e)
        {
            Util.LanguageManager.SetLanguage("nl");
        }

        private void ToEnglish(object sender, RoutedEventArgs e)
        {
            Util.LanguageManager.SetLanguage("en");
        }

        private void ToFrench(object sender, RoutedEventArgs e)
        {
            Util.LanguageManager.SetLanguage("fr");
        }

        /// <summary>
        /// The overlay text is chosen by comparing the button caption with the localized login
        /// label. Whether this click logs in or logs out is decided separately, by the stored token
        /// below.
        /// </summary>
        private async void LoginButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (LoginButton.Content.ToString() == Util.LanguageManager.GetString("LoginButton"))
            {
                StartLoadingAnimation(Util.LanguageManager.GetString("LogginIn"),
                        Util.LanguageManager.GetString("VerifyingLogging"));
            }
            else
            {

                StartLoadingAnimation(Util.LanguageManager.GetString("LoggingOut"),
                        Util.LanguageManager.GetString("LoggingOut"));
            }

            // Lets the overlay start before the token is read.
            await Task.Delay(500);

            // Tag marks the button as busy; both branches end by resetting it to null.
            LoginButton.Tag = "Loading";

            var tokenModel = await GetExistingTokenModel();

            // A missing or expired token leads to a login attempt, as ValidateToken shows the form;
            // a valid one takes the logout branch.
            if (tokenModel == null || tokenModel.HasExpired())
            {
                var button = (System.Windows.Controls.Button)sender;
                var username = UsernameTextBox.Text;
                var password = PasswordBox.Password;

                // Disabled during the request so repeated clicks cannot start a second login. It
                // is enabled again whether the login succeeded, failed or threw.
                button.IsEnabled = false;
                try
                {
                    await LoginAsync(username, password);
                }
                catch (Exception ex)
                {
                    // Server unreachable or its answer unreadable.
                    Logger.LogError("LoginButton_Click: Login failed", ex);
                    MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                button.IsEnabled = true;
                // When the box is checked, credentials are saved after the attempt, even a failed
                // one.
                if (RememberMeCheckBox.IsChecked.Value)
                {
                    RememberMe();
                }
            }
            else
            {
                // Saves null in place of the token, then resets the view to the login form. The
                // form is prefilled when the remember-me flag is stored as yes.
                Helper.SaveEncryptedToken(null);
                TitleLabel.Text = Util.LanguageManager.GetString("TitleLabel");
                SubtitleLabel.Text = Util.LanguageManager.GetString("LoginRequired");
                LoginButton.Content = Util.LanguageManager.GetString("LoginButton");
                UsernameTextBox.Visibility = Visibility.Visible;
                ErrorMessageTextBlock.Visibility = Visibility.Collapsed;
                RememberMeCheckBox.Visibility = Visibility.Visible;
                PasswordBox.Visibility = Visibility.Visible;
                PasswordLabel.Visibility = Visibility.Visible;
                UserNameLabel.Visibility = Visibility.Visible;
                MinimizeButton.Visibility = Visibility.Hidden;
                if (Helper.ReadData(Constants.REMEMBER_ME) == Constants.REMEMBER_YES)
                {
                    RememberMeCheckBox.IsChecked = true;
                    UsernameTextBox.Text = Helper.ReadData(Constants.USER_NAME);
                    PasswordBox.Password = Helper.ReadData(Constants.PWD);
                }
            }
            LoginButton.Tag = null;
            StopLoadingAnimation();
        }

        /// <summary>
        /// Posts a form-encoded password grant to the token endpoint. When a token comes back, it
        /// stores the token, fetches and stores the pharmacy URL and name, uploads the log and
        /// switches to the signed-in view. A response body that is not valid JSON makes Deserialize
        /// throw, and LoginButton_Click reports that error.
        /// </summary>
        private async Task LoginAsync(string username, string password)
        {
            using var client = new HttpClient();
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/x-www-form-urlencoded"));

            var keysValues = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("client_id", "YOUR_CLIENT_ID"),
                new KeyValuePair<string, string>("grant_type", "password"),
                new KeyValuePair<string, string>("username", username),
                new KeyValuePair<string, string>("password", password),
                new KeyValuePair<string, string>("scope", "WebAPI openid profile offline_access")
            };

            var req = new FormUrlEncodedContent(keysValues);
            // Plain string concatenation: ZalvimexCareApi must end with "/" or the path becomes
            // the base plus "connect/token" with no separator.
            var res = await client.PostAsync(new Uri(_settings.ZalvimexCareApi + "connect/token"), req);
            var result = await res.Content.ReadAsStringAsync();

            var tokenObject = System.Text.Json.JsonSerializer.Deserialize<ZalvimexToken>(result);
            
            // A failed login is detected only by the missing access_token; the error body is still
            // deserialized into ZalvimexToken.
            if (tokenObject.access_token == null)
            {
                // Shows the error text and keeps the form; nothing is stored.
                ErrorMessageTextBlock.Visibility = Visibility.Visible;
                MinimizeButton.Visibility = Visibility.Hidden;
            }
            else
            {
                // Stamped with the local time before it is saved.
                tokenObject.created = DateTime.Now;
                // The token is saved before the two dashboard calls. If either call throws, the
                // token stays stored, the error surfaces in LoginButton_Click and the form stays
                // visible.
                Helper.SaveEncryptedToken(tokenObject);
                await SavePharmacyURL(tokenObject);

                // get pharmacy name from dashboard API
                var pharmacyName = await GetPharmacyNameAPI(tokenObject);
                Helper.SaveData(pharmacyName, Constants.PHARMACY_NAME);

                await Logger.SubmitLogFile();

                TitleLabel.Text = GetWelcomeMessage(pharmacyName);
                SubtitleLabel.Text = Util.LanguageManager.GetString("LoggedIn");
                LoginButton.Content = Util.LanguageManager.GetString("LogOut");
                RememberMeCheckBox.Visibility = Visibility.Hidden;
                UsernameTextBox.Visibility = Visibility.Hidden;
                ErrorMessageTextBlock.Visibility = Visibility.Collapsed;
                PasswordBox.Visibility = Visibility.Hidden;
                PasswordLabel.Visibility = Visibility.Hidden;
                UserNameLabel.Visibility = Visibility.Hidden;
                MinimizeButton.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Returns the response body as the name after removing all double quotes and the
        /// surrounding whitespace. For example, a JSON string body "North" becomes North.
        /// </summary>
        private async Task<string> GetPharmacyNameAPI(ZalvimexToken tokenObject)
        {
            using var dashboardClient = new HttpClient
            {
                DefaultRequestHeaders =
                {
                    Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tokenObject.access_token)
                }
            };

            var response = await dashboardClient.GetAsync(new Uri(_settings.ZalvimexDigitalApi + "api/Pharmacy/get-pharmacy-name-authorized"));
            var resultPharmacyName = await response.Content.ReadAsStringAsync();
            resultPharmacyName = resultPharmacyName.Replace("\"", "").Trim();
            return resultPharmacyName;
        }

        /// <summary>
        /// Stores the pharmacy URL response body encrypted with Windows DPAPI under the
        /// current-user scope, so only the same Windows user can decrypt it.
        /// </summary>
        private async Task SavePharmacyURL(ZalvimexToken tokenObject)
        {
            using var dashboardClient = new HttpClient
            {
                DefaultRequestHeaders =
                {
                    Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tokenObject.access_token)
                }
            };

            var response = await dashboardClient.GetAsync(new Uri(_settings.ZalvimexDigitalApi + "api/Pharmacy/get-pharmacy-url-authorized"));
            var result = await response.Content.ReadAsStringAsync();

            var encryptedBytes = ProtectedData.Protect(
             Encoding.UTF8.GetBytes(result),
                            null,                                  // Optional Entropy (additional secret)
                            DataProtectionScope.CurrentUser);        // Encrypt for current user only

            SaveEncryptedData(encryptedBytes, Helper.IsolatedAuthDataStorageFileName);
        }




        /// <summary>
        /// Sets the busy flag before the install, so a timer tick during the install returns early.
        /// CheckAndInstallUpdates clears the flag in its finally block.
        /// </summary>
        private async void CheckForUpdates(object sender, System.Windows.RoutedEventArgs e)
        {
            Versioning.isCheckingForUpdates = true;
            await CheckAndInstallUpdates(true);
        }

        /// <summary>
        /// Slides the login grid up and the overlay down, then starts the overlay's storyboard.
        /// StopLoadingAnimation reverses both slides and stops it. The quote line stays empty
        /// unless a quote is passed.
        /// </summary>
        private void StartLoadingAnimation(string titleLabel, string information, string inspirationQuote = "")
        {
            // Make the loader grid visible to fade in
            this.UpdateInProgressGrid.Visibility = Visibility.Visible;
            this.LoadingTitleLabel.Text = titleLabel;
            this.LoadingInspirationQuoteLabel.Text = inspirationQuote;
            this.LoadingInformationLabel.Text = information;

            var storyboard = (Storyboard)UpdateInProgressGrid.FindResource("LoadingAnimation");
            var showSlideDownStoryboard = (Storyboard)FindResource("SlideDownStoryboard");
            var showSlideUpStoryboard = (Storyboard)FindResource("SlideUpStoryboard");
            showSlideUpStoryboard.Begin(LoginGrid);

            showSlideDownStoryboard.Begin(this.UpdateInProgressGrid);
            storyboard.Begin();
        }

        private void StopLoadingAnimation()
        {

            var storyboard = (Storyboard)UpdateInProgressGrid.FindResource("LoadingAnimation");
            var showSlideDownStoryboard = (Storyboard)FindResource("SlideDownStoryboard");
            var showSlideUpStoryboard = (Storyboard)FindResource("SlideUpStoryboard");
            showSlideDownStoryboard.Begin(LoginGrid);
            showSlideUpStoryboard.Begin(this.UpdateInProgressGrid);
            storyboard.Stop();

            this.UpdateInProgressGrid.Visibility = Visibility.Hidden;
        }

        private async void CheckUpdatesAvailabilityEvent(object sender, EventArgs e)
        {
            await CheckUpdatesAvailability(false);
        }

        /// <summary>
        /// Returns at once while a manual update runs. A cached update is reused without contacting
        /// the server; otherwise the server is queried once. Only a newly found update brings up
        /// the Yes/No prompt, while a cached one only re-enables the button.
        /// </summary>
        private async Task CheckUpdatesAvailability(bool startAnimation)
        {
            try
            {
                Logger.LogInfo($"{nameof(CheckUpdatesAvailability)} Checking for new updates while app is running on version {Versioning.updateManager.CurrentVersion}.");
                if (Versioning.isCheckingForUpdates)
                {
                    return;
                }

                if(Versioning.newVersionUpdate != null)
                {
                    Logger.LogInfo("CheckUpdatesAvailability new version already checked and it exists");

                    this.UpdateButton.IsEnabled = true;
                    ChangeButtonTextAndIcon(Util.LanguageManager.GetString("InstallNewUpdatesLabel"), "Icon/updateAvailable.png");
                    return;
                }
                
                // Caches the result, so later ticks take the cached branch above instead of asking
                // the server again.
                Versioning.newVersionUpdate = await IsUpdateAvailable();

                if (Versioning.newVersionUpdate == null)
                {
                    this.UpdateButton.IsEnabled = false;
                    ChangeButtonTextAndIcon(Util.LanguageManager.GetString("UpToDateLabel"), "Icon/updateOk.png");
                    Logger.LogInfo("CheckUpdatesAvailability application is already up to date");
                    return;
                }

                ChangeButtonTextAndIcon(Util.LanguageManager.GetString("InstallNewUpdatesLabel"), "Icon/updateAvailable.png");

                this.UpdateButton.IsEnabled = true;

                Logger.LogError("CheckUpdatesAvailability new version exists, and asking user if he wants to install");
                var result = MessageBox.Show(Util.LanguageManager.GetString("UpdateAvailableMessage"), Util.LanguageManager.GetString("UpdateAvailableTitle"), MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (result == MessageBoxResult.Yes)
                {
                    Logger.LogError("CheckUpdatesAvailability User clicked Yes");

                    await CheckAndInstallUpdates(true);
                }
                else
                {
                    Logger.LogError("CheckUpdatesAvailability User clicked No");

                }
                
            }
            catch(Exception ex)
            {
                Logger.LogError("CheckUpdatesAvailability Exception occured while checking for updates", ex);
                // On any exception, the button shows fixed text that does not follow the selected
                // language.
                ChangeButtonTextAndIcon("Netwerk probleem", "Icon/updateAvailable.png");
            }


        }

        /// <summary>
        /// Shows the update overlay, then downloads and applies an update if one is found. With
        /// forceUpdate false and an update already cached, it returns without installing; with
        /// forceUpdate true, it always queries again. The finally block hides the overlay and
        /// clears isCheckingForUpdates on every path.
        /// </summary>
        private async Task CheckAndInstallUpdates(bool forceUpdate = false)
        {
            try
            {
                StartLoadingAnimation("Aan het updaten...",
                    "Je Zalvimex eID-applicatie wordt nu bijgewerkt en zal automatisch sluiten, installeren en opnieuw opstarten – er is geen actie van jou vereist.",
                    "🔄 Een update vraagt geduld – even wachten, en alles werkt weer! 🔄");

                await Task.Delay(500);

                if (Versioning.newVersionUpdate != null && forceUpdate == false)
                {
                    return;
                }

                Versioning.newVersionUpdate = await IsUpdateAvailable();
                if (Versioning.newVersionUpdate != null)
                {
                    await DownloadAndInstallNewUpdate(Versioning.newVersionUpdate);
                }

                return;
                
            }
            catch (Exception ex)
            {
                // Any failure, including one from download or apply, is shown in a message box and
                // is not logged.
                MessageBox.Show("Neem alstublieft contact op met de support van Zalvimex Health en voeg deze foutmelding toe: \n" + ex.Message, "Er is een fout opgetreden tijdens het controleren op nieuwe updates.", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                StopLoadingAnimation();
                Versioning.isCheckingForUpdates = false;
            }

        }

        /// <summary>
        /// Downloads the given release through the Velopack update manager, then applies it and
        /// restarts the application.
        /// </summary>
        private async Task DownloadAndInstallNewUpdate(UpdateInfo newVersion)
        {
            await Versioning.updateManager.DownloadUpdatesAsync(newVersion);
            Versioning.updateManager.ApplyUpdatesAndRestart(newVersion);
        }

        /// <summary>
        /// Also writes the result into Versioning.newVersionUpdate. Callers treat a null result as
        /// no newer release, meaning up to date.
        /// </summary>
        private async Task<UpdateInfo> IsUpdateAvailable()
        {
            Versioning.newVersionUpdate = await Versioning.updateManager.CheckForUpdatesAsync();
            return Versioning.newVersionUpdate;
        }

        // Helper method to update button content
        private void ChangeButtonTextAndIcon(string newText, string newIconPath)
        {
            // Changes the button only when its content is a StackPanel. The first Image gets the
            // relative icon path and the first TextBlock gets the text; either one may be missing.
            if (UpdateButton.Content is StackPanel stackPanel)
            {
                var image = stackPanel.Children.OfType<Image>().FirstOrDefault();
                var textBlock = stackPanel.Children.OfType<TextBlock>().FirstOrDefault();

                if (image != null)
                {
                    var bitmap = new System.Windows.Media.Imaging.BitmapImage(new Uri(newIconPath, UriKind.Relative));
                    image.Source = bitmap;
                }

                if (textBlock != null)
                {
                    textBlock.Text = newText;
                }
            }
        }

    }
    
    }
