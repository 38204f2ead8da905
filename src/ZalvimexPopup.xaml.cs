/*
 * Drives the card-reader popup, which reads a Belgian eID card, caches its data as a patient and
 * sends it to the care API to open the patient's profile in a browser. The constructor starts
 * listening on the user-scope card readers. Each card insert runs ReadEidCardData, which fills the
 * shared EidCardView and App._patientModel, loads notifications and then shows or hides the
 * profile button and the login prompt. Card removal restarts CardCacheTimerService._timer, and
 * Window_Loaded clears the cached identity once that timer passes its limit before it reads the
 * token. The restart and shutdown handlers end the process, and exit code 100 starts a new copy.
 */
using CommunityToolkit.Mvvm.Messaging;
using Egelke.Eid.Client;
using Egelke.Eid.Client.Model;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using zalvimex.eid.reader.Models;
using zalvimex.eid.reader.Services;
using zalvimex.eid.reader.Util;
using zalvimex.eid.reader.Viewmodels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;


namespace zalvimex.eid.reader
{
    /// <summary>
    /// Interaction logic for ZalvimexPopup.xaml
    /// </summary>
    public partial class ZalvimexPopup : UserControl
    {
        /// <summary>
        /// Comes from the application's "card" resource, not built here; the constructor,
        /// ReadEidCardData, OpenPatientProfile, Window_Loaded and
        /// ClearIdentityDataIfTimerHasReachedLimit all read or replace its Identity, Address and
        /// picture.
        /// </summary>
        private EidCardView view;

        /// <summary>
        /// Set once in the constructor; ReadEidCardData lists cards through it and stops with the
        /// error label when it is null.
        /// </summary>
        private Readers readers;

        public static Task _taskToRemoveData;

        /// Patient View Models
        private readonly PatientNotificationViewModel _patientNotificationViewModel;

        /// <summary>
        /// Built separately from the DataContext view model, so its notifications are loaded and
        /// cleared only through explicit calls in ReadEidCardData and
        /// ClearIdentityDataIfTimerHasReachedLimit.
        /// </summary>
        private readonly NotifyIconViewModel _notifyIconViewModel;

        /// Dependency Properties
        public static readonly DependencyProperty ClickCountProperty =
            DependencyProperty.Register("ClickCount",
                typeof(int),
                typeof(ZalvimexPopup),
                new FrameworkPropertyMetadata(0));

        /// <summary>
        /// CLR wrapper over ClickCountProperty, so the value lives in the dependency property
        /// system with a default of 0.
        /// </summary>
        public int ClickCount
        {
            get
            {
                return (int)GetValue(ClickCountProperty);
            }
            set
            {
                SetValue(ClickCountProperty, value);
            }
        }

        /// <summary>
        /// Registered with " - " as its default, so a binding shows a dash until a name is set.
        /// </summary>
        public static readonly DependencyProperty FirstNameProperty =
            DependencyProperty.Register("FirstName",
                typeof(string),
                typeof(ZalvimexPopup),
                new FrameworkPropertyMetadata(" - "));

        public string FirstName
        {
            get
            {
                return (string)GetValue(FirstNameProperty);
            }
            set
            {
                SetValue(FirstNameProperty, value);
            }
        }

        /// AppSettings reference
        private AppSettings _settings { get; set; }

        /// ZalvimexToken Model that holds returned access token
        private ZalvimexToken _zalvimexToken { get; set; }

        /// <summary>
        /// Registered the same way as FirstNameProperty, with " - " as its default.
        /// </summary>
        public static readonly DependencyProperty LastNameProperty =
            DependencyProperty.Register("LastName",
                typeof(string),
                typeof(ZalvimexPopup),
                new FrameworkPropertyMetadata(" - "));


