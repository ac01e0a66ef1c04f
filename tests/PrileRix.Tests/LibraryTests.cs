/*
 * Tests SqlDataImport and the settings window in a fresh temporary folder per test instance, which
 * Dispose removes. The import tests check their results through direct SQLite queries and list
 * contents. The settings test writes settings.xml with drarovexForm and reads it back with
 * Export.parseXMLfile, twice, so that passwords are checked across a full load and save.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Xml;
using RalreVio;
using Xunit;

namespace PrileRix.Tests
{
    public class LibraryTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name gives each instance its own folder, and xUnit builds a new instance
        /// for every test.
        /// </summary>
        readonly string work = Path.Combine(Path.GetTempPath(), "PrileRix.Tests." + Guid.NewGuid().ToString("N"));

        public LibraryTests()
        {
            Directory.CreateDirectory(work);
        }

        public void Dispose()
        {
            Directory.Delete(work, true);
        }

        [Fact]
        public void ImportSkipsTheRowsThatCannotBeConverted()
        {
            SqlDataImport import = new SqlDataImport(work, "sis.sqlite");
            import.createDBfile();
            import.CreateTableSql();
            XmlDocument staff = new XmlDocument();
            // The second and third records carry "six" and an empty value in d where the first has
            // 601; the assertion expects only the first record in staff.
            staff.LoadXml("<SuperStarReport>" +
                "<Record><a>2001</a><b>Green</b><c>Dan</c><d>601</d><e>dg@school</e><f>dan@mail</f><g>Main</g></Record>" +
                "<Record><a>2002</a><b>White</b><c>Eve</c><d>six</d><e>ew@school</e><f>eve@mail</f><g>Annex</g></Record>" +
                "<Record><a>2003</a><b>Black</b><c>Fay</c><d></d><e>fb@school</e><f>fay@mail</f><g>Annex</g></Record>" +
                "</SuperStarReport>");

            import.SqlPopulate(staff, "LSstaff.xml");

            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + Path.Combine(work, "sis.sqlite")))
            using (SQLiteCommand command = new SQLiteCommand("select group_concat(last_name || ' ' || staff_id || ' ' || location) from staff", connection))
            {
                connection.Open();
                // group_concat over a single row gives just that row's text, so any extra imported
                // row would show up as a longer string.
                Assert.Equal("Green 601 Main", command.ExecuteScalar());
            }
        }

        [Fact]
        public void EmailGoesIntoTheFirstEmptySlotOnly()
        {
            // Index 1 is null and index 2 the first empty string; the expected list shows that
            // null is not taken as a free slot and that the later empty string stays empty.
            List<string> slots = new List<string> { "a@school", null, "", "" };
            new SqlDataImport(work, "sis.sqlite").StoreEmailNextAvailableSlot(slots, "b@mail");
            Assert.Equal(new List<string> { "a@school", null, "b@mail", "" }, slots);
        }

        [Fact]
        public void SettingsWindowSavesWhatParseReadsBack()
        {
            string settingsFile = Path.Combine(work, "settings.xml");
            // InputSettings is static and shared across tests, so it is cleared and given only
            // what the form needs: XmlFile as the save target, plus ImportDataFile and one report
            // to carry over.
            InputSettings.dictOptions.Clear();
            InputSettings.dictReports.Clear();
            InputSettings.dictOptions["XmlFile"] = settingsFile;
            InputSettings.dictOptions["ImportDataFile"] = "lsreports.rptdef";
            InputSettings.dictReports["LS Staff"] = "LSstaff.xml";

            using (drarovexForm form = new drarovexForm("1.2.3.4", Program.sharedSecretKey))
            {
                form.Controls.Find("Server", true)[0].Text = "SIMSSERVER";
                form.Controls.Find("Password", true)[0].Text = "p@ss";
                // Setting Text on the drop-down list selects the matching item, which is what
                // SaveSettings then reads.
                form.Controls.Find("EmailLocationReport", true)[0].Text = "Work";
                form.SaveSettings();
            }
            // Opened again on the saved file and saved unchanged, the password is not encrypted twice.
            InputSettings.dictOptions.Clear();
            InputSettings.dictReports.Clear();
            XmlDocument saved = new XmlDocument();
            saved.Load(settingsFile);
            Export.parseXMLfile(saved, false, false);
            // parseXMLfile does not set XmlFile, so it is put back before the second form saves.
            InputSettings.dictOptions["XmlFile"] = settingsFile;
            // This form decrypts the stored password and encrypts it again on save; a second layer
            // of encryption would fail the last assertion.
            using (drarovexForm form = new drarovexForm("1.2.3.4", Program.sharedSecretKey))
            {
                form.SaveSettings();
            }

            InputSettings.dictOptions.Clear();
            InputSettings.dictReports.Clear();
            saved.Load(settingsFile);
            Export.parseXMLfile(saved, true, false);
            Assert.Equal("SIMSSERVER", InputSettings.dictOptions["Server"]);
            Assert.Equal("Work", InputSettings.dictOptions["EmailLocationReport"]);
            Assert.Equal("lsreports.rptdef", InputSettings.dictOptions["ImportDataFile"]);
            // RocketPassword was never typed, so it must come back empty, not encrypted.
            Assert.Equal("", InputSettings.dictOptions["RocketPassword"]);
            Assert.Equal("LSstaff.xml", InputSettings.dictReports["LS Staff"]);
            Assert.NotEqual("p@ss", InputSettings.dictOptions["Password"]);
            Assert.Equal("p@ss", Crypto.DecryptStringAES(InputSettings.dictOptions["Password"], Program.sharedSecretKey));
        }
    }
}
