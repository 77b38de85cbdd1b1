/*
 * Hosts one instrument's pressure-bar tile, either inside the main page or inside a Popup window,
 * and keeps its controls in step with the instrument's saved user selection. On load it looks the
 * instrument up through Globals, copies stored choices into the controls with LoadSettings, and
 * swaps its DataContext to the instrument's StrikeScore, so the bars bind to score heights. Every
 * user edit funnels through UpdateInstrument, which reads all controls back into the
 * UserSelection and sends it with ApiOperations.AddInstrument. A DispatcherTimer restarted on each
 * Score change zeroes the bars after five idle seconds, and HeightConverter scales bar values to
 * the control's measured height.
 */
using System;
using TellaLor.Models;
using TellaLor.Operations;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using TSStickyWindow;

namespace TellaLor.Pages
{
    /// <summary>
    /// Interaction logic for StrikeControl.xaml
    /// </summary>
    public partial class StrikeControl : UserControl
    {
        /// <summary>
        /// Registered so it can be set from XAML or a binding; when it is still null at load,
        /// UserControl_Loaded falls back to the incoming DataContext cast to StrikeInstruments.
        /// </summary>
        public static readonly DependencyProperty InstrumentProperty =
   DependencyProperty.Register("Instrument", typeof(StrikeInstruments),
   typeof(StrikeControl));
        public StrikeInstruments Instrument
        {
            get { return (StrikeInstruments)GetValue(InstrumentProperty); }
            set { SetValue(InstrumentProperty, value); }
        }
        /// <summary>
        /// CodeID is the key passed to Globals.GetStrikeInstrument throughout, and it is also
        /// compared with Window.Uid to find this instrument's popup.
        /// </summary>
        public static readonly DependencyProperty CodeIDProperty =
  DependencyProperty.Register("CodeID", typeof(string),
  typeof(StrikeControl));
        public string CodeID
        {
            get { return (string)GetValue(CodeIDProperty); }
            set { SetValue(CodeIDProperty, value); }
        }
        /// <summary>
        /// Held for the whole body of btnActivate_Click.
        /// </summary>
        private readonly object activateLock = new object();
        /// <summary>
        /// One-shot idle timer: each Score change restarts it through UpdateScore, so it ticks only
        /// after five seconds with no new score.
        /// </summary>
        private DispatcherTimer resetTimer;