        /// Initalizes Zalvimex Popup Card Reader Window
        public ZalvimexPopup(Microsoft.Extensions.Options.IOptions<AppSettings> settings)
        {
            InitializeComponent();
            _settings = settings.Value;
            // Both view models are built from the same settings; only the patient notification
            // view model becomes the DataContext the XAML binds to.
            _patientNotificationViewModel = new PatientNotificationViewModel(new NotificationService(settings), new BrowserService(), settings);
            _notifyIconViewModel = new NotifyIconViewModel(settings);
            DataContext = _patientNotificationViewModel;

            // Removed again in ShutDown, so the static event does not keep calling this popup
            // after shutdown starts.
            LanguageManager.LanguageChanged += OnLanguageChanged;

            // Initialize the card reader

            try
            {
                Logger.LogInfo("ZalvimexPopup: Initializing Components");
                // The cast fails with an exception if the resource is of another type; the catch
                // below logs it and shows it as a tray balloon.
                view = (EidCardView)Application.Current.FindResource("card");

                // Ensure the readers list is initialized
                readers = new Readers(ReaderScope.User);

                // Logs only the object's ToString text; the reader names are logged one by one
                // further down.
                Logger.LogInfo("ZalvimexPopup: Finding Card Readers Device from User " + readers?.ToString());

                if (readers == null)
                {

                    Logger.LogError("ZalvimexPopup: No card reader device found!");

                    ShowMissingCardMessage();

                    return;
                }

                Logger.LogInfo("ZalvimexPopup: Card readers found, start listening now to OnCard_Inserted and OnCard_Removed");

                // An empty list is only logged: construction goes on and listening still starts.
                if (readers.List.Count == 0)
                {
                    Logger.LogError("ZalvimexPopup: Readers inizialised fine, but no card reader device found!");
                }
                else
                {
                    readers.List.ForEach(device => {
                        Logger.LogInfo("ZalvimexPopup: Card Reader Device Found: " + device);
                    });
                }

                // Start listening for cards
                readers.StartListen();
                // Subscribe to card insert/remove events
                readers.CardInsert += OnCard_Inserted;
                // Both handlers are attached after StartListen; removal only restarts the cache
                // timer, while insertion triggers a full read.
                readers.CardRemove += OnCard_Removed;
            }
            catch (Exception ex)
            {
                // Any setup failure ends construction here, so readers can stay null, and
                // ReadEidCardData then shows the error label instead of reading.
                Logger.LogError("ZalvimexPopup: Initializing Card Reader Component Error", ex);
                ((TaskbarIcon)FindResource("NotifyIcon")).ShowBalloonTip("Error", ex.Message, BalloonIcon.Error);
            }
        }

