/*
 * Checks rules that run without WPF: StrikeScore's bar heights, how TrulyObservableCollection
 * forwards item changes, the Globals lookup of active instruments, and error logging through NLog.
 * Globals.ActiveInstruments is static, so the lookup test replaces it outright.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using TellaLor.Common;
using TellaLor.Models;
using Xunit;

namespace TellaLor.Tests
{
    /// <summary>
    /// The rules under the screens that run without WPF.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void Score_keeps_the_old_height_only_while_the_bar_shrinks()
        {
            // The initializer sets 5 first, so 8 is a rise: the height becomes 8 and no previous
            // height is kept. Falling to 3 then keeps 8 as the previous height.
            var score = new StrikeScore("BTCUSD") { Score = 5 };
            score.Score = 8;
            Assert.Equal((8.0, 0.0), (score.GreenHeight, score.GreenHeight_Previous));
            score.Score = 3;
            Assert.Equal((3.0, 8.0), (score.GreenHeight, score.GreenHeight_Previous));

            // A negative score empties the green bar and its previous height. The red bar follows
            // the same rule on the magnitude, so -6 then -1 gives 1 with 6 kept.
            score.Score = -2;
            Assert.Equal((0.0, 0.0), (score.GreenHeight, score.GreenHeight_Previous));
            score.Score = -6;
            Assert.Equal((6.0, 0.0), (score.RedHeight, score.RedHeight_Previous));
            score.Score = -1;
            Assert.Equal((1.0, 6.0), (score.RedHeight, score.RedHeight_Previous));
        }

        [Fact]
        public void A_zero_score_keeps_the_heights()
        {
            var score = new StrikeScore("BTCUSD") { Score = -4 };
            var changed = new List<string>();
            score.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            // Zero changes neither bar, so red stays at 4, yet Score is still announced.
            score.Score = 0;
            Assert.Equal((4.0, 0.0), (score.RedHeight, score.Score));
            Assert.Contains("Score", changed);
        }

        [Fact]
        public void An_item_change_resets_the_collection_until_the_item_is_removed()
        {
            var profile = new StrikeProfiles();
            var cleared = new StrikeProfiles();
            var profiles = new TrulyObservableCollection<StrikeProfiles> { profile, cleared };
            var events = new List<string>();
            profiles.CollectionChanged += (s, e) => events.Add(e.Action.ToString());
            profiles.ItemPropertyChanged += (s, e) => events.Add(e.PropertyName + " of " + (s == profile));

            // One item change raises a Reset on the collection before ItemPropertyChanged, whose
            // sender is the item itself.
            profile.NotifyDefaultChanged();
            Assert.Equal(new[] { "Reset", "IsDefault of True" }, events);

            // Removing one item and clearing the other must both unhook them, so their later
            // changes raise nothing.
            profiles.Remove(profile);
            profiles.Clear();
            events.Clear();
            profile.NotifyDefaultChanged();
            cleared.NotifyDefaultChanged();
            Assert.Empty(events);
        }

        [Fact]
        public void GetStrikeInstrument_finds_an_active_instrument_by_code()
        {
            var instrument = new StrikeInstruments { Code = "EURUSD" };
            Globals.ActiveInstruments = new List<StrikeInstruments> { new StrikeInstruments { Code = "BTCUSD" }, instrument };
            Assert.Same(instrument, Globals.GetStrikeInstrument("EURUSD"));
            Assert.Null(Globals.GetStrikeInstrument("GBPUSD"));
        }

        [Fact]
        public void Errors_are_written_to_the_log_file()
        {
            Globals.LogError(new InvalidOperationException("meter failed"), "while testing");
            // Flushing makes NLog write the entry before the logs folder under the app path is
            // read.
            NLog.LogManager.Flush();
            var log = Directory.GetFiles(Path.Combine(Globals.GetAppPath(), "logs")).Select(File.ReadAllText);
            Assert.Contains(log, x => x.Contains("while testing") && x.Contains("meter failed"));
        }
    }
}
