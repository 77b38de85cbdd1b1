/*
 * Runs the main alert page. It connects to the live signal hub and opens a docked meter popup for
 * each active instrument in the chosen workspace. Incoming price updates become scores, chart
 * points and pitched sounds. The constructor must run in a fixed order: SetUpHub before
 * LoadProfiles, because LoadProfiles reaches AddSeries through SetupData, and AddSeries does
 * nothing without a hub proxy. A 5-second ConnectionChecker pings the hub and rebuilds the
 * connection, the popups and the current tab after any drop. Workspace menu actions change
 * Globals.CurrentProfileID, then either navigate to a fresh page or reload the profile list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using TellaLor.Common;
using TellaLor.Models;
using TellaLor.Operations;
using TellaLor.Properties;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using NLog;
using NLog.Targets;
using NAudio.Extras;
using NAudio.Wave;
using System.Media;
using TSStickyWindow;
using TSStickyWindow.Layout;
using System.Runtime.CompilerServices;
using TSStickyWindow.Messages;
using System.Net.Http.Json;
using System.Net.Http.Headers;

namespace TellaLor.Pages
{
    /// <summary>
    /// Interaction logic for DetailsPage.xaml
    /// </summary>
    public partial class DetailsPage : Page
    {
        /// <summary>
        /// Stays null if its constructor throws, so every PlaySound call sits in its own try and
        /// logs instead of breaking message handling.
        /// </summary>
        AudioPlaybackEngine audioEngine;
        /// <summary>
        /// Fires every 5 seconds. It reconnects when the hub is gone and sends a ping when it is
        /// connected.
        /// </summary>
        DispatcherTimer ConnectionChecker;
        DispatcherTimer timer;
        /// <summary>
        /// Position in TestScore that timer_Tick plays next.
        /// </summary>
        int index = 0;
        /// <summary>
        /// Set to null by every disconnect path. ConnectionChecker_Tick treats null as the signal
        /// to rebuild the connection.
        /// </summary>
        private HubConnection hubConnection;
        private IHubProxy hubProxy;
        public int seconds = 0;
        /// <summary>
        /// Raw profile list as last fetched. MyProfiles is the bound copy that RefreshProfiles
        /// refills from it.
        /// </summary>
        public List<StrikeProfiles> Profiles { get; set; } = new List<StrikeProfiles>();

        Stream sDown;
        Stream sUp;
        /// <summary>
        /// One entry per tick: the sign picks the red or green player, and the absolute value gives
        /// how many Play calls are made.
        /// </summary>
        int[] TestScore = { -1, -2, -6, -10, -1, -2, -4, -10, -9, -3, -6, -7, -4, -5, -2, 1, 2, 10, 3, 1, 2, 4, 6, 2, 7, 8, 9, 2, 3, 4, 8, 7, 6, 5, 4 };
        SoundPlayer playerred = new SoundPlayer("SoundsDownupdate.wav");
        SoundPlayer playergreen = new SoundPlayer("SoundsUpupdate.wav");

        /// <summary>
        /// Plays TestScore one entry per second and stops the timer after the last entry. With 35
        /// entries that takes 35 ticks.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            WindowFunctions.GetPopupWindow("BTCUSD");

            if (index < TestScore.Length)
            {
                var c = TestScore[index];
                // Example: an entry of 4 calls playergreen.Play four times from Parallel.For.
                if (c > 0)
                {
                    Parallel.For(0, c, i =>
                    {
                        playergreen.Play();
                    });
                }
                // A zero entry plays nothing but still advances index.
                if (c < 0)
                {
                    Parallel.For(0, (c * -1), i =>
                    {
                        playerred.Play();
                    });

                }
                index++;
            }
            else
            {
                timer.Stop();
            }


        }

        string MainPath = Globals.GetAppPath();
        DetailsPageViewModel VM = new DetailsPageViewModel();
        /// <summary>
        /// Keys look like "geiger_2", filled by CacheSounds and looked up with pingsound plus
        /// GetSoundIndex.
        /// </summary>
        Dictionary<string, CachedSound> Ups = new Dictionary<string, CachedSound>();
        Dictionary<string, CachedSound> Downs = new Dictionary<string, CachedSound>();

        /// <summary>
        /// Bound to the workspace menu. Cleared and refilled in place, never replaced, so bindings
        /// keep the same instance.
        /// </summary>
        TrulyObservableCollection<StrikeProfiles> _myProfiles = new TrulyObservableCollection<StrikeProfiles>();
        public TrulyObservableCollection<StrikeProfiles> MyProfiles
        {
            get { return _myProfiles; }
            set { _myProfiles = value; }
        }

        /// <summary>
        /// Time the current ping was sent. DateTime.MinValue means no ping is waiting for its pong.
        /// </summary>
        DateTime RefreshDate = DateTime.MinValue;
        public DetailsPage()
        {
            // Set before SetUpHub and ShowConnected run, so the status visibilities they write
            // land on the bound view model.
            this.DataContext = VM;

            // Must exist before SetUpHub, which starts it on success.
            ConnectionChecker = new DispatcherTimer();
            ConnectionChecker.Interval = TimeSpan.FromMilliseconds(5000);
            ConnectionChecker.Tick += ConnectionChecker_Tick;
            SetUpHub();

            // Picks the workspace and opens its popups. It runs before InitializeComponent, so it
            // must not touch named controls.
            LoadProfiles();

            InitializeComponent();
            // Needs tabCategory, so it can only run after InitializeComponent.
            LoadCategory();
            CacheSounds();
            try
            {
                audioEngine = new AudioPlaybackEngine(44100, 2);

            }
            catch (Exception)
            {
            }

            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(1000);
            timer.Tick += timer_Tick;

            Globals.MainPage = this;

            // Sticking a popup to a neighbour fires WindowSticked, which saves the new layout.
            // Unsticking has no handler body.
            StickyWindowService.Instance.WindowSticked = WindowSticked;
            StickyWindowService.Instance.WindowUnsticked = WindowUnsticked;
        }

        /// <summary>
        /// Saves a popup's neighbour IDs and its current size and position to the instrument's
        /// selection, marks it locked and sends it to the server. SetupData reads these IDs back to
        /// rebuild the layout.
        /// </summary>
        private void WindowSticked(WindowStickedMessage message)
        {
            try
            {
                var inst = Globals.GetStrikeInstrument(message.sourceID);
                if (inst != null && inst.UserSelection != null)
                {
                    inst.UserSelection.leftwindowid = message.leftWindowID;
                    inst.UserSelection.topwindowid = message.topWindowID;
                    inst.UserSelection.rightwindowid = message.rightWindowID;
                    inst.UserSelection.bottomwindowid = message.bottomWindowID;
                    inst.ScoreInfo.isLocked = true;

                    Window popup = GetPopupWindow(message.sourceID);
                    if (popup != null)
                    {
                        // Copied only when a window with that Uid is open. Otherwise the saved
                        // geometry stays as it was.
                        inst.UserSelection.height = popup.Height;
                        inst.UserSelection.width = popup.Width;
                        inst.UserSelection.X = popup.Left;
                        inst.UserSelection.Y = popup.Top;
                    }

                    ApiOperations ops = new ApiOperations();
                    ops.AddInstrument(inst.UserSelection);
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, String.Empty);
            }

        }

        private void WindowUnsticked(WindowUnstickedMessage message)
        {
        }

        /// <summary>
        /// Loads eight up and eight down clips for each of four sound sets. Key index i maps to
        /// file number i+1, so "snap_2" is snap/U3.mp3 and snap/D3.mp3. Dictionary.Add throws on a
        /// duplicate key, so a second call stops at its first Add. Any failing file also stops all
        /// later loads, and both are swallowed by the catch.
        /// </summary>
        private void CacheSounds()
        {
            try
            {
            for (int i = 0; i < 8; i++)
            {
                Ups.Add("geiger_" + i.ToString(), new CachedSound(Path.Combine(MainPath, String.Format("Resources/Sounds/geiger/U{0}.mp3", (i + 1)))));
                Downs.Add("geiger_" + i.ToString(), new CachedSound(Path.Combine(MainPath, String.Format("Resources/Sounds/geiger/D{0}.mp3", (i + 1)))));

                Ups.Add("snap_" + i.ToString(), new CachedSound(Path.Combine(MainPath, String.Format("Resources/Sounds/snap/U{0}.mp3", (i + 1)))));
                Downs.Add("snap_" + i.ToString(), new CachedSound(Path.Combine(MainPath, String.Format("Resources/Sounds/snap/D{0}.mp3", (i + 1)))));

                Ups.Add("chirp_" + i.ToString(), new CachedSound(Path.Combine(MainPath, String.Format("Resources/Sounds/chirp/U{0}.mp3", (i + 1)))));
                Downs.Add("chirp_" + i.ToString(), new CachedSound(Path.Combine(MainPath, String.Format("Resources/Sounds/chirp/D{0}.mp3", (i + 1)))));

                Ups.Add("string_" + i.ToString(), new CachedSound(Path.Combine(MainPath, String.Format("Resources/Sounds/string/U{0}.mp3", (i + 1)))));
                Downs.Add("string_" + i.ToString(), new CachedSound(Path.Combine(MainPath, String.Format("Resources/Sounds/string/D{0}.mp3", (i + 1)))));
                }
            }
            catch (Exception)
            {


            }

        }

        /// <summary>
        /// Fetches instruments, keeps only active ones in Globals.ActiveInstruments, then tracks
        /// each and opens its popup through AddSeries. It also builds a StickyLayout from the saved
        /// neighbour IDs so the service can re-dock the popups. It returns true even when it fails,
        /// after logging.
        /// </summary>
        private async Task<bool> SetupData()
        {
            try
            {
                var ops = new ApiOperations();
                Globals.ActiveInstruments = (await ops.GetInstruments(0))
                    .Where(x => x.UserSelection != null && x.UserSelection.active)
                    .ToList();

                StickyLayout layout = new StickyLayout();

                foreach (var item in Globals.ActiveInstruments)
                {
                    if (item.UserSelection != null && item.UserSelection.active)
                    {
                        AddSeries(item);
                        layout.Windows.Add(new StickyLayoutWindow(item.Code)
                        {
                            ConnectionLeftId = item.UserSelection.leftwindowid,
                            ConnectionTopId = item.UserSelection.topwindowid,
                            ConnectionRightId = item.UserSelection.rightwindowid,
                            ConnectionBottomId = item.UserSelection.bottomwindowid
                        });

                        // Any saved neighbour means the meter was docked, so it starts locked.
                        if (!String.IsNullOrEmpty(item.UserSelection.leftwindowid) ||
                            !String.IsNullOrEmpty(item.UserSelection.topwindowid) ||
                            !String.IsNullOrEmpty(item.UserSelection.rightwindowid) ||
                            !String.IsNullOrEmpty(item.UserSelection.bottomwindowid))
                        {
                            item.ScoreInfo.isLocked = true;
                        }
                    }
                }

                // Runs after all popups are added, so the layout can refer to every window by its
                // code.
                StickyWindowService.Instance.LoadLayout(layout);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }

            return true;

        }

        /// <summary>
        /// Stops this page's connection checker and hub connection, closes every open Popup window
        /// and clears the sticky service, so the next page alone receives updates and starts with
        /// no docked meters. Nothing in it awaits, so it finishes before the caller navigates.
        /// </summary>
        private async void SwitchProfiles()
        {
            try
            {
                ConnectionChecker.Stop();
                hubConnection?.Dispose();

                var windows = Application.Current.Windows;
                foreach (Window window in windows)
                {
                    if (window is Popup)
                    {
                        window.Close();
                    }
                }

                StickyWindowService.Instance.ClearAllwindows();

            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "Error switching profiles " + Globals.CurrentProfileID);
            }
        }

        public void ReloadCurrentTab()
        {
            var categoryItem = tabCategory.SelectedItem as StrikeInstrumentCategory;
            LoadCatData(categoryItem, true);
        }


        /// <summary>
        /// Returns false without a hub proxy, for example before SetUpHub succeeded or after a
        /// disconnect, or when the instrument isn't active. It gives a fresh StrikeScore, asks the
        /// hub to track the code without awaiting, then opens the popup. It returns true even when
        /// an exception was logged.
        /// </summary>
        public bool AddSeries(StrikeInstruments instrument)
        {
            try
            {
                if (hubProxy == null || instrument.UserSelection == null || (instrument.UserSelection != null && !instrument.UserSelection.active))
                    return false;

                instrument.ScoreInfo = new StrikeScore(instrument.Code);
                hubProxy.Invoke("TrackInstrument", "{Code:'" + instrument.Code + "'}");

                AddSeries_Popup(instrument);

            }
            catch (Exception ex)
            {
                Globals.LogError(ex, JsonConvert.SerializeObject(instrument));
            }
            return true;
        }

        /// <summary>
        /// Opens a meter only when the selection asks for a popup and meters aren't turned off. An
        /// open window with the same Uid is closed first, so calling it again replaces the meter
        /// rather than duplicating it.
        /// </summary>
        public void AddSeries_Popup(StrikeInstruments instrument)
        {
            try
            {
                if (instrument.UserSelection == null || (instrument.UserSelection != null && !instrument.UserSelection.active))
                {
                    return;
                }

                if (instrument.UserSelection.popup == true && Settings.Default.TurnOffMeters == false)
                {
                    var existingPopup = GetPopupWindow(instrument.Code);
                    if (existingPopup != null)
                    {
                        existingPopup.Close();
                    }

                    var popup = new Popup(instrument.Code);

                    // A height of zero is taken to mean no geometry was saved, so the popup keeps
                    // its own default size and position.
                    if (instrument.UserSelection.height > 0)
                    {
                        popup.Height = instrument.UserSelection.height;
                        popup.Width = instrument.UserSelection.width;
                        popup.Top = instrument.UserSelection.Y;
                        popup.Left = instrument.UserSelection.X;
                    }

                    // Example: Top 900 and Height 300 on a 1080-high virtual screen gives 1200 >
                    // 1080, so the popup moves to 10,10.
                    if (!IsOnScreen(popup.Top, popup.Left, popup.Width, popup.Height))
                    {
                        popup.Top = 10;
                        popup.Left = 10;
                    }

                    StickyWindowService.Instance.AddNewWindow(popup, instrument.Code);
                    Globals.MostRecentPopup = popup;
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, JsonConvert.SerializeObject(instrument));
            }
        }

        /// <summary>
        /// Compares all four edges with the virtual screen, which spans every attached monitor.
        /// </summary>
        public bool IsOnScreen(double top, double left, double width, double height)
        {
            if (top < System.Windows.SystemParameters.VirtualScreenTop || left < System.Windows.SystemParameters.VirtualScreenLeft
                || (top + height) > System.Windows.SystemParameters.VirtualScreenTop + System.Windows.SystemParameters.VirtualScreenHeight
                || (left + width) > System.Windows.SystemParameters.VirtualScreenLeft + System.Windows.SystemParameters.VirtualScreenWidth)
                return false;
            else
                return true;


        }

        /// <summary>
        /// Linear scan of the application's windows for the first one whose Uid equals the code.
        /// Returns null when none matches.
        /// </summary>
        private static Window GetPopupWindow(String code)
        {
            foreach (Window w in Application.Current.Windows)
            {
                if (w.Uid == code)
                {
                    return w;
                }
            }
            return null;
        }




        /// <summary>
        /// Chooses the workspace in this order: the current ID if it still exists, then the profile
        /// marked default, then the first profile. With no profiles, CurrentProfileID keeps its
        /// value. SetupData is started without awaiting.
        /// </summary>
        private void LoadProfiles()
        {
            //load profiles
            try
            {
                // Runs GetProfiles on a pool thread and blocks until it ends. Its awaits then
                // resume off the blocked UI thread.
                Task.Run(async () => await GetProfiles()).Wait();

                StrikeProfiles defaultProfile = null;
                if (Globals.CurrentProfileID > 0)
                {
                    defaultProfile = Profiles.Where(p => p.StrikeProfileID == Globals.CurrentProfileID)
                        .FirstOrDefault();
                }

                if (defaultProfile == null)
                {
                    defaultProfile = Profiles.Where(p => p.IsDefault == true)
                       .FirstOrDefault();
                }



                if (defaultProfile == null)
                {
                    defaultProfile = Profiles.FirstOrDefault();
                }

                if (defaultProfile != null)
                {
                    Globals.CurrentProfileID = defaultProfile.StrikeProfileID;
                }

                RefreshProfiles();
                SetupData();
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "Error loading tabs");
            }
        }

        /// <summary>
        /// Creates the default workspace and migrates first. If that returns false, Profiles keeps
        /// its old list and false is returned.
        /// </summary>
        private async Task<bool> GetProfiles()
        {
            try
            {
                ApiOperations ops = new ApiOperations();

                if (!await ops.CreateDefaultWorkspaceAndMigrate())
                {
                    return false;
                }

                this.Profiles = await ops.GetStrikeProfiles();


            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "Error getting profiles");
                return false;
            }
            return true;
        }

        private void RefreshProfiles()
        {

            try
            {
                MyProfiles.Clear();
                foreach (var item in this.Profiles)
                {
                    MyProfiles.Add(item);
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "Error loading tabs");
            }
        }

        /// <summary>
        /// Appends a local "Active" category with ID -1 after the server categories and loads it at
        /// once. The Loaded handler then selects a tab.
        /// </summary>
        private async void LoadCategory()
        {
            //load categories
            try
            {

                ApiOperations ops = new ApiOperations();
                List<StrikeInstrumentCategory> cats = await ops.GetCategory();
                cats.Add(new StrikeInstrumentCategory() { ID = -1, Name = "Active" });
                tabCategory.ItemsSource = cats;
                tabCategory.Loaded += TabCategory_Loaded;
                LoadCatData(cats.Last(), false);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "Error loading tabs");
            }
        }

        private void TabCategory_Loaded(object sender, RoutedEventArgs e)
        {
            // The Active entry is always the last one, after the server categories.
            tabCategory.SelectedIndex = tabCategory.Items.Count - 1;
        }

        /// <summary>
        /// Connects synchronously: Start().Wait() blocks the UI thread until the hub answers or
        /// fails. On failure the checker is not started here, and the status shows disconnected.
        /// </summary>
        private void SetUpHub()
        {
            try
            {
                hubConnection = new HubConnection(Settings.Default.HubUrl, "token=xyz");
                hubProxy = hubConnection.CreateHubProxy("TellaLorHub");
                hubConnection.Headers.Add("FJToken", "YOUR_HUB_TOKEN");
                hubConnection.Headers.Add("FJTokenv2", Globals.LoggedInUser?.token);
                hubConnection.Closed += HubConnection_Closed;
                hubConnection.StateChanged += HubConnection_StateChanged;
                hubConnection.Start().Wait();
                hubConnection.Received += HubConnection_Received;
                ConnectionChecker.Start();
                ShowConnected(true);
            }
            catch (Exception ex)
            {
                ShowConnected(false);
                Globals.LogError(ex, "Error connecting to hub");
            }


        }

        /// <summary>
        /// Connecting does not change PingStatus. The text stays until the next pong rewrites it.
        /// </summary>
        private void ShowConnected(bool connected)
        {

            if (connected)
            {
                VM.StatusConnectedVisibility = Visibility.Visible;
                VM.StatusDisconnectedVisibility = Visibility.Collapsed;
            }
            else
            {
                VM.PingStatus = "Not Connected";
                VM.StatusConnectedVisibility = Visibility.Collapsed;
                VM.StatusDisconnectedVisibility = Visibility.Visible;
            }
        }

        private void HubConnection_StateChanged(StateChange obj)
        {
            // Dropping both references makes the next ConnectionChecker tick rebuild the
            // connection from scratch.
            if (obj.NewState == ConnectionState.Disconnected)
            {
                hubConnection = null;
                hubProxy = null;
                ShowConnected(false);
            }
            else if (obj.NewState == ConnectionState.Connected)
            {
                // Clears any ping sent before the reconnect, so its age can't trip the 10-second
                // check.
                RefreshDate = DateTime.MinValue;
                Globals.Logger.Info("Connected: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            }
        }

        private void HubConnection_Closed()
        {
            hubConnection = null;
            hubProxy = null;
            ShowConnected(false);
        }

        /// <summary>
        /// When disconnected, it reconnects, re-tracks instruments, reopens popups and reloads the
        /// current tab, in that order. When connected, it sends a ping that HubConnection_Received
        /// times on the matching pong.
        /// </summary>
        private async void ConnectionChecker_Tick(object sender, EventArgs e)
        {
            if (hubConnection == null || (hubConnection != null && hubConnection.State == ConnectionState.Disconnected))
            {
                ShowConnected(false);
                SetUpHub();
                await SetupData();
                Globals.MainPage.ReloadCurrentTab();
            }

            if (hubConnection != null && hubConnection.State == ConnectionState.Connected)
            {
                try
                {
                    // The hub is dropped only when a ping is still waiting and more than 10
                    // seconds old. A waiting ping keeps its send time, so it ages across ticks;
                    // otherwise the send time is set before the new ping goes out.
                    if ((DateTime.UtcNow - RefreshDate).TotalSeconds > 10 && RefreshDate != DateTime.MinValue)
                    {
                        ShowConnected(false);
                        hubConnection.Dispose();

                        return;
                    }
                    else if (RefreshDate == DateTime.MinValue)
                    {
                        RefreshDate = DateTime.UtcNow;
                    }

                    // Serialized as "\"MainWindow\"", the same string the pong branch compares
                    // A[0] against.
                    await hubProxy.Invoke("PingSent", JsonConvert.SerializeObject("MainWindow"));

                }
                catch (Exception)
                {
                    try
                    {
                        if (hubConnection != null)
                        {
                            hubConnection.Dispose();
                        }

                        return;
                    }
                    catch (Exception)
                    {
                        hubConnection = null;
                        hubProxy = null;
                        return;
                    }
                    finally
                    {
                        // Runs even after the returns above, so any ping failure always leaves the
                        // page disconnected and ready to rebuild on the next tick.
                        ShowConnected(false);
                        hubConnection = null;
                        hubProxy = null;
                    }
                }


            }

        }

        /// <summary>
        /// Called on a hub thread for every raw message, and also by test_Click with built JSON.
        /// Each branch is picked by M. Price updates move to the UI thread through
        /// Dispatcher.Invoke, because they touch controls and instrument state.
        /// </summary>
        private void HubConnection_Received(string obj)
        {
            try
            {
                var result = JsonConvert.DeserializeObject<StrikeInfo>(obj);
                if (result != null && result.M == "sendPriceUpdates")
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        String strike = "{0} - {1} - {2}:{3}";

                        var data = result.A.FirstOrDefault();
                        var item = JsonConvert.DeserializeObject<BarInfo>(data);

                        var instrument = Globals.GetStrikeInstrument(item.i);
                        // Updates for unknown or inactive instruments, or ones whose ScoreInfo
                        // AddSeries hasn't created yet, are ignored.
                        if (instrument == null || instrument.UserSelection == null || (instrument.UserSelection != null && !instrument.UserSelection.active) || instrument.ScoreInfo == null)
                            return;

                        //transform info to hypermode
                        if (instrument.UserSelection.hypermode == true)
                        {
                            item.g = item.gh;
                            item.r = item.rh;
                        }

                        // The g branch wins when both qualify. Example: triggerlevel 5, g 3, r 7
                        // gives Score -7, a chart point of -7 and, with pingsound "chirp", the
                        // Downs clip "chirp_1".
                        if (item.g > 0 && item.g >= instrument.UserSelection.triggerlevel)  //green
                        {
                            instrument.ScoreInfo.Score = item.g;
                            strike = String.Format(strike, item.i, DateTime.UtcNow.ToString("HH:mm:ss fff"), "Green", item.g);

                            ScoreChart chart = this.FindElementByName<ScoreChart>(tabCategory, "chartView");
                            if (chart != null)
                            {
                                chart.AddPoint(item.i, item.g);
                            }

                            if (instrument.UserSelection.ping == true)
                            {
                                try
                                {
                                    // A missing key such as an unknown pingsound throws
                                    // KeyNotFoundException, which this catch logs.
                                    var idx = GetSoundIndex(item.g);

                                    audioEngine.PlaySound(Ups[instrument.UserSelection.pingsound + "_" + idx.ToString()]);

                                }
                                catch (Exception ex)
                                {

                                    Globals.LogError(ex, "Error playing green sound");
                                }

                            }

                        }
                        else if (item.r > 0 && item.r >= instrument.UserSelection.triggerlevel)  //red
                        {
                            instrument.ScoreInfo.Score = item.r * -1;
                            strike = String.Format(strike, item.i, DateTime.UtcNow.ToString("HH:mm:ss fff"), "Red", item.r);

                            var chart = this.FindElementByName<ScoreChart>(tabCategory, "chartView");
                            if (chart != null)
                            {
                                chart.AddPoint(item.i, (item.r * -1));
                            }

                            if (instrument.UserSelection.ping == true)
                            {
                                try
                                {
                                    var idx = GetSoundIndex(item.r);
                                    audioEngine.PlaySound(Downs[instrument.UserSelection.pingsound + "_" + idx.ToString()]);
                                }
                                catch (Exception ex)
                                {
                                    Globals.LogError(ex, "Error playing Red sound");
                                }

                            }
                        }
                    });
                }

                if (result != null && result.M == "getData")
                {
                    var data = result.A.FirstOrDefault();
                    var items = JsonConvert.DeserializeObject<List<BarInfo>>(data);
                }

                // Example: a pong 250 ms after the ping gives 250 − 50 = 200, shown as "Ping
                // 200ms". The value is reset so the checker sees no ping waiting.
                if (result != null && result.M == "pongSent" && result.A[0] == "\"MainWindow\"")
                {
                    TimeSpan elapsed = DateTime.UtcNow - RefreshDate;
                    RefreshDate = DateTime.MinValue;
                    var pingMils = elapsed.TotalMilliseconds;
                    pingMils = pingMils - (pingMils * .2);
                    // Happens only when elapsed time is negative, so the raw value is shown
                    // instead.
                    if (pingMils < 0) pingMils = elapsed.TotalMilliseconds;

                    VM.PingStatus = String.Format("Ping {0}ms", Math.Ceiling(pingMils));

                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, obj);
                return;
            }
        }

        /// <summary>
        /// Maps a strength to a clip index: 6 or less gives 0, 7–8 gives 1, 9–10 gives 2, 11–12
        /// gives 3, 13 gives 4, and 14 or more gives 5. Example: 9 gives 2, so "geiger_2".
        /// </summary>
        private int GetSoundIndex(int strike)
        {
            int idx = 0;
            if (strike <= 6)
            {
                idx = 0;
            }
            else if (strike == 7 || strike == 8)
            {
                idx = 1;
            }
            else if (strike == 9 || strike == 10)
            {
                idx = 2;
            }
            else if (strike == 11 || strike == 12)
            {
                idx = 3;
            }
            else if (strike == 13)
            {
                idx = 4;
            }
            else if (strike == 14)
            {
                idx = 5;
            }
            else
            {
                idx = 5;
            }


            return idx;
        }

        private async void tabCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors inside the tabs, so only changes raised
            // by the TabControl itself reload data. Before the page is loaded, LoadCategory
            // handles the first load.
            if (e == null || (e.OriginalSource is TabControl))
            {
                if (IsLoaded)
                {
                    var categoryItem = tabCategory.SelectedItem as StrikeInstrumentCategory;
                    LoadCatData(categoryItem);

                }
            }
        }

        /// <summary>
        /// Caches instruments on each category after the first fetch. Active (-1) is always
        /// refetched and cut to active selections. With refreshData, other categories are fetched
        /// again straight into the list. The list is the templated "listInstruments" control, found
        /// at run time.
        /// </summary>
        private async void LoadCatData(StrikeInstrumentCategory cat, bool refreshData = false)
        {
            try
            {
                ApiOperations op = new ApiOperations();

                if (cat != null)
                {
                    if (cat.Instruments == null || cat.ID == -1)
                    {
                        var insts = await op.GetInstruments(cat.ID);
                        if (cat.ID == -1)
                        {
                            cat.Instruments = insts.Where(x => x.UserSelection != null && x.UserSelection.active).ToList();
                        }
                        else
                        {
                            cat.Instruments = insts;
                        }
                    }

                    ItemsControl lsv = this.FindElementByName<ItemsControl>(tabCategory, "listInstruments");
                    if (lsv != null)
                    {
                        if (refreshData)
                        {
                            if (cat.ID != -1)
                            {
                                var insts = await op.GetInstruments(cat.ID);
                                lsv.ItemsSource = insts;
                            }
                            else
                            {
                                lsv.ItemsSource = cat.Instruments;
                            }
                        }
                        else
                        {
                            lsv.ItemsSource = cat.Instruments;
                        }


                    }

                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, JsonConvert.SerializeObject(tabCategory.SelectedItem));
            }

        }
        /// <summary>
        /// Depth-first search of the visual tree. It returns the first descendant of type T with
        /// that Name, or null. It sees only elements already realized.
        /// </summary>
        public T FindElementByName<T>(FrameworkElement element, string sChildName) where T : FrameworkElement
        {
            T childElement = null;
            var nChildCount = VisualTreeHelper.GetChildrenCount(element);

            for (var i = 0; i < nChildCount; i++)
            {
                if (!(VisualTreeHelper.GetChild(element, i) is FrameworkElement child))
                    continue;

                if (child is T && child.Name.Equals(sChildName))
                {
                    childElement = (T)child;
                    break;
                }

                childElement = FindElementByName<T>(child, sChildName);

                if (childElement != null)
                    break;
            }

            return childElement;
        }


        /// <summary>
        /// Makes one random fake price update for an enabled instrument and passes it through
        /// HubConnection_Received; with none enabled it does nothing. Scores from -15 to 14 are
        /// possible. Zero builds no JSON and sends nothing. A positive score goes into g with r
        /// fixed at 6; a negative one goes into r as its absolute value with g at 0.
        /// </summary>
        private void test_Click(object sender, RoutedEventArgs e)
        {
            ShowConnected(false);


            for (int i = 0; i < 1; i++)
            {

            Random rnd = new Random();
            var enabled = Globals.ActiveInstruments.Where(x => x.IsEnabled).ToList();
            if (enabled.Count == 0)
                return;
            var itemIndex = rnd.Next(0, enabled.Count);
            var item = enabled[itemIndex];

            var score = rnd.Next(-15, 15);
            String json = string.Empty;
            if (score > 0)
            {
                json = @"{
  ""H"": ""TellaLorHub"",
  ""M"": ""sendPriceUpdates"",
  ""A"": [
    ""{\""o\"":31764.67,\""h\"":31764.67,\""l\"":31764.64,\""c\"":31764.64,\""t\"":\""2021-07-17T20:47:49\"",\""i\"":\""" + item.Code + @"\"",\""r\"":6,\""g\"":" + score + @"}""
  ]
}";
            }
            else if (score < 0)
            {
                json = @"{
  ""H"": ""TellaLorHub"",
  ""M"": ""sendPriceUpdates"",
  ""A"": [
    ""{\""o\"":31764.67,\""h\"":31764.67,\""l\"":31764.64,\""c\"":31764.64,\""t\"":\""2021-07-17T20:47:49\"",\""i\"":\""" + item.Code + @"\"",\""r\"":" + (score * -1) + @",\""g\"":0}""
  ]
}";

            }

            if (!string.IsNullOrEmpty(json))
            {
                HubConnection_Received(json);
            }

            }

        }

        /// <summary>
        /// Stores the slider value on the user and in saved settings. Example: 75 is set as 0.75f
        /// on a new WaveOutEvent.
        /// </summary>
        private void volumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                Globals.LoggedInUser.volume = e.NewValue;
                Settings.Default.volume = e.NewValue;
                Settings.Default.Save();

                var waveOut = new WaveOutEvent();
                waveOut.Volume = (float)(Globals.LoggedInUser.volume / 100F);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "Error setting the volume on the WaveOut");
            }
        }

        private void btnAppSettings_Click(object sender, RoutedEventArgs e)
        {
            var appSettings = new AppSettings();
            appSettings.ShowDialog();
        }

        private void Button_MouseEnter(object sender, MouseEventArgs e)
        {
            var btn = e.OriginalSource as Button;
            if (btn != null)
                btn.Foreground = Brushes.Aqua;
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Switches workspace by setting the ID, closing popups, then navigating to a new
        /// DetailsPage. That page's LoadProfiles picks the workspace by this ID first.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            var menu = e.OriginalSource as MenuItem;

            if (menu != null)
            {
                var wp = menu.DataContext as StrikeProfiles;
                if (wp != null)
                {
                    Globals.CurrentProfileID = wp.StrikeProfileID;
                    SwitchProfiles();
                    NavigationService.Navigate(new DetailsPage());
                }
            }

        }
        /// <summary>
        /// Clears IsDefault on every listed profile before setting the clicked one, so only one
        /// shows as default. The server is updated last.
        /// </summary>
        private async void SetAsDefault_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var item = ((Hyperlink)e.OriginalSource).DataContext as StrikeProfiles;
                if (item != null)
                {
                    foreach (var profile in this.MyProfiles)
                    {
                        profile.IsDefault = false;
                    }

                    ApiOperations api = new ApiOperations();
                    item.IsDefault = true;
                    item.NotifyDefaultChanged();
                    await api.SetDefaultProfile(item);

                }


            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "Error setting the default profile");
            }

        }

        private void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            var item = ((Hyperlink)e.OriginalSource).DataContext as StrikeProfiles;
            if (item != null)
            {
                var editWp = new EditWorkspace(WorkspaceEditType.SaveAs, item);
                editWp.Closed += EditWorkspace_Closed;
                editWp.ShowDialog();

            }
        }
        private void Rename_Click(object sender, RoutedEventArgs e)
        {
            var item = ((Hyperlink)e.OriginalSource).DataContext as StrikeProfiles;
            if (item != null)
            {
                var editWp = new EditWorkspace(WorkspaceEditType.Update, item);
                editWp.Closed += EditWorkspace_Closed;
                editWp.ShowDialog();

            }
        }

        /// <summary>
        /// Refetches and rebinds the workspace list after any dialog closes. It ignores both
        /// arguments, so Delete_Click can call it with nulls.
        /// </summary>
        private async void EditWorkspace_Closed(object sender, EventArgs e)
        {
            var ops = new ApiOperations();
            this.Profiles = await ops.GetStrikeProfiles();
            RefreshProfiles();



        }
        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            var item = ((Hyperlink)e.OriginalSource).DataContext as StrikeProfiles;
            if (item != null)
            {
                ApiOperations op = new ApiOperations();
                // The list is reloaded only when the server reports the delete succeeded.
                if (await op.DeleteWorkspace(item))
                {
                    EditWorkspace_Closed(null, null);
                }

            }
        }
        private void NewWP_Click(object sender, RoutedEventArgs e)
        {
            // A null profile with Insert opens the dialog for a new workspace. Closing it
            // refreshes the list like the other edits.
            var editWp = new EditWorkspace(WorkspaceEditType.Insert, null);
            editWp.Closed += EditWorkspace_Closed;
            editWp.ShowDialog();
        }
    }

}