        ///  Opens Patient Profile Button On-Click
        private async void OpenPatientProfile(object sender, RoutedEventArgs eventArg)
        {
            // Mark button as being processed
            ProfileButton.Tag = "Loading";

            // Tag "Loading" marks the button busy, and every exit path below sets it back to null,
            // including the early return and the catch.
            Logger.LogInfo("OpenPatientProfile: Opening patient profile.");

            Logger.LogInfo("OpenPatientProfile: Checking if token exists.");

            // The token is read again on every click instead of using _zalvimexToken, so a sign-in
            // that happens after the popup loaded is picked up here.
            ZalvimexToken tokenObject =
            await Helper.GetExistingTokenModel();

            // With no token the method never touches the card data or the API and only shows a
            // tray warning.
            if (tokenObject != null)
            {

                Logger.LogInfo("OpenPatientProfile: Token exists.");

                try
                {

                    Logger.LogInfo("OpenPatientProfile: Checking if patient data is available.");
                    // A null NationalNr covers both a view that was never filled and one reset to
                    // a new Identity by a clear or a failed read.
                    if (view.Identity?.NationalNr == null)
                    {

                        Logger.LogInfo("OpenPatientProfile: Patient data not found informing user with message box!");
                        // Reset the button's processing state
                        ProfileButton.Tag = null;

                        System.Windows.MessageBox.Show(
                        "Zorg ervoor dat de kaartlezer correct is ingevoegd!",
                        "Geen Patiëntgegevens",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                         );

                        return;
                    }

                    Logger.LogInfo("OpenPatientProfile: Patient data was found.");

                    // Both claims are passed into the default consent; they are read only after
                    // the patient data check has passed.
                    String userId = await
                        Helper.GetUserClaim("sub");

                    String idPharmacy = await
                        Helper.GetUserClaim("id_pharmacy");

                    // Name, birth date and national number are copied from the card view as they
                    // are; only the gender goes through Helper.ToZalvimexEnumGender.
                    PatientDTO patientDTO =
                     new PatientDTO
                     {
                         FirstName = view.Identity.FirstNames,
                         LastName = view.Identity.Surname,
                         Gender = Helper.ToZalvimexEnumGender(view.Identity.Gender),
                         BirthDate = view.Identity.DateOfBirth,
                         PostalCode = view.Address.Zip,
                         NationalId = view.Identity.NationalNr,
                         streetName = view.Address.StreetAndNumber,
                         city = view.Address.Municipality,
                         SourceInformation = "eID",
                         Language = LanguageManager.BackendLanguageValue,
                         Consents = AcceptConsentRequestDTO.CreateDefaultConsentDTO(userId, idPharmacy)
                     };

                    string errorResponseString = String.Empty;

                    //Progess of Add Patient request if successfully
                    HttpResponseMessage response;

                    // A new client is made for each click and carries the bearer token only on its
                    // own default headers.
                    using (var client = new HttpClient())
                    {

                        client.DefaultRequestHeaders.Authorization =
                         new AuthenticationHeaderValue("Bearer", tokenObject.access_token);

                        // ZalvimexCareApi is joined to the path directly, so the setting has to
                        // end with a slash.
                        Logger.LogInfo("OpenPatientProfile: Sending data to backend!");

                        //Post Patient DTO
                        response = await
                        client.PostAsJsonAsync(
                            this._settings.ZalvimexCareApi + "api/Patient/create-patient-from-dto",
                             patientDTO);

                        Logger.LogInfo("OpenPatientProfile: Data was sent! And received Reponse " + response.StatusCode.ToString());

                        Logger.LogInfo("OpenPatientProfile: Reading data!");

                        // The body is read as text before the status is checked, so a failing
                        // response can be logged with its content below.
                        errorResponseString =
                            await response.Content.ReadAsStringAsync();


                    }

                    // Only a success status opens the browser; a 401 shows the session-expired
                    // box, and any other status is just logged with no message to the user.
                    if (response.IsSuccessStatusCode)
                    {

                        // Deserialize JSON response to PatientDTO
                        var createdPatient = await response.Content.ReadFromJsonAsync<PatientDTO>();

                        Logger.LogInfo("OpenPatientProfile: Data was read!");

                        // ZalvimexWebUrl also has to end with a slash. The created patient's Id
                        // goes into the path.
                        var profileUrl = $"{_settings.ZalvimexWebUrl}pharmacist/contacts/{createdPatient.Id}/true";

                        // With a created patient Id of 42, the path after ZalvimexWebUrl is
                        // pharmacist/contacts/42/true.
                        Logger.LogInfo("OpenPatientProfile: Opening browser with url: " + profileUrl);

                        // privateMode false asks the browser service for a normal window rather
                        // than a private one.
                        _patientNotificationViewModel.OpenBrowser(profileUrl, privateMode: false);

                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        // The Dutch message tells the user the session has expired and to log out
                        // and in again; the token is left as it is.
                        Logger.LogError("Status Code is unauthorized. Showing message to user that he is not authorized");
                        System.Windows.MessageBox.Show(
                        "Uw sessie is verlopen. Log uit en log opnieuw in om verder te gaan.",
                        "Sluit dit venster",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                        );
                    }
                    else
                    {
                        // The user sees nothing in this case; the status and body text go only to
                        // the log.
                        Logger.LogError("Error opening patient profile. Status Code " + response.StatusCode.ToString() + " => " + errorResponseString);
                    }

                    // Reset the button's processing state
                    ProfileButton.Tag = null;

                }
                catch (Exception ex)
                {
                    // Covers claim lookups, the HTTP call and JSON reading; the raw exception
                    // message is shown to the user.
                    Logger.LogError("OpenPatientProfile: Error opening patient profile", ex);
                    // Reset the button's processing state
                    ProfileButton.Tag = null;
                    System.Windows.MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                // Reached when Helper.GetExistingTokenModel returns null, which here means nobody
                // is signed in.
                Logger.LogInfo("OpenPatientProfile: Token not found.");

                // Reset the button's processing state
                ProfileButton.Tag = null;

                try
                {

                    // FindResource throws rather than returning null when the key is missing, so
                    // that case ends in the catch below.
                    TaskbarIcon notifyIcon = (TaskbarIcon)this.FindResource("NotifyIcon");

                    if (notifyIcon != null)
                    {
                        notifyIcon.ShowBalloonTip("No Authentication", "Please make sure you have been authenticated first!", BalloonIcon.Warning);
                    }

                }
                catch (Exception e)
                {
                    // Goes to the console, not to Logger, so this failure does not show up in the
                    // application log.
                    Console.WriteLine("Error opening patient profile => {0}", e.Message);
                }
            }


        }

        /// Card Reader Insert Event
        private void OnCard_Inserted(object sender, CardEventArgs e)
        {

            // ReadEidCardData is async void, so this handler returns at its first await and its
            // errors never reach the event's caller.
            Logger
            .LogInfo("ZalvimexPopup: Event Triggered Card Inserted");

            ReadEidCardData();

        }

        /// Card Reader Remove Event
        private async void OnCard_Removed(object sender, string status)
        {

            // The elapsed time logged here is the time since the previous restart, that is since
            // the last removal or since the timer began.
            Logger
            .LogInfo($"{nameof(ZalvimexPopup)}: Event Triggered, Card Removed, CardCacheTimerService timer elapsed total seconds: {CardCacheTimerService._timer.Elapsed.TotalSeconds}");

            // Restarting at removal makes the cache lifetime count from when the card leaves the
            // reader; Window_Loaded compares this elapsed time with the limit.
            CardCacheTimerService._timer.Restart();

            Logger
            .LogInfo("ZalvimexPopup: Restarting the timer of CardCacheTimerService");

            // Completes at once; the handler does no real asynchronous work.
            await Task.CompletedTask;

        }

        /// Reads EID Card
        public async void ReadEidCardData(int retryCount = 0)
        {

            // Called on card insert, from Window_Loaded when no patient data is shown, and by
            // itself on retry; retryCount counts those retries.
            Logger.LogInfo("ZalvimexPopup: Reading eID Card Data");

            try
            {

                // UI changes go through Dispatcher.Invoke so this method can run from any thread,
                // including a card reader event.
                if (readers == null)
                {

                    Logger.LogInfo($"ZalvimexPopup: No card reader was found?");

                    this.Dispatcher.Invoke(() =>
                    {
                        ProfileButton.Visibility = Visibility.Hidden;
                        CardReaderStatusLabel.Visibility = Visibility.Hidden;

                        InsertCardTextLabel.Visibility = Visibility.Hidden;
                        InsertCardErrorTextLabel.Visibility = Visibility.Visible;
                    });



                    return;
                }

                // Takes the first card that is an EidCard; any other card type in the readers is
                // ignored.
                var eidCard = readers.ListCards().Where(c => c is EidCard).FirstOrDefault() as EidCard;
                if (eidCard == null)
                {

                    Logger.LogError($"ZalvimexPopup: EidCard type not found. Patient model");

                    // When a patient is still cached from an earlier read, the current display is
                    // left alone so the cached data stays usable.
                    if (App._patientModel == null)
                    {

                        Logger.LogError($"ZalvimexPopup: Patient data not found or cached");

                        this.Dispatcher.Invoke(() =>
                        {
                            // Checked again inside the dispatcher call because App._patientModel
                            // is static and can change before the delegate runs.
                            if (App._patientModel == null)
                            {
                                ProfileButton.Visibility = Visibility.Hidden;
                                CardReaderStatusLabel.Visibility = Visibility.Hidden;

                                InsertCardTextLabel.Visibility = Visibility.Hidden;
                                InsertCardErrorTextLabel.Text = LanguageManager.GetString("InsertCardTextInstruction");
                                InsertCardErrorTextLabel.Visibility = Visibility.Visible;
                            }


                        });

                    }
                    else
                    {
                        Logger.LogInfo($"ZalvimexPopup: Patient data is found because was cached");
                    }
                  

                    return;
                }

                Logger.LogInfo($"ZalvimexPopup: EidCard was found");

                // Both instruction labels are hidden before reading, so a failure during the read
                // does not leave an older message showing.
                this.Dispatcher.Invoke(() =>
                {
                    InsertCardTextLabel.Visibility = Visibility.Hidden;
                    InsertCardErrorTextLabel.Visibility = Visibility.Hidden;
                });

                Logger.LogInfo($"ZalvimexPopup: Cleaning View Data");

                // The view is emptied before the card is opened, so if reading throws part way, no
                // data from the previous card is left with the new one.
                this.view.ClearPicture();

                //clean previous data
                view.Address = new Address();
                view.Identity = new Identity();

                // The using block disposes the card after picture, address and identity are read,
                // in that order; an exception in any step skips the later ones.
                using (var card = eidCard)
                {
                    Logger.LogInfo($"ZalvimexPopup: Opening eID reader");

                    card.Open();

                    Logger.LogInfo($"ZalvimexPopup: eID oppened");

                    view.UpdatePicture(card.Picture);

                    Logger.LogInfo($"ZalvimexPopup: eID picture read");

                    view.Address = card.Address;

                    Logger.LogInfo($"ZalvimexPopup: eID address read");

                    view.Identity = card.Identity;

                    Logger.LogInfo($"ZalvimexPopup: eID Identity read");
                }

                //Updates patient model with eID data
                Logger.LogInfo($"ZalvimexPopup: Updating Patient Model");

                // This static model is the cache that Window_Loaded's timer check sets to null and
                // that the no-card and error paths test.
                App._patientModel =
                new PatientModel
                {
                    firstName = view.Identity.FirstNames,
                    lastName = view.Identity.Surname,
                    gender = view.Identity.Gender,
                    dob = view.Identity.DateOfBirth,
                    postalCode = view.Address.Zip,
                    nationalId = view.Identity.NationalNr
                };

                Logger.LogInfo($"ZalvimexPopup: Updated Patient Model");

                // Read after the card is closed; the value is parsed as a Guid inside the
                // dispatcher call below.
                String idPharmacy = await
                    Helper.GetUserClaim("id_pharmacy");

                //Load notifications
                this.Dispatcher.Invoke(async () =>
                {

                    // Invoke with an async lambda returns at the first await, so both notification
                    // loads can finish after the visibility update below. Guid.Parse requires the
                    // id_pharmacy claim to be in GUID format. The returned task is not observed, so
                    // a failure is logged here.
                    try
                    {
                        await _notifyIconViewModel.LoadNotificationFromCardReadAsync(view.Identity.NationalNr, Guid.Parse(idPharmacy));

                        await _patientNotificationViewModel.LoadNotificationsAsync(view.Identity.NationalNr, Guid.Parse(idPharmacy));
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("ZalvimexPopup: Loading patient notifications failed", ex);
                    }

                });

                // Runs after the notification loads have been started, not after they finish, so
                // the buttons can show before the notifications arrive.
                this.Dispatcher.Invoke(() =>
                {
                    InsertCardErrorTextLabel.Visibility = Visibility.Hidden;

                    Logger.LogInfo($"ZalvimexPopup: InsertCardErrorTextLabel marked as hidden.");

                    // _zalvimexToken is only set in Window_Loaded, so a card read before the popup
                    // has loaded shows the login prompt instead of the profile button.
                    ProfileButton.Visibility = _zalvimexToken == null ? Visibility.Hidden : Visibility.Visible;

                    // The reader status label always follows the profile button, shown or hidden
                    // together.
                    CardReaderStatusLabel.Visibility = ProfileButton.Visibility;

                    var tokenStatus = _zalvimexToken == null ? "Is Null" : "Is Not Null";

                    Logger
                    .LogInfo($"ZalvimexPopup: ProfileButton visibility is updated and token status {tokenStatus}.");

                    // Works as the reverse of the profile button: with no token the login prompt
                    // shows and the button stays hidden.
                    AskLoginTextLabel.Visibility = _zalvimexToken == null ? Visibility.Visible : Visibility.Hidden;

                    Logger
                    .LogInfo($"ZalvimexPopup: AskLoginTextLabel visibility changed and token status {tokenStatus}.");

                });

            }
            catch (Egelke.Eid.Client.ReaderException rex)
            {
                // Reader errors are logged; only the one "different context" message below is
                // retried, and any other reader error changes nothing on screen.
                Logger.LogError("ZalvimexPopup: ReaderException Exception", rex);

                // Check for the specific error condition:
                // "The card is being accessed from a different context"
                if (rex.Message == "The card is being accessed from a different context" && retryCount < 3)
                {
                    // The message must match exactly; with retryCount 0, 1 and 2 it retries, so
                    // there are at most four attempts, each after a 5 second wait.
                    Logger.LogError("ZalvimexPopup: Since card reader was being accessed by other context, then wait for 5 seconds and retry");

                    // Wait 5 seconds so the other context can finish.
                    System.Threading.Thread.Sleep(5000);

                    // The recursive call is async void and not awaited, so this catch returns
                    // right away while the retry runs on its own.
                    ReadEidCardData(retryCount + 1);
                }
            }
            catch (Exception ex)
            {

                // Any other failure, including a failed claim lookup, lands here after the view
                // may already have been cleared.
                Logger.LogError("ZalvimexPopup: ReadEidCardData encountered general exception", ex);

                this.Dispatcher.Invoke(() =>
                {

                    // The Dutch error text only appears when no patient is cached; with a cached
                    // patient the display is kept and the case is only logged.
                    if (App._patientModel == null)
                    {
                        ProfileButton.Visibility = Visibility.Hidden;
                        CardReaderStatusLabel.Visibility = Visibility.Hidden;

                        InsertCardTextLabel.Visibility = Visibility.Hidden;
                        InsertCardErrorTextLabel.Text = "Er is een onverwacht probleem opgetreden. Controleer of het kaartlezerapparaat is aangesloten en lees de eID-kaart opnieuw in, of neem contact op met Zalvimex Health voor hulp.";
                        InsertCardErrorTextLabel.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        Logger.LogInfo($"ZalvimexPopup: While error was prepared, patient data was collected successfuly");
                    }

                });
            }

        }



        /// Shows Belgian ID Card is missing Message if card is not in
        private void ShowMissingCardMessage()
        {
            try
            {
                // Called from the constructor when readers is null; it logs and shows a tray
                // balloon, and a failed resource lookup is logged as well.
                Logger.LogError("ZalvimexPopup: Belgian ID Card is missing, Please make sure the ID card is correctly inserted");
                ((TaskbarIcon)FindResource("NotifyIcon")).ShowBalloonTip("Belgian ID Card is missing", "Please make sure the ID card is correctly inserted", BalloonIcon.Warning);
            }
            catch (Exception ex)
            {
                Logger.LogError("ZalvimexPopup: ShowMissingCardMessage Exception", ex);
            }
        }

        // Helper function to hash a string using SHA256
        private static string HashString(string input)
        {
            // Hashes the UTF-8 bytes of input with SHA-256 and returns them as lowercase hex.
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(input);
                var hash = sha256.ComputeHash(bytes);

                var sb = new StringBuilder();
                foreach (var t in hash)
                {
                    // Each byte becomes two hex digits, for example 10 gives "0a", so the 32-byte
                    // hash gives a 64-character string.
                    sb.Append(t.ToString("x2"));
                }

                return sb.ToString();
            }
        }

