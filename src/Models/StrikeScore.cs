/*
 * Holds the live score for one instrument code and turns each new value into the bar heights,
 * title text, colour and visibility values a bound window shows. Setting Score saves the old value
 * in PreviousScore and fills the green pair of heights for positive values or the red pair for
 * negative ones, zeroing the other pair. It then calls Notify, which raises PropertyChanged for
 * every derived property at once. HyperMode is a plain field, so a change to it appears only once
 * Notify runs.
 */
using System.Collections.Generic;
using System.Linq;
using TellaLor.Properties;
using System.Windows;
using System.Windows.Media;

namespace TellaLor.Models
{
    public class StrikeScore : System.ComponentModel.INotifyPropertyChanged
    {
        double score = 0;
        double previousScore = 0;
        bool islocked = false;
        public bool HyperMode = false;
        public StrikeScore(string c)
        {
            Code = c; 
        }

        public string Code { get; set; }
        public string CodeHeader { get { return Code; } }
        /// <summary>
        /// The ping sound sets that DetailsPage.CacheSounds loads, and the trigger levels of the
        /// popup's level slider, offered by the tile's combo boxes.
        /// </summary>
        public List<string> Sounds { get; } = new List<string> { "geiger", "snap", "chirp", "string" };
        public List<int> Levels { get; } = Enumerable.Range(1, 10).ToList();
        /// <summary>
        /// A positive score gets an explicit plus sign: 3 gives "+3", -2 gives "-2" and 0 gives
        /// "0".
        /// </summary>
        public string WindowTitle { get {
                if (Score>0)
                {
                    return "+" + Score.ToString();
                }
                else
                {
                    return Score.ToString();
                }
            } }
        public double PreviousScore
        {
            get
            {
                return previousScore;
            }
        }
        public double Score
        {
            get
            {
                return score;
            }
            set
            {


                // The _Previous height is the old score only when the bar shrinks. From 5 to 8
                // gives GreenHeight 8 and GreenHeight_Previous 0, while from 5 to 3 gives 3 and 5.
                // Red heights are stored positive: from -2 to -6 gives RedHeight 6 and previous 0,
                // while from -2 to -1 gives 1 and 2.
                if (value > 0)
                {
                    previousScore = score;
                    RedHeight = 0;
                    RedHeight_Previous = 0;
                    if (value > previousScore)
                    {
                        GreenHeight_Previous = 0;
                    }
                    else
                    {
                        GreenHeight_Previous = previousScore;
                    }
                    GreenHeight = value;
                }
                else if (value < 0)
                {
                    previousScore = score;
                    GreenHeight = 0;
                    GreenHeight_Previous = 0;
                    if (value < previousScore)
                    {
                        RedHeight_Previous = 0;
                    }
                    else
                    {
                        RedHeight_Previous =( previousScore*-1);
                    }
                    RedHeight = (value*-1);
                }

                // A value of exactly 0 skips both branches, so the heights and PreviousScore keep
                // their old values.
                score = value;

                Notify();
            }
        }
        /// <summary>
        /// The derived getters have no setters, and the height auto-properties notify nothing when
        /// assigned, so every bound property is announced here.
        /// </summary>
        public void Notify()
        {
            OnPropertyChanged("Score");
            OnPropertyChanged("HyperModeVisibility");
            OnPropertyChanged("ScoreVisibility");
            OnPropertyChanged("WindowTitle");
            OnPropertyChanged("PreviousScore");
            
            OnPropertyChanged("ScoreColor");

            OnPropertyChanged("GreenHeight");
            OnPropertyChanged("GreenHeight_Previous");
            OnPropertyChanged("RedHeight_Previous");
            OnPropertyChanged("RedHeight");
            OnPropertyChanged("LockedButtonVisibility");
        }

        /// <summary>
        /// The brush is grey while both heights are zero, as before any nonzero score. Otherwise it
        /// comes from the NegativeColor or PostiveColor setting, converted on every get, so a value
        /// BrushConverter cannot parse throws here.
        /// </summary>
        public Brush ScoreColor
        {
            get
            {

                if (GreenHeight == 0 && RedHeight == 0)
                {
                    return (Brush)new BrushConverter().ConvertFrom("#b8b8b8");
                }
                else if (Score < 0)
                {
                    return (Brush)new System.Windows.Media.BrushConverter().ConvertFrom(Settings.Default.NegativeColor);
                }
                else
                {
                    return (Brush)new System.Windows.Media.BrushConverter().ConvertFrom(Settings.Default.PostiveColor);
                }
            }
        }
        public bool isLocked
        {
            get
            {
                return islocked;
            }
            // Runs the full Notify set even when the value is unchanged, which refreshes
            // LockedButtonVisibility.
            set
            {
                islocked = value;
                Notify();
            }
        }
        public Visibility LockedButtonVisibility
        {
            get
            {
                if (isLocked)
                {
                    return System.Windows.Visibility.Visible;
                }
                else
                {
                    return System.Windows.Visibility.Collapsed;
                }
            }
        }
        public Visibility HyperModeVisibility
        {
            get
            {
                if (HyperMode)
                {
                    return System.Windows.Visibility.Visible;
                }
                else
                {
                    return System.Windows.Visibility.Collapsed;
                }
            }
        }
        /// <summary>
        /// The inverse of HyperModeVisibility, so exactly one of the two is visible at any time.
        /// </summary>
        public Visibility ScoreVisibility
        {
            get
            {
                if (HyperMode)
                {
                    return System.Windows.Visibility.Collapsed;
                }
                else
                {
                    return System.Windows.Visibility.Visible;
                }
            }
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string PropertyName)
        {

            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(PropertyName));
            }
        }
        public double WindowHeight { get; set; }
        public double RedHeight { get; set; }
        public double GreenHeight { get; set; }
        public double GreenHeight_Previous { get; set; }
        public double RedHeight_Previous { get; set; }
    }
}
