using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using TellaLor.Models;
using TellaLor.Operations;
using Xunit;

namespace TellaLor.Tests
{
    /// <summary>
    /// The calls the pages make, through ApiOperations and Globals as the pages use them, against
    /// the stand-in server.
    /// </summary>
    [Collection("StrikeServer")]
    public class ApiOperationsTests
    {
        /// <summary>
        /// Every test in the StrikeServer collection shares this one server process.
        /// </summary>
        private readonly StrikeServerFixture server;
        private readonly ApiOperations api = new ApiOperations();

        public ApiOperationsTests(StrikeServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Single throws if two workspaces share the name, so each test must pass a fresh one.
        /// </summary>
        private async Task<StrikeProfiles> NewWorkspace(string name)
        {
            await server.SignIn();
            Assert.True(await api.SaveWorkspace(new StrikeProfiles { Name = name }));
            var workspace = (await api.GetStrikeProfiles()).Single(x => x.Name == name);
            Globals.CurrentProfileID = workspace.StrikeProfileID;
            return workspace;
        }

        private async Task<StrikeInstruments> Instrument(string code)
        {
            // Category 0 lists instruments from more than one category, so any code can be found
            // here; Single throws if the code is absent or listed twice.
            return (await api.GetInstruments(0)).Single(x => x.Code == code);
        }

        private async Task<StrikeInstrumentUsers> Select(string code, string rightwindowid = "", string leftwindowid = "")
        {
            // The read-back tests compare against these fixed values: trigger level 3, sound
            // "snap" and popup on. Empty window ids mean no linked neighbour.
            var selection = new StrikeInstrumentUsers { InstID = (await Instrument(code)).ID, active = true, popup = true, ping = true, pingsound = "snap", triggerlevel = 3, rightwindowid = rightwindowid, leftwindowid = leftwindowid };
            Assert.True(await api.AddInstrument(selection));
            return selection;
        }

        [Fact]
        public async Task Sign_in_gives_the_user_with_a_token_and_a_wrong_password_gives_null()
        {
            var user = await api.AuthenticateUser(StrikeServerFixture.Username, server.Password, "device");
            Assert.Equal(StrikeServerFixture.Username, user.username);
            Assert.False(string.IsNullOrEmpty(user.token));
            Assert.Null(await api.AuthenticateUser(StrikeServerFixture.Username, "wrong", "device"));
        }

        [Fact]
        public async Task Password_reset_takes_the_sent_code_and_refuses_a_wrong_one()
        {
            server.ClearOutput();
            Assert.True(await api.SendResetCode(StrikeServerFixture.Username));
            // Clearing first makes WaitForLine wait for this request's line rather than return an
            // older one. The code is the last space-separated word of that line.
            var code = server.WaitForLine("Reset code for").Split(' ').Last();

            // Appending a digit gives a code that cannot match, for example 4821 becomes 48210.
            Assert.Equal(HttpStatusCode.Unauthorized, await api.UpdatePassword(StrikeServerFixture.Username, "changed", code + "0"));
            Assert.Equal(HttpStatusCode.OK, await api.UpdatePassword(StrikeServerFixture.Username, "changed", code));
            Assert.Null(await api.AuthenticateUser(StrikeServerFixture.Username, server.Password, "device"));
            // The fixture's SignIn uses this property, so it must change right after the reset or
            // every later sign-in fails.
            server.Password = "changed";
            await server.SignIn();
            // An unknown user makes SendResetCode throw rather than return false.
            await Assert.ThrowsAnyAsync<Exception>(() => api.SendResetCode("nobody"));
        }

        [Fact]
        public async Task Workspaces_are_created_renamed_made_default_and_deleted()
        {
            await server.SignIn();
            Assert.Contains(await api.GetStrikeProfiles(), x => x.IsDefault && x.Name == "Default");

            var workspace = await NewWorkspace("Morning");
            workspace.Name = "Evening";
            // Saving a workspace that already has an ID renames it in place.
            Assert.True(await api.SaveWorkspace(workspace));
            Assert.Single(await api.GetStrikeProfiles(), x => x.Name == "Evening" && x.StrikeProfileID == workspace.StrikeProfileID);

            await api.SetDefaultProfile(workspace);
            Assert.Equal(workspace.StrikeProfileID, (await api.GetStrikeProfiles()).Single(x => x.IsDefault).StrikeProfileID);

            Assert.True(await api.DeleteWorkspace(workspace));
            Assert.DoesNotContain(await api.GetStrikeProfiles(), x => x.StrikeProfileID == workspace.StrikeProfileID);
        }

        [Fact]
        public async Task Save_as_copies_the_workspace_with_its_selections()
        {
            var source = await NewWorkspace("Source");
            await Select("EURUSD");

            // The copy is named and given the source's ID. Switching to it next makes Instrument
            // read the copy's selections.
            Assert.True(await api.SaveAsWorkspace(new StrikeProfiles { Name = "Copy", StrikeProfileID = source.StrikeProfileID }));
            Globals.CurrentProfileID = (await api.GetStrikeProfiles()).Single(x => x.Name == "Copy").StrikeProfileID;
            var copied = (await Instrument("EURUSD")).UserSelection;
            Assert.True(copied.active);
            Assert.Equal("snap", copied.pingsound);
        }

        [Fact]
        public async Task Categories_list_their_instruments()
        {
            await server.SignIn();
            var categories = await api.GetCategory();
            Assert.Equal(6, categories.Count);

            var instruments = await api.GetInstruments(categories[0].ID);
            Assert.NotEmpty(instruments);
            Assert.All(instruments, x => Assert.Equal(categories[0].ID, x.CatID));
            // Category 0 is not a single category: it returns more instruments than the first
            // category alone.
            Assert.True((await api.GetInstruments(0)).Count > instruments.Count);
        }

        [Fact]
        public async Task A_saved_selection_reads_back_in_its_own_workspace_only()
        {
            await NewWorkspace("Other");
            var other = Globals.CurrentProfileID;
            await NewWorkspace("Own");
            await Select("XAUUSD");

            var saved = (await Instrument("XAUUSD")).UserSelection;
            Assert.Equal(3, saved.triggerlevel);
            Assert.True(saved.popup);
            Globals.CurrentProfileID = other;
            // Back in the first workspace, the same instrument has no selection at all.
            Assert.Null((await Instrument("XAUUSD")).UserSelection);
        }

        [Fact]
        public async Task Clearing_connections_unlinks_the_selection_from_its_neighbours()
        {
            await NewWorkspace("Docked");
            // US30 names NAS100 as its right neighbour and NAS100 names US30 as its left.
            var left = await Select("US30", rightwindowid: "NAS100");
            await Select("NAS100", leftwindowid: "US30");

            // Clearing is called on one side only, yet both links come back empty.
            Assert.True(await api.ClearConnections(left));
            Assert.Equal("", (await Instrument("US30")).UserSelection.rightwindowid);
            Assert.Equal("", (await Instrument("NAS100")).UserSelection.leftwindowid);
        }

        [Fact]
        public async Task Deleting_a_selection_removes_it()
        {
            await NewWorkspace("Deleting");
            await Select("AAPL");

            // The selection passed here is the one read back from the server, not the object
            // Select built.
            Assert.True(await api.DeleteInstrument((await Instrument("AAPL")).UserSelection));
            Assert.Null((await Instrument("AAPL")).UserSelection);
        }

        [Fact]
        public async Task GetData_gives_the_recent_bars_of_a_code()
        {
            await server.SignIn();
            var bars = await api.GetData("BTCUSD");
            Assert.NotEmpty(bars);
            Assert.All(bars, x => Assert.Equal("BTCUSD", x.i));
        }
    }
}