        /// Expand window when loaded
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {

            // Runs when the popup loads: it animates, expires stale card data, reads the token,
            // and then either asks for login or shows or reads the patient.
            Logger.LogInfo("ZalvimexPopup: Popup Card Reader Window Loaded");

            // Start the expansion animation
            Storyboard expandStoryboard = (Storyboard)this.Resources["ExpandHeightStoryboard"];
            if (expandStoryboard != null)
            {
                expandStoryboard.Begin();
            }

            //Clean cache if timer has excedded the limit
            Logger.LogInfo("ZalvimexPopup: Cleaning timer for caching data if timer has exceed the limit.");

            // Runs before the token check, so stale patient data is cleared even when nobody is
            // signed in.
            ClearIdentityDataIfTimerHasReachedLimit();

            Logger.LogInfo("ZalvimexPopup: Reading Token");

            // First, let's check if the token exists
            _zalvimexToken = await Helper.GetExistingTokenModel();

            // The token found here is kept in _zalvimexToken, and ReadEidCardData uses that stored
            // value to decide whether the profile button shows.
            if (_zalvimexToken == null)
            {

                // No token, caller should redirect to the login.
                Logger.LogInfo("ZalvimexPopup: Token not found");

                ProfileButton.Visibility = Visibility.Hidden;
                CardReaderStatusLabel.Visibility = Visibility.Hidden;

                Logger.LogInfo("ZalvimexPopup: ProfileButton marked as hidden.");

                InsertCardTextLabel.Visibility = Visibility.Hidden;

                Logger.LogInfo("ZalvimexPopup: InsertCardTextLabel marked as hidden.");

                AskLoginTextLabel.Visibility = Visibility.Visible;

                Logger.LogInfo("ZalvimexPopup: AskLoginTextLabel marked as hidden.");

                return;
            }

            Logger.LogInfo("ZalvimexPopup: Token Found");

            AskLoginTextLabel.Visibility = Visibility.Hidden;

            // An empty NationalNr means the view was cleared or never filled, so the card is read
            // again rather than showing an empty profile.
            if (this.view.Identity?.NationalNr == null)
            {

                Logger.LogInfo("ZalvimexPopup: No Patient Data Found. Let's try to read data one more time.");

                // The delegate runs on the dispatcher thread; ReadEidCardData is async void, so
                // the call returns at its first await.
                this.Dispatcher.Invoke(() =>
                {
                    this.ReadEidCardData();
                });

            }
            else
            {
                // The view still holds a card within the cache time, so the profile button is
                // shown without reading the card again.
                Logger.LogInfo("ZalvimexPopup: Patient Data Found");

                InsertCardTextLabel.Visibility = Visibility.Hidden;

                Logger.LogInfo("ZalvimexPopup: InsertCardTextLabel marked as hidden.");

                ProfileButton.Visibility = Visibility.Visible;

                CardReaderStatusLabel.Visibility = Visibility.Visible;

                Logger.LogInfo("ZalvimexPopup: ProfileButton marked as visible.");
            }


        }

