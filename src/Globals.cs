/*
 * Application-wide state shared by the pages, the tiles, the popups and ApiOperations: the
 * signed-in user, the chosen workspace, the main page, the newest meter popup and the active
 * instruments. Errors and information go through NLog to the log file set up in NLog.config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NLog;
using TellaLor.Models;
using TellaLor.Pages;

namespace TellaLor
{
    static class Globals
    {
        public static Logger Logger = LogManager.GetCurrentClassLogger();
        public static User LoggedInUser { get; set; }
        public static int CurrentProfileID { get; set; }
        public static DetailsPage MainPage { get; set; }
        public static Window MostRecentPopup { get; set; }
        public static List<StrikeInstruments> ActiveInstruments { get; set; } = new List<StrikeInstruments>();

        /// <summary>
        /// The active instrument with that code, or null when none is listed.
        /// </summary>
        public static StrikeInstruments GetStrikeInstrument(string code)
        {
            return ActiveInstruments.FirstOrDefault(x => x.Code == code);
        }

        public static void LogError(Exception ex, string info)
        {
            Logger.Error(ex, info);
        }

        /// <summary>
        /// The folder of the running program, below which Resources/Sounds is copied.
        /// </summary>
        public static string GetAppPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}
