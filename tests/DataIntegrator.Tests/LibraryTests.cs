/*
 * Exercises library code directly, with no outside processes: the company settings store, the
 * value conversion extension methods, XML and JSON round trips of data objects, the API settings
 * object and the stack trace parser in RalviraController. The settings test writes the real shared
 * Companies.json under the common application data folder. It therefore keeps whatever text was
 * there and restores it, or deletes the file, in a finally block. Apart from that file, each test
 * builds its own inputs and shares no state with the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DataIntegratorShared;
using Ralvira;
using Ralvira.Data;
using Xunit;

namespace DataIntegrator.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void SavedCompaniesComeBackDecryptedAndAreEncryptedOnDisk()
        {
            // This is the file the test expects SaveCompanySettings to write; it is read raw below
            // to inspect what sits on disk.
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ralvira\\Services", "Companies.json");
            // Null means no file existed before the test, which tells the finally block to delete
            // the file rather than restore it.
            var kept = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                // Secrets are set in both credential sets, along with an exclusion list, so the
                // test can check that each comes back readable after a save and load.
                var company = new CompanyMeta
                {
                    DB = new DbMeta { Catalog = "TWO", Source = "127.0.0.1,1433", UnPw = new Creds { Username = "sa", Password = "db-secret" } },
                    ApiCreds = new Creds { Username = "key", Password = "api-secret", Company = "Fabrikam" },
                    SyncAllFirstRun = true,
                    LastVersionSync = DateTime.Now,
                    VendorClassExclusionList = new List<string> { "EMPLOYEE" },
                };
                // A list of one is saved, so the load below is checked to return exactly that one
                // entry.
                ConnectionHelper.SaveCompanySettings(new List<CompanyMeta> { company });

                var text = File.ReadAllText(file);
                // Neither the database password nor the exclusion entry may appear in the raw
                // text, so both are expected to be stored encrypted.
                Assert.DoesNotContain("db-secret", text);
                Assert.DoesNotContain("EMPLOYEE", text);
                // Assert.Single fails unless exactly one company loads, and returns that company
                // for the checks that follow.
                var back = Assert.Single(ConnectionHelper.GetSavedCompanies());
                Assert.Equal("db-secret", back.DB.UnPw.Password);
                Assert.Equal("127.0.0.1,1433", back.DB.Source);
                Assert.Equal("api-secret", back.ApiCreds.Password);
                Assert.Equal("Fabrikam", back.ApiCreds.Company);
                Assert.Equal(new[] { "EMPLOYEE" }, back.VendorClassExclusionList);
                // A first run saves the version report as not yet sent.
                Assert.Equal(DateTime.MinValue, back.LastVersionSync);
                // enc_str and Decrypt are expected to undo each other, and enc_str passes a null
                // string through as null.
                Assert.Equal("plain", DataHandling.Decrypt(DataHandling.enc_str("plain")));
                Assert.Null(DataHandling.enc_str((string)null));
            }
            finally
            {
                // Restores the earlier text, or removes the file this test created, so other tests
                // and later runs find the machine as before.
                if (kept != null) File.WriteAllText(file, kept); else File.Delete(file);
            }
        }

        [Fact]
        public void ConversionsFollowTheirRules()
        {
            // An int converted with MakeDec prints with two decimal places, and a place count cuts
            // 1.23456 down to 1.23.
            Assert.Equal("5.00", 5.MakeDec().ToString());
            Assert.Equal(1.23m, 1.23456m.MakeDec(2));
            Assert.Equal("7.00", 7.MakeDec(2).ToString());
            // Text that cannot be parsed gives 0 when no fallback is given.
            Assert.Equal(0m, "x".MakeDec());
            Assert.True("1".MakeBool());
            // "0" gives false even with a fallback of true, so the fallback applies only to text
            // MakeBool cannot read, as "maybe" shows.
            Assert.False("0".MakeBool(true));
            Assert.True("True".MakeBool());
            Assert.True("maybe".MakeBool(true));
            // Zero counts as missing for MakeInt and MakeLong, just as unparsable text does, so
            // the fallback is returned.
            Assert.Equal(9, 0.MakeInt(9));
            Assert.Equal(9, "x".MakeInt(9));
            // 300 does not fit in a byte, so MakeByte returns its fallback of 3.
            Assert.Equal((byte)3, 300.MakeByte(3));
            Assert.Equal(3L, 0L.MakeLong(3));
            // A whitespace-only string counts as empty and yields the default.
            Assert.Equal("d", "  ".MakeStr("d"));
            // NullIfEmpty also returns null when the value equals the given string.
            Assert.Null("none".NullIfEmpty("none"));
            // A date followed by a stray non-ASCII character still parses to that date.
            Assert.Equal(new DateTime(2026, 1, 2), "2026-01-02\u00e9".MakeDateTime());
            Assert.Equal(new DateTime(2000, 1, 1), ((object)null).MakeDateTime(new DateTime(2000, 1, 1)));
            // MakeShortDate writes the month first with no leading zeros.
            Assert.Equal("1/2/2026", new DateTime(2026, 1, 2).MakeShortDate());
            // makeSQLDateTime is expected to throw SqlTypeException for DateTime.MinValue, which
            // is earlier than a SQL datetime can hold.
            Assert.Throws<System.Data.SqlTypes.SqlTypeException>(() => DateTime.MinValue.makeSQLDateTime());
        }

        [Fact]
        public void DataObjectsRoundTripThroughXmlAndJson()
        {
            // ItemTemplate.Empty starts with zero and empty-string defaults rather than nulls.
            var template = ItemTemplate.Empty;
            Assert.Equal(0, template.ItemTemplateID);
            Assert.Equal(string.Empty, template.Name);
            Assert.Equal(0m, template.UnitPrice);
            template.ItemTemplateID = 12;
            template.Name = "Widget";
            // After Normalize, Key reports the ItemTemplateID and the name is left as set.
            template.Normalize();
            Assert.Equal(12, template.Key);
            Assert.Equal("Widget", template.Name);

            // Both the static generic deserializers and the instance forms are checked; the
            // instance forms return a base type, so their results are cast.
            var fromXml = DataObject.DeserializeFromXml<ItemTemplate>(template.SerializeToXml(true));
            Assert.Equal(12, fromXml.ItemTemplateID);
            Assert.Equal("Widget", fromXml.Name);
            var fromJson = DataObject.DeserializeFromJson<ItemTemplate>(template.SerializeToJson());
            Assert.Equal(12, fromJson.ItemTemplateID);
            Assert.Equal("Widget", ((ItemTemplate)template.DeserializeFromJson(template.SerializeToJson())).Name);

            var remittance = new Remittance { InvoiceNumber = "INV-1", ReferenceDate = new DateTime(2026, 3, 4) };
            // After Normalize, the unset PaymentID reads 0 and DocumentType holds
            // InvoiceType.Invoice as an int.
            remittance.Normalize();
            Assert.Equal(0, remittance.PaymentID);
            Assert.Equal((int)InvoiceType.Invoice, remittance.DocumentType);
            // JSON dates are written in the escaped \/Date( form rather than as ISO strings.
            Assert.Contains("\\/Date(", remittance.SerializeToJson());
            var back = (Remittance)remittance.DeserializeFromXml(remittance.SerializeToXml(false));
            Assert.Equal("INV-1", back.InvoiceNumber);
            // The date from JSON is compared after ToLocalTime().Date, so it may come back as UTC,
            // and only the local calendar day is checked.
            Assert.Equal(new DateTime(2026, 3, 4), DataObject.DeserializeFromJson<Remittance>(remittance.SerializeToJson()).ReferenceDate.ToLocalTime().Date);
        }

        [Fact]
        public void ApiSettingsResolveAddressesAndRaiseChanges()
        {
            // A new settings object defaults to the first address; Live and Development each map
            // to their own address, and Custom uses the local port that StandIns.ApiPort also
            // holds (5181).
            Assert.Equal("https://staging.payables.example/api/Rest", new RalviraApiSettings().BaseApiServiceUrl);
            Assert.Equal("https://api.payables.example/api/Rest", new RalviraApiSettings { Environment = RalviraEnvironment.Live }.BaseApiServiceUrl);
            Assert.Equal("https://dev.payables.example/api/Rest", new RalviraApiSettings { Environment = RalviraEnvironment.Development }.BaseApiServiceUrl);
            var custom = new RalviraApiSettings("k", "s") { Environment = RalviraEnvironment.Custom };
            Assert.Equal("http://127.0.0.1:5181/api/rest", custom.BaseApiServiceUrl);

            var changes = new List<string>();
            // The handler records each change as Name=Value, so both the order and the content of
            // the events are checked.
            custom.OnChanged += args => changes.Add(args.SettingName + "=" + args.SettingValue);
            // Assigning ApiKey its current value raises no event and leaves IsDirty false.
            custom.ApiKey = "k";
            Assert.False(custom.IsDirty);
            // Each real change raises OnChanged once, in assignment order, and sets IsDirty.
            custom.ApiKey = "k2";
            custom.SecretKey = "s2";
            Assert.Equal(new[] { "ApiKey=k2", "SecretKey=s2" }, changes);
            Assert.True(custom.IsDirty);

            // Equals looks at more than the keys: equal keys and environment compare equal, but a
            // different ApiTimeout or the default environment does not.
            var other = new RalviraApiSettings("k2", "s2") { Environment = RalviraEnvironment.Custom };
            Assert.True(custom.Equals(other));
            other.ApiTimeout = 1;
            Assert.False(custom.Equals(other));
            Assert.False(custom.Equals(new RalviraApiSettings("k2", "s2")));
        }

        [Fact]
        public void MethodNameIsTakenFromTheBottomFrameThatIsNotRunSync()
        {
            var nl = Environment.NewLine;
            // Null input gives "unknown"; otherwise the bottom frame that is not RunSync is
            // chosen, so Get_Terms wins over the Parse frame above it.
            Assert.Equal("unknown", RalviraController.ExtractMethodNameFromStackTrace(null));
            Assert.Equal("Get_Terms", RalviraController.ExtractMethodNameFromStackTrace(
                "   at Ns.Db.Parse(String s)" + nl + "   at DrameZa.DatabaseController.Get_Terms(Boolean firstRun)" + nl + "   at DrameZa.Program.RunSync(CompanyMeta c)"));
            // When the only frame is RunSync, no frame qualifies and NoMethodFound comes back.
            Assert.Equal("NoMethodFound", RalviraController.ExtractMethodNameFromStackTrace("   at A.RunSync()"));
            // Text with no frame line gives null, which differs from the "unknown" returned for
            // null input.
            Assert.Null(RalviraController.ExtractMethodNameFromStackTrace("first" + nl + "no frame here"));
        }
    }
}