        private void ClearIdentityDataIfTimerHasReachedLimit()
        {

            // Clearing only happens when the timer exists and has run longer than
            // MILISECONDS_TO_KEEP_PATIENT_DATA since the last card removal.
            if (CardCacheTimerService._timer
                 != null &&
                   CardCacheTimerService._timer.ElapsedMilliseconds > CardCacheTimerService.MILISECONDS_TO_KEEP_PATIENT_DATA
               )
            {

                Logger
                .LogInfo($"{nameof(ZalvimexPopup)}: Timer has reached the limit, clenaning data");

                // Resetting the static cache makes ReadEidCardData's no-card path show the
                // insert-card instruction again.
                App._patientModel = null;

                view.ClearPicture();

                //clean previous data
                view.Address = new Address();
                view.Identity = new Identity();
                // Only the tray view model's notifications are cleared here; the patient
                // notification view model is not touched.
                this.Dispatcher
                .Invoke(async () =>
                {

                    Logger
                     .LogInfo($"{nameof(ZalvimexPopup)}: clenaning patient notifications.");

                    _notifyIconViewModel.ClearNotifications();

                });


                Logger
                .LogInfo($"{nameof(ZalvimexPopup)}: clenaning data is done.");

            }
            else
            {


                // Logs how much time is left; once the limit has passed the first branch runs
                // instead, so this value is never negative.
                Logger
                .LogInfo($"{nameof(ZalvimexPopup)}: Time has not reached the limit. Remaining milliseconds {CardCacheTimerService.MILISECONDS_TO_KEEP_PATIENT_DATA - CardCacheTimerService._timer.ElapsedMilliseconds}");

            }

        }

