/*
 * Runs the built PrileRix.exe under mono as a separate process and checks its exit code, its
 * combined output and the files it leaves: exported reports, sis.sqlite in the program folder and
 * the log. Each test copies the shipped lsreports.rptdef and loads the shipped settings.xml into
 * memory. Set edits that copy, and Run writes it out just before launching. The program folder and
 * the log folder are fixed paths shared by all tests, which is why parallel runs are switched off
 * for the assembly.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrileRix.Tests
{
    /// <summary>
    /// Runs PrileRix.exe as a user does, against the program folder /Ralrevio/DraroVex (which each
    /// test lays anew from the shipped files) and the stand-in engine's sample School data.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Every test's constructor deletes and rebuilds this folder, so no two tests may run at
        /// once.
        /// </summary>
        const string ProgramFolder = "/Ralrevio/DraroVex";
        /// <summary>
        /// The output folder holds the exe and the shipped DraroVex files, and is also set as
        /// Server, so the engine looks for report data in its Database subfolder.
        /// </summary>
        static readonly string OutputFolder = AppDomain.CurrentDomain.BaseDirectory;
        readonly string work = Path.Combine(Path.GetTempPath(), "PrileRix.Tests." + Guid.NewGuid().ToString("N"));
        readonly string exportFolder;
        readonly XmlDocument settings = new XmlDocument();

        public ProgramTests()
        {
            // Only named, not created, so a test can tell whether the program made it.
            exportFolder = Path.Combine(work, "Export");
            Directory.CreateDirectory(work);
            if (Directory.Exists(ProgramFolder))
                Directory.Delete(ProgramFolder, true);
            Directory.CreateDirectory(ProgramFolder);
            File.Copy(Path.Combine(OutputFolder, "DraroVex", "lsreports.rptdef"), ProgramFolder + "/lsreports.rptdef");
            settings.Load(Path.Combine(OutputFolder, "DraroVex", "settings.xml"));
            Set("Server", OutputFolder);
            Set("ExportDataPath", exportFolder);
        }

        public void Dispose()
        {
            Directory.Delete(work, true);
        }

        void Set(string option, string value)
        {
            settings.SelectSingleNode("/settings/options/" + option).InnerText = value;
        }

        int Run(out string output, params string[] args)
        {
            settings.Save(ProgramFolder + "/settings.xml");
            return Launch(out output, args);
        }

        static int Launch(out string output, params string[] args)
        {
            // The exe path is quoted in case it holds spaces; the arguments are joined unquoted,
            // as the flags these tests pass have none.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(OutputFolder, "PrileRix.exe") + "\" " + string.Join(" ", args));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            // MONO_IOMAP=all lets Mono resolve Windows-style paths, such as the backslashed
            // RocketAddress, and case differences in file names.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(start))
            {
                // Output is read before WaitForExit, and stdout and stderr are joined so a message
                // is found in either.
                output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        static long Count(string sql)
        {
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + ProgramFolder + "/sis.sqlite"))
            using (SQLiteCommand command = new SQLiteCommand(sql, connection))
            {
                connection.Open();
                // SQLite returns count(*) as a 64-bit integer, hence the cast to long.
                return (long)command.ExecuteScalar();
            }
        }

        [Fact]
        public void ConsoleRunImportsIntoSqliteAndExportsEveryReport()
        {
            // With Home chosen, home_email is the address the rebuilt students export must carry.
            Set("EmailLocationReport", "Home");
            string output;
            Assert.Equal(0, Run(out output, "--console"));
            // The second run imports the same data into the existing sis.sqlite, so the counts
            // below check that nothing is duplicated.
            Assert.Equal(0, Run(out output, "--console"));

            foreach (string report in new[] { "LSstaff.xml", "LSclasses.xml", "LSstudents.xml", "LSparents.xml", "LSmemberships.xml", "LSsupervisions.xml" })
                Assert.True(File.Exists(Path.Combine(exportFolder, report)), report);
            // The students report is rebuilt from sis.sqlite, one record a student, with the Home email.
            XmlDocument students = new XmlDocument();
            students.Load(Path.Combine(exportFolder, "LSstudents.xml"));
            Assert.Equal(3, students.SelectNodes("/SuperStarReport/Record").Count);
            Assert.Equal("ada.home@mail.example", students.SelectSingleNode("//Record[student_id=501]/home_email").InnerText);
            Assert.Null(students.SelectSingleNode("//student_email"));

            // After a second run every table holds each row once; the second email of a student is an update.
            Assert.Equal(1, Count("select count(*) from students where student_id = 501 and work_email = 'ada.work@mail.example'"));
            Assert.Equal(3, Count("select count(*) from students"));
            Assert.Equal(2, Count("select count(*) from staff where staff_id in (601, 602)"));
            Assert.Equal(2, Count("select count(*) from classes where base_group_id in (701, 702)"));
            Assert.Equal(2, Count("select count(*) from parents where parent_id in (801, 802)"));
            Assert.Equal(4, Count("select count(*) from memberships"));
            Assert.Equal(2, Count("select count(*) from memberships where student_id is null and main_teacher_id in (601, 602)"));
        }

        [Fact]
        public void ConsoleRunSavesToTheRocketShareOnly()
        {
            string share = Path.Combine(work, "rocket", "lsimport");
            Directory.CreateDirectory(share);
            Set("RocketAddress", share.Replace('/', '\\'));
            Set("RocketUser", "lsimport");
            // The password is stored encrypted, as the settings window would save it.
            Set("RocketPassword", RalreVio.Crypto.EncryptStringAES("secret", Program.sharedSecretKey));
            string output;

            Assert.Equal(0, Run(out output, "--console"));
            // All six reports must land in the share, and the local export folder must not be
            // created when a Rocket address is set.
            Assert.Equal(6, Directory.GetFiles(share).Length);
            Assert.False(Directory.Exists(exportFolder));

            // A share that does not exist must end the run with exit code 255 and print the error
            // code from the connection attempt.
            Set("RocketAddress", share + "-missing");
            Assert.Equal(255, Run(out output, "--console"));
            Assert.Contains("Error code: 67", output);
        }

        [Fact]
        public void LogStartsAnewAndHoldsTheReportThatFailed()
        {
            // The first run with --log makes the log's folder.
            if (Directory.Exists("/usr/share/Ralrevio"))
                Directory.Delete("/usr/share/Ralrevio", true);
            string output;
            Assert.Equal(0, Run(out output, "--console", "--log"));
            Assert.True(File.Exists("/usr/share/Ralrevio/lssims.log"), output);

            // This marker must be gone after the next run, showing that a --log run starts a new
            // file rather than appending.
            File.WriteAllText("/usr/share/Ralrevio/lssims.log", "an earlier run");
            XmlElement report = settings.CreateElement("report");
            report.SetAttribute("name", "LS Unknown");
            report.InnerText = "LSunknown.xml";
            // Placed ahead of the shipped reports in settings.xml; the exported LSsupervisions.xml
            // and exit code 0 then show the run went on past the failing report.
            settings.SelectSingleNode("/settings/reports").PrependChild(report);

            Assert.Equal(0, Run(out output, "--console", "--log"));
            string log = File.ReadAllText("/usr/share/Ralrevio/lssims.log");
            Assert.DoesNotContain("an earlier run", log);
            Assert.StartsWith("Log created", log);
            Assert.Contains("Error running LS Unknown", log);
            Assert.True(File.Exists(Path.Combine(exportFolder, "LSsupervisions.xml")));
        }

        [Fact]
        public void UnknownOptionPrintsTheUsage()
        {
            string output;
            // An unknown option prints the usage, including --console, and still exits 0.
            Assert.Equal(0, Run(out output, "--bogus"));
            Assert.Contains("--console", output);
        }

        [Theory]
        [InlineData("no program folder", "Invalid app launch path")]
        [InlineData("no settings.xml", "Missing XML settings file")]
        [InlineData("unreadable settings.xml", "Error reading XML file")]
        [InlineData("no lsreports.rptdef", "No import data file specified")]
        [InlineData("Server", "Missing settings to run Reports")]
        [InlineData("EmailLocationReport", "Missing the setting for EmailLocationReport")]
        [InlineData("ExportDataPath", "No export location specified")]
        [InlineData("Database", "Unable to connect to database")]
        public void StartUpCheckEndsTheRun(string fault, string message)
        {
            // Option faults edit the in-memory settings before the save below; file faults change
            // the disk after it.
            if (fault == "Server")
                settings.DocumentElement["options"].RemoveChild(settings.SelectSingleNode("//Server"));
            // No Missing folder exists under Server, so loading the engine fails with its connect
            // message.
            if (fault == "Database")
                Set(fault, "Missing");
            if (fault == "EmailLocationReport" || fault == "ExportDataPath")
                Set(fault, "");
            settings.Save(ProgramFolder + "/settings.xml");
            if (fault == "no program folder")
                Directory.Delete(ProgramFolder, true);
            if (fault == "no settings.xml")
                File.Delete(ProgramFolder + "/settings.xml");
            if (fault == "unreadable settings.xml")
                File.WriteAllText(ProgramFolder + "/settings.xml", "<settings>");
            if (fault == "no lsreports.rptdef")
                File.Delete(ProgramFolder + "/lsreports.rptdef");

            string output;
            // Launch rather than Run, so the faulted settings.xml is not rewritten; every fault
            // must exit with 255 and print its message.
            Assert.Equal(255, Launch(out output, "--console"));
            Assert.Contains(message, output);
        }
    }
}