        /// <summary>
        /// Set in UserControl_Loaded when the hosting window is a Popup; it decides which hover
        /// panel is shown and keeps the gear column collapsed.
        /// </summary>
        private bool IsPopupMode;
        /// <summary>
        /// Score object the bars bind to after load; it is replaced on activate and deactivate, and
        /// ResetTimer_Tick and UpdateHeight write to whichever instance is current.
        /// </summary>
        StrikeScore strikeScore;
        public StrikeControl()
        {
            try
            {
                // Created but not started here; only UpdateScore starts it.
                resetTimer = new DispatcherTimer();
                resetTimer.Interval = TimeSpan.FromMilliseconds(5000);
                resetTimer.Tick += ResetTimer_Tick;
                InitializeComponent();

            }
            catch (Exception ex)
            {
                // Failures are logged with the serialized active-instrument list as context rather
                // than rethrown, the same pattern the handlers below follow.
                Globals.LogError(ex, JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
        }

        /// <summary>
        /// Zeroes both current and previous heights for both colours, so the bars bound to
        /// RedHeight_Previous and GreenHeight_Previous collapse to zero pixels (WindowHeight / 15 ×
        /// 0 = 0); stopping afterwards keeps it from firing again until the next Score change.
        /// </summary>
        private void ResetTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                strikeScore.GreenHeight = 0;
                strikeScore.GreenHeight_Previous = 0;
                strikeScore.RedHeight = 0;
                strikeScore.RedHeight_Previous = 0;
                strikeScore.Notify();
                resetTimer.Stop();
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
        }

        /// <summary>
        /// Stop then Start restarts the interval from zero, so a steady stream of scores keeps the
        /// bars up; for example, updates every two seconds never let the five-second tick fire.
        /// </summary>
        public void UpdateScore()
        {
            resetTimer.Stop();
            resetTimer.Start();
        }

        /// <summary>
        /// If this is called before UserControl_Loaded has assigned strikeScore, the null reference
        /// is caught and logged.
        /// </summary>
        public void UpdateHeight(double height)
        {
            try
            {
                strikeScore.WindowHeight = height;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, CodeID + " " + JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
        }

        /// <summary>
        /// Besides the Loaded event, Active_Click and btnActivate_Click call this directly with
        /// null arguments to re-apply the layout and score binding from the current saved state.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // A Popup host means this tile is the floating copy, which never shows the
                // settings gear.
                if (Window.GetWindow(this) is Popup)
                {
                    IsPopupMode = true;
                }
                if (IsPopupMode)
                {
                    // Column 0 holds the gear button; a zero width hides it.
                    headerGridControls.ColumnDefinitions[0].Width = new GridLength(0);
                }

                // LoadSettings gets this same lookup result and returns without touching the
                // controls when the instrument is missing or inactive.
                var objStrike = Globals.GetStrikeInstrument(this.CodeID);
                LoadSettings(objStrike);
                // Only an active saved selection shows the four bar panels; otherwise the Activate
                // button is offered and the bars are hidden.
                if (objStrike != null && objStrike.UserSelection != null && objStrike.UserSelection.active)
                {
                    if (!IsPopupMode)
                    {
                        // Restores the 25-pixel gear column that an earlier inactive load may have
                        // collapsed.
                        headerGridControls.ColumnDefinitions[0].Width = new GridLength(25);
                    }
                    activate.Visibility = Visibility.Hidden;
                    mainP1.Visibility = Visibility.Visible;
                    mainP2.Visibility = Visibility.Visible;
                    mainP3.Visibility = Visibility.Visible;
                    mainP4.Visibility = Visibility.Visible;
                }
                else
                {
                    headerGridControls.ColumnDefinitions[0].Width = new GridLength(0);
                    activate.Visibility = Visibility.Visible;
                    mainP1.Visibility = Visibility.Hidden;
                    mainP2.Visibility = Visibility.Hidden;
                    mainP3.Visibility = Visibility.Hidden;
                    mainP4.Visibility = Visibility.Hidden;
                }
                // Binds to the score object held by the instrument when there is one; a new
                // StrikeScore is created only when the instrument or its ScoreInfo is missing.
                strikeScore = objStrike?.ScoreInfo ?? new StrikeScore(CodeID);
                strikeScore.Score = 0;
                strikeScore.Code = this.CodeID;
                // Instrument must be captured from the incoming DataContext before the next
                // assignment replaces it with the score; Popup_Click and btnActivate_Click later
                // read Instrument.
                if (this.Instrument == null)
                {
                    this.Instrument = this.DataContext as StrikeInstruments;
                }
                // From here every XAML binding, including CodeHeader, the bar heights,
                // HyperModeVisibility and the settings lists, resolves against the StrikeScore.
                this.DataContext = strikeScore;
                // Removed first, so loading again on the same score keeps a single handler.
                strikeScore.PropertyChanged -= StrikeScore_PropertyChanged;
                strikeScore.PropertyChanged += StrikeScore_PropertyChanged;
                strikeScore.Score = 0;
                // The score and the converter both get the measured height; bar pixels are
                // WindowHeight / 15 × value, so while ActualHeight is 0 every bar has zero height.
                strikeScore.WindowHeight = this.ActualHeight;
                ((HeightConverter)this.Resources["HeightConverter"]).WindowHeight = this.ActualHeight;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, CodeID + " " + JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
        }

        /// <summary>
        /// Null means look the instrument up again, which is how btnSettings_Click calls it.
        /// Controls are filled only for an active selection, so an inactive instrument keeps
        /// whatever the controls already show.
        /// </summary>
        private void LoadSettings(StrikeInstruments objStrike)
        {
            try
            {
                if (objStrike == null)
                {
                    objStrike = Globals.GetStrikeInstrument(this.CodeID);
                }
                if (objStrike == null
                    || objStrike.UserSelection == null
                    || !objStrike.UserSelection.active)
                {
                    return;
                }
                Ping.IsChecked = objStrike.UserSelection.ping;
                Active.IsChecked = objStrike.UserSelection.active;
                Popup.IsChecked = objStrike.UserSelection.popup;
                // The same triggerlevel feeds the main-tile combo box and the popup slider,
                // keeping both level editors in step.
                cbLevels.SelectedValue = objStrike.UserSelection.triggerlevel;
                cbSounds.SelectedValue = objStrike.UserSelection.pingsound;
                levelSlider.Value = objStrike.UserSelection.triggerlevel;
                tgHyperMode.IsChecked = objStrike.UserSelection.hypermode;
                Hypermode.IsChecked = objStrike.UserSelection.hypermode;
                // Only a true hypermode is pushed to the score here; a saved false leaves
                // ScoreInfo.HyperMode as it was.
                if (objStrike.UserSelection.hypermode
                    && objStrike.ScoreInfo != null)
                {
                    objStrike.ScoreInfo.HyperMode = objStrike.UserSelection.hypermode;
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, CodeID + " " + JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
        }

        /// <summary>
        /// Changes to any other property, such as the heights, do not restart the reset timer.
        /// </summary>
        private void StrikeScore_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Score")
            {
                UpdateScore();
            }
        }

        /// <summary>
        /// True while the gear has opened the settings panel; AppArea_MouseEnter skips its hover
        /// overlay while it is set, and AppArea_MouseLeave clears it.
        /// </summary>
        private bool SettingsOn = false;
        /// <summary>
        /// Gear toggle: the first click refreshes the controls from saved state and swaps the bars
        /// for the settings panel, the second swaps back.
        /// </summary>
        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!SettingsOn)
                {
                    LoadSettings(null);
                    settingsPanel.Visibility = Visibility.Visible;
                    mainP1.Visibility = Visibility.Hidden;
                    mainP2.Visibility = Visibility.Hidden;
                    mainP3.Visibility = Visibility.Hidden;
                    mainP4.Visibility = Visibility.Hidden;
                    SettingsOn = true;
                }
                else
                {
                    SettingsOn = false;
                    mainP1.Visibility = Visibility.Visible;
                    mainP2.Visibility = Visibility.Visible;
                    mainP3.Visibility = Visibility.Visible;
                    mainP4.Visibility = Visibility.Visible;
                    settingsPanel.Visibility = Visibility.Hidden;
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, CodeID + " " + JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
        }

        /// <summary>
        /// By the time Click runs the checkbox has already toggled, so saving all control values
        /// stores the new ping state.
        /// </summary>
        private async void Ping_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await UpdateInstrument();
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, CodeID + " " + JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
        }