        /// Click event handler for the Zalvimex Login Button
        private void OnLoginClick(object sender, RoutedEventArgs e)
        {
            // The login button shows its loading state for 1 second no matter how long opening the
            // window takes.
            TriggerLoadingAnimation(ProfileLoginButton, 1);

            Logger
            .LogInfo($"{nameof(ZalvimexPopup)}: Login Button Clicked");

            // The new MainWindow comes from a dependency injection scope made for this click.
            using (var scope = App.scopeFactory.CreateScope())
            {

                //First, we close any open main window and then open a new one

                foreach (var window in Application.Current.Windows.OfType<MainWindow>())
                {
                    // Every open MainWindow is closed first, so at most one login window is open
                    // after this handler.
                    window.Close();
                }

                Logger
                .LogInfo($"{nameof(ZalvimexPopup)}: Closed current Windows");

                // The window is only created when none is still open, for example when a close was
                // cancelled.
                if (Application.Current.Windows.OfType<MainWindow>().Count() == 0)
                {

                    Logger
                    .LogInfo($"{nameof(ZalvimexPopup)}: Opening Login Window");

                    //Update the instance of current window with the new window
                    Application.Current.MainWindow =
                    scope.ServiceProvider.GetRequiredService<MainWindow>();
                    // The new window also becomes Application.Current.MainWindow.
                    Application.Current.MainWindow.Show();
                }

            }

        }

