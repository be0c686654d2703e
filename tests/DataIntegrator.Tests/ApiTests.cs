using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DataIntegratorShared;
using DrameZa;
using Newtonsoft.Json.Linq;
using Ralvira.Data;
using Xunit;

namespace DataIntegrator.Tests
{
    /// <summary>
    /// The service's controller against the payables API stand-in.
    /// </summary>
    [Collection("stand-ins")]
    public class ApiTests
    {
        private readonly RalviraServiceController _api = new RalviraServiceController(StandIns.Company());

        /// <summary>
        /// The fixture argument goes unused. StandIns is reached through its static members
        /// instead.
        /// </summary>
        public ApiTests(StandIns standIns) { }

        public static JToken State(string kind) => JObject.Parse(File.ReadAllText(StandIns.ApiState))[StandIns.ApiKey][kind];

        private static RalviraServiceController WithWrongKeys()
        {
            var company = StandIns.Company();
            // Only the password is changed, so every failure with these keys comes from the
            // password alone.
            company.ApiCreds.Password = "wrong";
            return new RalviraServiceController(company);
        }

        [Fact]
        public async Task StatusAnswersOnlyTheRightKeys()
        {
            var status = await _api.CheckStatus();
            Assert.Equal("OK", status["Status"]);
            Assert.Equal("Fabrikam, Inc.", status["Account"]);
            // With wrong keys, CheckStatus gives an empty result instead of throwing, while
            // GetAccount below throws; the two calls are checked for these different failure
            // modes.
            Assert.Empty(await WithWrongKeys().CheckStatus());
        }

        [Fact]
        public async Task AccountGivesItsCompanyName()
        {
            Assert.Equal("Fabrikam, Inc.", await _api.GetAccount());
            var ex = await Assert.ThrowsAnyAsync<Exception>(() => WithWrongKeys().GetAccount());
            Assert.Equal("Unauthorized: Unknown API key or password.", ex.Message);
        }

        [Fact]
        public async Task SyncSettingsAreReadAndChanged()
        {
            var changed = await _api.UpdateSyncSetting(new Property { Type = PropertyType.SyncAccountingGLs, Value = "false" });
            Assert.Equal("false", changed.Single(p => p.Type == PropertyType.SyncAccountingGLs).Value);
            var settings = await _api.GetSyncSettings();
            Assert.Equal("false", settings.Single(p => p.Type == PropertyType.SyncAccountingGLs).Value);
            Assert.Equal("false", settings.Single(p => p.Type == PropertyType.ResetSync).Value);
            // The setting is put back to "true" because the stored state outlives this test and is
            // shared with the rest of the collection.
            await _api.UpdateSyncSetting(new Property { Type = PropertyType.SyncAccountingGLs, Value = "true" });
        }

        [Fact]
        public async Task TermsAreAddedAndDeleted()
        {
            int id = await _api.AddTerm(new InvoiceTerm { Description = "Net 45", DueDateDays = 45 });
            Assert.True(id > 0);
            // Adding a term whose description already exists gives back the same id and overwrites
            // its days, so the stored term shows 46 and not 45.
            Assert.Equal(id, await _api.AddTerm(new InvoiceTerm { Description = "Net 45", DueDateDays = 46 }));
            Assert.Equal(46, (int)State("Terms")["Net 45"]["DueDateDays"]);
            Assert.True(await _api.DeleteTerm("Net 45"));
            Assert.False(await _api.DeleteTerm("Net 45"));
            // A term with no description is refused with an exception and is not stored.
            await Assert.ThrowsAnyAsync<Exception>(() => _api.AddTerm(new InvoiceTerm()));
        }

        [Fact]
        public async Task VendorsAreAddedAndDeleted()
        {
            var vendor = new Vendor { VendorNumber = "V-100", CompanyName = "Test Vendor", AddressInfo = new Address { City = "Aurora" } };
            Assert.True(await _api.AddVendor(vendor) > 0);
            Assert.Equal("Aurora", (string)State("Vendors")["V-100"]["AddressInfo"]["City"]);
            await _api.DeleteVendor("V-100");
            Assert.Null(State("Vendors")["V-100"]);
            var missing = await Assert.ThrowsAnyAsync<Exception>(() => _api.DeleteVendor("V-100"));
            Assert.StartsWith("Not Found", missing.Message);
            var empty = await Assert.ThrowsAnyAsync<Exception>(() => _api.DeleteVendor(" "));
            Assert.Equal("vendorNumber must be set", empty.Message);
            // A vendor with only a number and no company name is refused, and the message starts
            // with "Bad Request" instead of "Not Found".
            var refused = await Assert.ThrowsAnyAsync<Exception>(() => _api.AddVendor(new Vendor { VendorNumber = "V-101" }));
            Assert.StartsWith("Bad Request", refused.Message);
        }

        [Fact]
        public async Task GLCodesAreAddedAndDeleted()
        {
            var gl = new GLCode { FullGLCode = "000-9999-00", FriendlyName = "Test", ExternalID = "99", Active = true };
            Assert.True(await _api.AddGLCode(gl) > 0);
            gl.Active = false;
            Assert.True(await _api.DeleteGLCode(gl));
            Assert.Null(State("ChartOfAccounts")["000-9999-00"]);
            Assert.False(await _api.DeleteGLCode(gl));
        }

        [Fact]
        public void ErrorsAndInfoAreLogged()
        {
            // The error entry's Activity is expected to be the name of the method passed to Run,
            // after trimming.
            EntryDomain.Run(SendErrorAndInfo);
            var error = State("LogError").Last();
            Assert.Equal("SendErrorAndInfo", ((string)error["Activity"]).Trim());
            Assert.Contains("FormatException", (string)error["StackTrace"]);
            Assert.Contains("V-1", (string)error["AdditionalInfo"]);
            Assert.Contains("SyncServiceVersion", (string)State("LogInfo").Last()["AdditionalInfo"]);
        }

        private static void SendErrorAndInfo()
        {
            var api = new RalviraServiceController(StandIns.Company());
            Exception thrown;
            // int.Parse throws a FormatException first, which the test later looks for in the
            // stack trace. The `throw null` makes the end of the try block unreachable, so the
            // compiler treats `thrown` as assigned after the catch.
            try { int.Parse("boom"); throw null; }
            catch (Exception ex) { thrown = ex; }
            Assert.True(api.SendError(thrown, new Dictionary<string, string> { ["Vendor"] = "V-1" }).Result);
            var info = new Dictionary<string, string> { ["GP Version"] = "18.5" };
            Assert.True(api.SendInfo(info).Result);
            // SendInfo adds a SyncServiceVersion entry to the caller's own dictionary. The assert
            // checks for it there.
            Assert.True(info.ContainsKey("SyncServiceVersion"));
            // With wrong keys, SendInfo gives false instead of throwing.
            Assert.False(WithWrongKeys().SendInfo(info).Result);
        }
    }
}
