/*
 * Client for the vendor's HTTP service. Every method builds a new HttpClient, POSTs JSON to an
 * endpoint path appended to baseUrl, reads the reply body as a string and deserializes it with
 * Newtonsoft.Json into models such as User, StrikeProfiles, StrikeInstrumentCategory,
 * StrikeInstruments and BarInfo. The sign-in and password methods send no token. Every other call
 * adds a token header read from Globals.LoggedInUser, so AuthenticateUser must succeed and its
 * result must be stored there first. Instrument calls also read Globals.CurrentProfileID to tie
 * the request to the active workspace. Error handling differs per method: some return null or a
 * status code, and others throw.
 */
using TellaLor.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace TellaLor.Operations
{
    class ApiOperations
    {
        /// <summary>
        /// Assigned only in the constructor and never changed afterwards. Each endpoint path is
        /// appended by plain concatenation, so every path must begin with a slash.
        /// </summary>
        private string baseUrl = "";
        public ApiOperations()
        {
            baseUrl = Properties.Settings.Default.ApiUrl;
        }


        #region User Operations
        /// <summary>
        /// Posts the credentials and device ID as one JSON object. An OK reply is deserialized into
        /// a User. Any other status, network error or parse error is caught and becomes null, so
        /// callers test for null instead of catching.
        /// </summary>
        public async Task<User> AuthenticateUser(string username, string password, string deviceID)
        {
            try
            {
                var uri = baseUrl + "/fjapps/strike/login";

                var request = new
                {
                    username = username,
                    password = password,
                    deviceID = deviceID
                };
                var json = JsonConvert.SerializeObject(request);
                using (var client = new HttpClient())
                {
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    var response = await client.PostAsync(uri, content);
                    // The body is read before the status check so that the text of a failure reply
                    // can become the exception message.
                    var reply = await response.Content.ReadAsStringAsync();
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        return JsonConvert.DeserializeObject<User>(reply);
                    }
                    else
                    {
                        throw (new Exception(reply));
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Returns true on OK. Any other status throws an Exception carrying the reply body, and
        /// network errors propagate because nothing here catches them.
        /// </summary>
        public async Task<bool> SendResetCode(string username)
            {
                var uri = baseUrl + "/fjapps/strike/requestpasswordcode";

                var request = new
                {
                    username = username                   
                };
                var json = JsonConvert.SerializeObject(request);
                using (var client = new HttpClient())
                {
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    var response = await client.PostAsync(uri, content);
                    var reply = await response.Content.ReadAsStringAsync();
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        return true;
                    }
                    else
                    {
                        throw (new Exception(reply));
                    }
                }
            }
        /// <summary>
        /// OK and Unauthorized come back as values, so the caller can handle a 401 reply without
        /// catching. Every other status throws, with the reply body as the message.
        /// </summary>
        public async Task<System.Net.HttpStatusCode> UpdatePassword(string username, string password, string code)
        {
            var uri = baseUrl + "/fjapps/strike/updatepassword";

            var request = new
            {
                username = username,
                password = password,
                code = code
            };
            var json = JsonConvert.SerializeObject(request);
            using (var client = new HttpClient())
            {
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(uri, content);
                var reply = await response.Content.ReadAsStringAsync();
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    return response.StatusCode;
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    return System.Net.HttpStatusCode.Unauthorized;
                }
                else
                {
                    throw (new Exception(reply));
                }
            }
        }
        #endregion
        #region Profile Operations
        /// <summary>
        /// Posts with no body and never checks the status, so whatever text comes back goes
        /// straight to the deserializer.
        /// </summary>
        public async Task<List<StrikeProfiles>> GetStrikeProfiles()
        {
            var uri = baseUrl + "/fjapps/strike/getprofiles";
            // The collection initializer puts the token on DefaultRequestHeaders, so it goes out
            // with every request on this client. A null Globals.LoggedInUser throws here, before
            // any request is sent.
            using (var client = new HttpClient() { DefaultRequestHeaders = { { "token", Globals.LoggedInUser.token } } })
            {
                var res = await client.PostAsync(uri, null);
                var reply = await res.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<List<StrikeProfiles>>(reply);
            }
        }
        /// <summary>
        /// The reply body is parsed as a JSON boolean and returned as the result. The status code
        /// is not checked.
        /// </summary>
        public async Task<bool> CreateDefaultWorkspaceAndMigrate()
        {
            var uri = baseUrl + "/fjapps/strike/CreateDefaultWorkspaceAndMigrate";
            var json = JsonConvert.SerializeObject("[]");
            using (var client = new HttpClient() { DefaultRequestHeaders = { { "token", Globals.LoggedInUser.token } } })
            {
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(uri, content);
                var reply = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<bool>(reply);
            }
        }
        /// <summary>
        /// Posts the whole StrikeProfiles object. Newtonsoft serializes public getters as well, so
        /// the three Visibility properties are sent along with the name, colours and IsDefault. The
        /// boolean reply is returned.
        /// </summary>
        public async Task<bool> SaveWorkspace(StrikeProfiles newProfile)
        {
            var uri = baseUrl + "/fjapps/strike/SaveWorkspace";
            var json = JsonConvert.SerializeObject(newProfile);
            using (var client = new HttpClient() { DefaultRequestHeaders = { { "token", Globals.LoggedInUser.token } } })
            {
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(uri, content);
                var reply = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<bool>(reply);
            }
        }
        /// <summary>
        /// Same request shape as SaveWorkspace, sent to the SaveAsWorkspace path. The result is the
        /// boolean in the reply body.
        /// </summary>
        public async Task<bool> SaveAsWorkspace(StrikeProfiles newProfile)
        {
            var uri = baseUrl + "/fjapps/strike/SaveAsWorkspace";
            var json = JsonConvert.SerializeObject(newProfile);
            using (var client = new HttpClient() { DefaultRequestHeaders = { { "token", Globals.LoggedInUser.token } } })
            {
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(uri, content);
                var reply = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<bool>(reply);
            }
        }
        /// <summary>
        /// Posts the full profile object rather than just its ID, and returns the boolean reply
        /// unchanged.
        /// </summary>
        public async Task<bool> DeleteWorkspace(StrikeProfiles newProfile)
        {
            var uri = baseUrl + "/fjapps/strike/DeleteWorkspace";
            var json = JsonConvert.SerializeObject(newProfile);
            using (var client = new HttpClient() { DefaultRequestHeaders = { { "token", Globals.LoggedInUser.token } } })
            {
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(uri, content);
                var reply = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<bool>(reply);
            }
        }
        /// <summary>
        /// Returns true as soon as a reply body has been read, whatever its status or content. Only
        /// transport failures surface, and the catch rethrows them unchanged.
        /// </summary>
        internal async Task<bool> SetDefaultProfile(StrikeProfiles profile)
        {
            try
            {
                var uri = baseUrl + "/fjapps/strike/SetDefaultProfile";
                var json = JsonConvert.SerializeObject(profile);
                using (var client = new HttpClient() { DefaultRequestHeaders = { { "token", Globals.LoggedInUser.token } } })
                {
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    var response = await client.PostAsync(uri, content);
                    var reply = await response.Content.ReadAsStringAsync();
                    return true;
                }

            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion
        #region Strike Instrument Operations
        /// <summary>
        /// Fetches categories with an empty POST. Each StrikeInstrumentCategory builds its own icon
        /// path from its ID.
        /// </summary>
        public async Task<List<StrikeInstrumentCategory>> GetCategory()
        {
            var uri = baseUrl + "/fjapps/strike/getcategories";
            using (var client = new HttpClient() { DefaultRequestHeaders = { { "token", Globals.LoggedInUser.token } } })
            {
                var res = await client.PostAsync(uri, null);
                var reply = await res.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<List<StrikeInstrumentCategory>>(reply);
            }
        }
        /// <summary>
        /// Unlike the other calls, this one also sends a profileID header, so the active workspace
        /// ID travels with the token. The request body is just the category ID.
        /// </summary>
        public async Task<List<StrikeInstruments>> GetInstruments(int catID)
        {
            var uri = baseUrl + "/fjapps/strike/getinstrumentsv2";
            var request = new
            {
                catID = catID
            };
            var json = JsonConvert.SerializeObject(request);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            using (var client = new HttpClient() { DefaultRequestHeaders = { { "token", Globals.LoggedInUser.token }, { "profileID", Globals.CurrentProfileID.ToString() } } })
            {
                var response = await client.PostAsync(uri, content);
                var res = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<List<StrikeInstruments>>(res);
            }
        }
        /// <summary>
        /// The ProfileID header is added after the client is built rather than in the initializer.
        /// HTTP header names are case-insensitive, so it counts as the same header as profileID in
        /// GetInstruments.
        /// </summary>
        public async Task<bool> AddInstrument(StrikeInstrumentUsers strike)
        {
            var uri = baseUrl + "/fjapps/strike/AddUserInstrumentv2";
            var json = JsonConvert.SerializeObject(strike);
            using (var client = new HttpClient() { DefaultRequestHeaders = { { "token", Globals.LoggedInUser.token } } })
            {
                client.DefaultRequestHeaders.Add("ProfileID", Globals.CurrentProfileID.ToString());
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(uri, content);
                var res = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<bool>(res);
            }

        }
        /// <summary>
        /// Uses the same token and ProfileID headers and the same body shape as AddInstrument, and
        /// returns the server's boolean.
        /// </summary>
        public async Task<bool> ClearConnections(StrikeInstrumentUsers strike)
        {
            var uri = baseUrl + "/fjapps/strike/ClearConnections";
            var json = JsonConvert.SerializeObject(strike);
            using (var client = new HttpClient() { DefaultRequestHeaders = { { "token", Globals.LoggedInUser.token } } })
            {
                client.DefaultRequestHeaders.Add("ProfileID", Globals.CurrentProfileID.ToString());
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(uri, content);
                var res = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<bool>(res);
            }

        }
        /// <summary>
        /// Sends only the token, with no ProfileID header. Exceptions pass through the catch
        /// unchanged.
        /// </summary>
        public async Task<bool> DeleteInstrument(StrikeInstrumentUsers strike)
        {
            try
            {
                var uri = baseUrl + "/fjapps/strike/DeleteUserInstrument";
                var json = JsonConvert.SerializeObject(strike);
                using (var client = new HttpClient() { DefaultRequestHeaders = { { "token", Globals.LoggedInUser.token } } })
                {
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    var response = await client.PostAsync(uri, content);
                    var res = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<bool>(res);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Posts the instrument code as a one-field object and deserializes the JSON array into
        /// BarInfo objects by field name. The status is not checked, and errors rethrow to the
        /// caller.
        /// </summary>
        public async Task<List<BarInfo>> GetData(string code)
        {
            try
            {
                var uri = baseUrl + "/fjapps/strike/getData";
                var request = new
                {
                    code = code
                };
                var json = JsonConvert.SerializeObject(request);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                using (var client = new HttpClient() { DefaultRequestHeaders = { { "token", Globals.LoggedInUser.token } } })
                {
                    var response = await client.PostAsync(uri, content);
                    var res = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<List<BarInfo>>(res);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