        /// <summary>
        /// Saves first so the stored popup flag matches the checkbox. Unchecking closes the window
        /// whose Uid equals CodeID; checking opens a new Popup placed from the saved size and
        /// position.
        /// </summary>
        private async void Popup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await UpdateInstrument();
                Window wind = GetPopupWindow(this.CodeID);
                // Popup names both the window type in the pattern and the checkbox field in
                // IsChecked.
                if (wind is Popup && Popup.IsChecked == false)
                {
                    wind.Close();
                }
                if (Popup.IsChecked == true)
                {
                    Popup popupWindow = new Popup(this.CodeID);
                    // A saved height of zero means no geometry was stored, so the window keeps its
                    // default size and position.
                    if (Instrument.UserSelection.height > 0)
                    {
                        popupWindow.Height = Instrument.UserSelection.height;
                        popupWindow.Width = Instrument.UserSelection.width;
                        popupWindow.Top = Instrument.UserSelection.Y;
                        popupWindow.Left = Instrument.UserSelection.X;
                    }
                    // GetPopupWindow finds this window later by comparing Uid with the code it is
                    // given.
                    popupWindow.Uid = this.Instrument.Code;
                    popupWindow.ShowInTaskbar = false;
                    popupWindow.Topmost = true;
                    popupWindow.Show();
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, CodeID + " " + JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }

        }