        /// Triggers a loading animation
        private void TriggerLoadingAnimation(Button button,
            int seconds)
        {

            // Mark button as being processed
            button.Tag = "Loading";

            // Create a timer to reset the button after the given number of seconds
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(seconds)
            };

            // The timer stops itself on its first tick, so it fires once: with seconds = 1, Tag is
            // "Loading" for about one second and then null.
            timer.Tick += (s, args) =>
            {
                timer.Stop();

                // Reset the button's state after processing
                button.Tag = null;
            };

            // Runs on the dispatcher, so the Tick handler changes the button on the UI thread.
            timer.Start();
            Logger
            .LogInfo($"{nameof(ZalvimexPopup)}: Loading Animation Triggered");

        }

        /// <summary>
        /// Triggered by LanguageManager.LanguageChanged; the subscription is added in the
        /// constructor and removed in ShutDown.
        /// </summary>
        private void OnLanguageChanged(object sender, EventArgs e)
        {
            // Refresh localization manually
            LanguageLocalizationHelper.Instance.Refresh();
        }


        /// Click even handling for the Restart Zalvimex Eid Card Application.
        /// Calls Application onExit method listener.
        private void Restart(object sender, RoutedEventArgs e)
        {

            // Exit code 100 is the value onExit checks to start a new process.
            Logger
            .LogInfo($"{nameof(ZalvimexPopup)}: Aplication Restarted");

            // The shutdown is requested with exit code 100 before onExit is attached to the Exit
            // event.
            Application.Current.Shutdown(100);
            Application.Current.Exit += onExit;


        }

