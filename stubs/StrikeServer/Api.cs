/*
 * Stand-in for the vendor's HTTP service under /fjapps/strike/, which can't be had. It keeps one
 * account, its workspaces and the instrument selections of each workspace in memory. Every call
 * takes a JSON body; all but sign-in and the password calls need the token that sign-in handed out.
 * The password reset code is printed on the console in place of an e-mail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Owin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StrikeServer
{
    public class Profile
    {
        public int StrikeProfileID { get; set; }
        public string Name { get; set; }
        public string PositiveColor { get; set; }
        public string NegativeColor { get; set; }
        public string DeviceID { get; set; }
        public bool IsDefault { get; set; }
    }

    public class Instrument
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public int CatID { get; set; }
        public JObject UserSelection { get; set; }
    }

    public static class Api
    {
        private static readonly string[] WindowIds = { "leftwindowid", "topwindowid", "rightwindowid", "bottomwindowid" };
        private static readonly string[] Categories = { "Crypto", "Forex", "Indices", "Commodities", "Stocks", "Bonds" };

        public static readonly Instrument[] Instruments = new[]
        {
            "Bitcoin/BTCUSD", "Ethereum/ETHUSD", "Euro Dollar/EURUSD", "Pound Dollar/GBPUSD", "Dow Jones/US30", "Nasdaq 100/NAS100",
            "Gold/XAUUSD", "Crude Oil/USOIL", "Apple/AAPL", "Microsoft/MSFT", "US 10 Year/US10Y", "Bund/DE10Y"
        }.Select((x, i) => new Instrument { ID = i + 1, Name = x.Split('/')[0], Code = x.Split('/')[1], CatID = i / 2 + 1 }).ToArray();

        public static string Username;
        public static string Password;
        private static string resetCode;
        private static readonly HashSet<string> Tokens = new HashSet<string>();
        private static readonly List<Profile> Profiles = new List<Profile>();
        /// <summary>
        /// Instrument selections by workspace ID, each the JSON the client last posted for it.
        /// </summary>
        private static readonly Dictionary<int, List<JObject>> Selections = new Dictionary<int, List<JObject>>();
        private static readonly Random Random = new Random();
        private static int lastId;

        public static async Task Handle(IOwinContext context)
        {
            var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            var request = string.IsNullOrWhiteSpace(body) ? new JObject() : JToken.Parse(body);
            int status = 200;
            object result;
            lock (Profiles)
            {
                if (!IsOpen(context.Request.Path.Value) && !Tokens.Contains(context.Request.Headers.Get("token") ?? ""))
                {
                    status = 401;
                    result = "Not signed in";
                }
                else
                {
                    int.TryParse(context.Request.Headers.Get("profileID"), out var profileId);
                    result = Dispatch(context.Request.Path.Value, request, profileId, ref status);
                }
            }
            context.Response.StatusCode = status;
            context.Response.ContentType = status == 200 ? "application/json" : "text/plain";
            await context.Response.WriteAsync(status == 200 ? JsonConvert.SerializeObject(result) : (string)result);
        }

        private static bool IsOpen(string path)
        {
            return path == "/login" || path == "/requestpasswordcode" || path == "/updatepassword";
        }

        private static object Dispatch(string path, JToken request, int profileId, ref int status)
        {
            switch (path)
            {
                case "/login":
                    if ((string)request["username"] != Username || (string)request["password"] != Password)
                    {
                        status = 401;
                        return "Invalid username or password";
                    }
                    var token = Guid.NewGuid().ToString("N");
                    Tokens.Add(token);
                    return new { userid = 1, username = Username, token };
                case "/requestpasswordcode":
                    if ((string)request["username"] != Username)
                    {
                        status = 404;
                        return "Unknown user";
                    }
                    resetCode = Random.Next(100000, 1000000).ToString();
                    Console.WriteLine("Reset code for " + Username + ": " + resetCode);
                    return true;
                case "/updatepassword":
                    if ((string)request["username"] != Username || resetCode == null || (string)request["code"] != resetCode)
                    {
                        status = 401;
                        return "Invalid or expired code";
                    }
                    Password = (string)request["password"];
                    resetCode = null;
                    return true;
                case "/getprofiles":
                    return Profiles;
                case "/CreateDefaultWorkspaceAndMigrate":
                    if (Profiles.Count == 0) AddProfile("Default").IsDefault = true;
                    return true;
                case "/SaveWorkspace":
                    return SaveWorkspace(request.ToObject<Profile>());
                case "/SaveAsWorkspace":
                    return SaveAsWorkspace(request.ToObject<Profile>());
                case "/DeleteWorkspace":
                    var deleted = request.ToObject<Profile>().StrikeProfileID;
                    Selections.Remove(deleted);
                    return Profiles.RemoveAll(x => x.StrikeProfileID == deleted) > 0;
                case "/SetDefaultProfile":
                    var chosen = request.ToObject<Profile>().StrikeProfileID;
                    Profiles.ForEach(x => x.IsDefault = x.StrikeProfileID == chosen);
                    return true;
                case "/getcategories":
                    return Categories.Select((x, i) => new { ID = i + 1, Name = x });
                case "/getinstrumentsv2":
                    return GetInstruments((int)request["catID"], profileId);
                case "/AddUserInstrumentv2":
                    return AddSelection((JObject)request, profileId);
                case "/ClearConnections":
                    return ClearConnections((int)request["InstID"], profileId);
                case "/DeleteUserInstrument":
                    var id = (int)request["ID"];
                    return Selections.Values.Sum(x => x.RemoveAll(s => (int)s["ID"] == id)) > 0;
                case "/getData":
                    return PriceFeed.Bars((string)request["code"]);
                default:
                    status = 404;
                    return "Unknown call " + path;
            }
        }

        private static Profile AddProfile(string name)
        {
            var profile = new Profile { StrikeProfileID = ++lastId, Name = name };
            Profiles.Add(profile);
            Selections[profile.StrikeProfileID] = new List<JObject>();
            return profile;
        }

        /// <summary>
        /// ID 0 makes a new workspace; any other ID renames that workspace.
        /// </summary>
        private static bool SaveWorkspace(Profile posted)
        {
            if (posted.StrikeProfileID == 0)
            {
                AddProfile(posted.Name);
                return true;
            }
            var profile = Profiles.FirstOrDefault(x => x.StrikeProfileID == posted.StrikeProfileID);
            if (profile == null) return false;
            profile.Name = posted.Name;
            return true;
        }

        /// <summary>
        /// A new workspace under the posted name with a copy of the posted workspace's selections.
        /// </summary>
        private static bool SaveAsWorkspace(Profile posted)
        {
            if (!Selections.TryGetValue(posted.StrikeProfileID, out var source)) return false;
            var copy = AddProfile(posted.Name);
            foreach (var selection in source)
            {
                var clone = (JObject)selection.DeepClone();
                clone["ID"] = ++lastId;
                Selections[copy.StrikeProfileID].Add(clone);
            }
            return true;
        }

        /// <summary>
        /// Category 0 or -1 lists every instrument; each carries its selection in that workspace.
        /// </summary>
        private static List<Instrument> GetInstruments(int catId, int profileId)
        {
            Selections.TryGetValue(profileId, out var selections);
            return Instruments.Where(x => catId <= 0 || x.CatID == catId).Select(x => new Instrument
            {
                ID = x.ID, Name = x.Name, Code = x.Code, CatID = x.CatID,
                UserSelection = selections?.FirstOrDefault(s => (int)s["InstID"] == x.ID)
            }).ToList();
        }

        private static bool AddSelection(JObject selection, int profileId)
        {
            if (!Selections.TryGetValue(profileId, out var selections)) return false;
            var old = selections.FirstOrDefault(s => (int)s["InstID"] == (int)selection["InstID"]);
            selection["ID"] = old != null ? old["ID"] : ++lastId;
            selections.Remove(old);
            selections.Add(selection);
            return true;
        }

        /// <summary>
        /// Clears the selection's four window links and takes its code out of the links of the
        /// workspace's other selections.
        /// </summary>
        private static bool ClearConnections(int instId, int profileId)
        {
            var code = Instruments.FirstOrDefault(x => x.ID == instId)?.Code;
            if (code == null || !Selections.TryGetValue(profileId, out var selections)) return false;
            foreach (var selection in selections)
            {
                foreach (var side in WindowIds)
                {
                    if ((int)selection["InstID"] == instId || (string)selection[side] == code) selection[side] = "";
                }
            }
            return true;
        }
    }
}