        /// <summary>
        /// Checking only saves; activation with defaults goes through btnActivate_Click. Unchecking
        /// rebuilds the view as inactive, gives the tile a fresh score, drops the instrument's
        /// ScoreInfo, closes any popup for this code and closes the settings panel.
        /// </summary>
        private async void Active_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await UpdateInstrument();
                if(Active.IsChecked == false)
                {
                    // Runs after the save, so it sees active false and hides the bars.
                    UserControl_Loaded(null,null);
                    strikeScore = new StrikeScore(this.CodeID);
                    Window wind = GetPopupWindow(this.CodeID);
                    if(this.Instrument != null)
                    {
                        this.Instrument.ScoreInfo = null;
                    }
                    if (wind is Popup)
                    {
                        wind.Close();
                    }
                    settingsPanel.Visibility = Visibility.Hidden;
                    SettingsOn = false;
                }
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, CodeID + " " + JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
        }

        /// <summary>
        /// The mouse-capture or keyboard-focus test lets only user picks save; selections set in
        /// code, such as by LoadSettings, are ignored.
        /// </summary>
        private async void cbLevels_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = e.OriginalSource as ComboBox;

            if (comboBox.IsMouseCaptureWithin || comboBox.IsKeyboardFocused)
            {
                await UpdateInstrument();
            }
            
        }

        /// <summary>
        /// Scans the application's open windows and returns the first whose Uid equals the code, of
        /// any window type, or null when none does.
        /// </summary>
        private Window GetPopupWindow(string code)
        {
            foreach (Window window in Application.Current.Windows)
            {
                if (window.Uid == code)
                {
                    return window;
                }
            }
            return null;
        }

        /// <summary>
        /// useSliderForLevels picks the source editors: false reads hypermode from the Hypermode
        /// checkbox and the level from cbLevels, true reads them from tgHyperMode and levelSlider,
        /// and the other hypermode editor is set to match. Returns the AddInstrument result, or
        /// false when the instrument isn't found or anything throws.
        /// </summary>
        private async Task<bool> UpdateInstrument(bool useSliderForLevels = false)
        {
            try
            {
                var objStrike = Globals.GetStrikeInstrument(this.CodeID);
                if (objStrike != null)
                {
                    // The first save creates the selection and ties it to the instrument's ID.
                    if (objStrike.UserSelection == null)
                    {
                        objStrike.UserSelection = new StrikeInstrumentUsers();
                        objStrike.UserSelection.InstID = objStrike.ID;
                    }
                    objStrike.UserSelection.ping = Ping.IsChecked.GetValueOrDefault();
                    objStrike.UserSelection.pingsound = Convert.ToString(cbSounds.SelectedValue);
                    objStrike.UserSelection.active = Active.IsChecked.GetValueOrDefault();
                    objStrike.UserSelection.popup = Popup.IsChecked.GetValueOrDefault();
                    if (useSliderForLevels)
                    {
                        objStrike.UserSelection.hypermode = tgHyperMode.IsChecked.GetValueOrDefault();
                        Hypermode.IsChecked = tgHyperMode.IsChecked;
                        if (objStrike.ScoreInfo != null)
                        {
                            objStrike.ScoreInfo.HyperMode = tgHyperMode.IsChecked.GetValueOrDefault();
                            objStrike.ScoreInfo.Notify();
                        }
                    }
                    else
                    {
                        objStrike.UserSelection.hypermode = Hypermode.IsChecked.GetValueOrDefault();
                        tgHyperMode.IsChecked = Hypermode.IsChecked;
                        if (objStrike.ScoreInfo != null)
                        {
                            objStrike.ScoreInfo.HyperMode = Hypermode.IsChecked.GetValueOrDefault();
                            objStrike.ScoreInfo.Notify();
                        }
                    }

                    if (!useSliderForLevels)
                    {
                        // Convert.ToInt32 on a null SelectedValue gives 0, so an unset combo saves
                        // level 0.
                        objStrike.UserSelection.triggerlevel = Convert.ToInt32(cbLevels.SelectedValue);
                    }
                    else
                    {
                        // The slider snaps to whole ticks from 1 to 10, so the conversion is
                        // exact; 3.0 saves 3.
                        objStrike.UserSelection.triggerlevel = Convert.ToInt32(levelSlider.Value);
                    }
                    // While a popup for this code is open, its current size and position are saved
                    // too, so the next open restores them.
                    Window popupWindow = GetPopupWindow(objStrike.Code);
                    if (popupWindow != null)
                    {
                        objStrike.UserSelection.height = popupWindow.Height;
                        objStrike.UserSelection.width = popupWindow.Width;
                        objStrike.UserSelection.Y = popupWindow.Top;
                        objStrike.UserSelection.X = popupWindow.Left;
                    }
                    // An inactive instrument drops all four neighbour window links.
                    if(!objStrike.UserSelection.active)
                    {
                        objStrike.UserSelection.leftwindowid = string.Empty;
                        objStrike.UserSelection.topwindowid = string.Empty;
                        objStrike.UserSelection.rightwindowid = string.Empty;
                        objStrike.UserSelection.bottomwindowid = string.Empty;
                    }
                    ApiOperations ops = new ApiOperations();
                    return await ops.AddInstrument(objStrike.UserSelection);
                }
                return false;
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, CodeID + " " + JsonConvert.SerializeObject(Globals.ActiveInstruments));
                return false;
            }
        }

        /// <summary>
        /// Builds a fresh selection with active, ping and popup on, hypermode off, size 100 by 80
        /// at 10,10, registers the instrument as active and rebuilds the view. Falls back to the
        /// Instrument property when Globals doesn't list the code.
        /// </summary>
        private void btnActivate_Click(object sender, RoutedEventArgs e)
        {
            lock (activateLock)
            {
                try
                {
                    var objStrike = Globals.GetStrikeInstrument(this.CodeID);
                    if (objStrike == null)
                    {
                        objStrike = this.Instrument;
                    }
                    var userSelection = new StrikeInstrumentUsers();
                    userSelection.active = true;
                    userSelection.ping = true;
                    userSelection.popup = true;
                    userSelection.pingsound = Convert.ToString(cbSounds.SelectedValue);
                    userSelection.InstID = objStrike.ID;
                    userSelection.height = 100;
                    userSelection.width = 80;
                    userSelection.hypermode = false;
                    userSelection.leftwindowid = string.Empty;
                    userSelection.topwindowid = string.Empty;
                    userSelection.rightwindowid = string.Empty;
                    userSelection.bottomwindowid = string.Empty;
                    var defaultPoint = new Point(10, 10);
                    userSelection.Y = defaultPoint.Y;
                    userSelection.X = defaultPoint.X;
                    // Sound and level come from whatever the combo boxes hold; unset values give
                    // an empty sound string and level 0.
                    userSelection.triggerlevel = Convert.ToInt32(cbLevels.SelectedValue);
                    objStrike.UserSelection = userSelection;



                    ApiOperations ops = new ApiOperations();
                    // The save is started without awaiting, so the registration below runs at
                    // once.
                    ops.AddInstrument(userSelection);
                    // Removing before adding keeps a single entry for this object when it was
                    // already listed.
                    Globals.ActiveInstruments.Remove(objStrike);
                    Globals.ActiveInstruments.Add(objStrike);
                    if (Globals.MainPage != null)
                    {
                        Globals.MainPage.AddSeries(objStrike);
                    }
                    // UserControl_Loaded then looks the instrument up again and re-binds to its
                    // ScoreInfo, or to a new score.
                    strikeScore = this.Instrument.ScoreInfo;
                    UserControl_Loaded(null, null);
                }
                catch (Exception ex)
                {
                    Globals.LogError(ex, CodeID + " " + JsonConvert.SerializeObject(Globals.ActiveInstruments));
                }
            }
        }

        /// <summary>
        /// Hover on an active tile refreshes the controls and shows the deactivate controls over
        /// the bars: the slider, HP and lock row in a popup, the Deactivate button in the main
        /// tile. Skipped while the gear's panel is open.
        /// </summary>
        private void AppArea_MouseEnter(object sender, MouseEventArgs e)
        {
            var objStrike = Globals.GetStrikeInstrument(this.CodeID);
            if (!SettingsOn
                && objStrike != null
                && objStrike.UserSelection != null
                && objStrike.UserSelection.active)
            {
                LoadSettings(objStrike);
                if (IsPopupMode)
                {
                    deActivate_popup.Visibility = Visibility.Visible;
                }
                else
                {
                    deActivate.Visibility = Visibility.Visible;
                }
                mainP1.Visibility = Visibility.Hidden;
                mainP2.Visibility = Visibility.Hidden;
                mainP3.Visibility = Visibility.Hidden;
                mainP4.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Leaving always closes both the settings panel and the hover controls and resets
        /// SettingsOn; the bars return only for an active instrument.
        /// </summary>
        private void AppArea_MouseLeave(object sender, MouseEventArgs e)
        {
            settingsPanel.Visibility = Visibility.Hidden;
            if (IsPopupMode)
            {
                deActivate_popup.Visibility = Visibility.Hidden;
            }
            else
            {
                deActivate.Visibility = Visibility.Hidden;
            }
            SettingsOn = false;
            var objStrike = Globals.GetStrikeInstrument(this.CodeID);
            if (objStrike != null
                && objStrike.UserSelection != null
                && objStrike.UserSelection.active)
            {
                mainP1.Visibility = Visibility.Visible;
                mainP2.Visibility = Visibility.Visible;
                mainP3.Visibility = Visibility.Visible;
                mainP4.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Unchecks Active and reuses Active_Click, so deactivation saves active false and tears
        /// down the same way; in a popup the main page then reloads its current tab.
        /// </summary>
        private void btnDeactivate_Click(object sender, RoutedEventArgs e)
        {
            Active.IsChecked = false;
            Active_Click(null, null); 
            if (IsPopupMode)
            {
                Globals.MainPage.ReloadCurrentTab();
            }
        }

        /// <summary>
        /// Same user-only guard as cbLevels_SelectionChanged.
        /// </summary>
        private async void cbSounds_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = e.OriginalSource as ComboBox;

            if (comboBox.IsMouseCaptureWithin || comboBox.IsKeyboardFocused)
            {
                await UpdateInstrument();
            }

        }

        /// <summary>
        /// Saves with the slider as the level source and the HP toggle as the hypermode source; the
        /// guard ignores the value LoadSettings assigns.
        /// </summary>
        private async void levelSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var slider = e.OriginalSource as Slider;
            if (slider.IsMouseCaptureWithin || slider.IsKeyboardFocused)
            {
                await UpdateInstrument(true);
            }
        }

        /// <summary>
        /// Detaches this tile from docked neighbours: clears its own four links, removes CodeID
        /// from every other instrument's links, and unlocks any neighbour left with none. Then
        /// disconnects the window in StickyWindowService and sends the cleared selection through
        /// ClearConnections.
        /// </summary>
        private async void btnLock_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                strikeScore.isLocked = false;
                foreach (var obj in Globals.ActiveInstruments)
                {
                    if (obj.UserSelection != null)
                    {
                        if (obj.Code == this.CodeID)
                        {
                            obj.UserSelection.leftwindowid = string.Empty;
                            obj.UserSelection.topwindowid = string.Empty;
                            obj.UserSelection.rightwindowid = string.Empty;
                            obj.UserSelection.bottomwindowid = string.Empty;
                        }
                        else
                        {
                            if (obj.UserSelection.leftwindowid == this.CodeID)
                            {
                                obj.UserSelection.leftwindowid = string.Empty;
                            }
                            if (obj.UserSelection.topwindowid == this.CodeID)
                            {
                                obj.UserSelection.topwindowid = string.Empty;
                            }
                            if (obj.UserSelection.rightwindowid == this.CodeID)
                            {
                                obj.UserSelection.rightwindowid = string.Empty;
                            }
                            if (obj.UserSelection.bottomwindowid == this.CodeID)
                            {
                                obj.UserSelection.bottomwindowid = string.Empty;
                            }
                            if (String.IsNullOrEmpty(obj.UserSelection.leftwindowid)
                                && String.IsNullOrEmpty(obj.UserSelection.topwindowid)
                                && String.IsNullOrEmpty(obj.UserSelection.rightwindowid)
                                && String.IsNullOrEmpty(obj.UserSelection.bottomwindowid)
                                && obj.ScoreInfo != null)
                            {
                                // Reached only for other instruments; one whose four links are all
                                // empty no longer counts as attached. A deactivated one has no
                                // score to unlock.
                                obj.ScoreInfo.isLocked = false;
                            }
                        }
                    }
                }
                StickyWindowService.Instance.DisconnectWindow(this.CodeID);
                ApiOperations ops = new ApiOperations();
                var instrument = Globals.GetStrikeInstrument(this.CodeID);
                await ops.ClearConnections(instrument.UserSelection);
            }
            catch(Exception ex)
            {
                Globals.LogError(ex, CodeID);
            }
        }

        /// <summary>
        /// Wired to Click, so it runs on both check and uncheck and saves with the popup editors as
        /// the source.
        /// </summary>
        private async void tgHyperMode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await UpdateInstrument(true);
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, CodeID + " " + JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
        }

        /// <summary>
        /// Saves with the checkbox and combo as the source; UpdateInstrument then sets the HP
        /// toggle to match.
        /// </summary>
        private async void Hypermode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
               await UpdateInstrument();
            }
            catch (Exception ex)
            {
                Globals.LogError(ex, CodeID + " " + JsonConvert.SerializeObject(Globals.ActiveInstruments));
            }
        }
    }
    /// <summary>
    /// Converts a score height to pixels as WindowHeight / 15 × value; with WindowHeight 300, a
    /// value of 4 gives 300 / 15 × 4 = 80. WindowHeight is set on the resource instance in
    /// UserControl_Loaded.
    /// </summary>
    public class HeightConverter : IValueConverter
    {
        public double WindowHeight { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value is unboxed directly, so the bound property must supply a double.
            return WindowHeight / 15 * (double)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only one-way bindings use this converter, so nothing ever converts back.
            throw new NotSupportedException();
        }
    }
}