        /// On Exit Application Listener,
        /// In this method we handle what needs to happen when the application quits.
        private void onExit(object sender, ExitEventArgs e)
        {
            // Any other exit code, such as the default from ShutDown, only logs and starts
            // nothing.
            Logger
            .LogInfo($"{nameof(ZalvimexPopup)}: Application Closed Triggered");

            // remove mutex
            if (e.ApplicationExitCode == 100)
            {
                // The mutex is released before the new process starts, so the new copy can acquire
                // it.
                App.mutex.ReleaseMutex();

                //Restart Application with no visual prompt
                string? fileName =
                    Process.GetCurrentProcess()?.MainModule?.FileName!;

                // Starts the same executable directly, without the shell or a console window, and
                // uses the application's base directory as its working folder.
                var info =
                        new ProcessStartInfo(fileName)
                        {
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            WorkingDirectory =
                            AppDomain.CurrentDomain.BaseDirectory
                        };
                var newProcess = new Process
                {
                    StartInfo = info
                };

                // The new process is started and not waited for; this process keeps shutting down.
                newProcess.Start();

            }


        }

        ///  Shutdown Application via Event Handler.
        /// Multiple reference to this method either via menu items or keyboard triggering.
        ///
        /// Main SummaryNote: This method calls Application Current ShutDown Method which then
        /// calls the OnExitHandler and performs closing events.
        private async void ShutDown(object sender, RoutedEventArgs e)
        {

            // Only this handler removes the LanguageChanged subscription; Restart ends the process
            // without removing it.
            Logger
            .LogInfo($"{nameof(ZalvimexPopup)}: Application Shutdown Triggered");

            //Dispose events
            LanguageManager.LanguageChanged -= OnLanguageChanged;

            // Call Application ShutDown Event.
            Application.Current.Shutdown();
        }

        
    }
}
