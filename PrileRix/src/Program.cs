/*
 * Runs either as a console batch job that exports reports or as a Windows Forms window, depending
 * on the command-line options. In console mode it checks the install folder and settings file and
 * hands the settings XML to RalreVio.Export.parseXMLfile. It then validates and decrypts the
 * settings held in the static InputSettings dictionaries, loads the report engine and resets a
 * SQLite database. Each report is generated, imported into that database and saved as XML to a
 * share or a local export path. The InputSettings dictionaries are the state shared by Main, the
 * Export instance and the form, so the parse step must run before any check that reads them.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using System.Reflection;
using System.IO;
using RalreVio;
using System.Collections.Generic;

namespace PrileRix
{
    static class Program
    {
        /// <summary>
        /// Key passed to RalreVio.Crypto.DecryptStringAES for the Password and RocketPassword
        /// settings, and handed to drarovexForm in GUI mode.
        /// </summary>
        public static string sharedSecretKey = "<shared-secret-key>";

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        ///
        [STAThread]
        static int Main(string[] args)
        {

            // Paths are joined with literal backslashes; the settings file and report definition
            // file sit in the install folder under the 32-bit Program Files folder.
            string xsimsPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Ralrevio\DraroVex";
            string xreportsFile = xsimsPath + @"\lsreports.rptdef";
            string xSettingsFile = xsimsPath + @"\settings.xml";
            // The log lives under the machine-wide application data folder rather than the install
            // folder.
            string xDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            xDataPath += @"\Ralrevio";
            string xlogFile = xDataPath + @"\lssims.log";


            //Read in command line parameters.
            Options xOptions = new Options();

            // Any parse result other than Parsed, for example unrecognized arguments, ends the
            // program with exit code 0 without running anything.
            if(CommandLine.Parser.Default.ParseArguments(() => xOptions, args).Tag != CommandLine.ParserResultType.Parsed)
            {
                return 0;
            }

            XmlDocument xmlSettingsDoc = null;
            RalreVio.Export LSexport;
            XmlDocument xmlDocOutput;
            // The entry assembly's version is used only as the version string passed to
            // drarovexForm.
            System.Reflection.Assembly assem = System.Reflection.Assembly.GetEntryAssembly();
            System.Reflection.AssemblyName aName = assem.GetName();
            Version ver = aName.Version;
            string xCmdName = "CommandReporter.exe";
            string xSqliteDB = "sis.sqlite";
            // Stays null unless logging is enabled; logWrite ignores a null FileInfo, so later
            // calls are harmless without --log.
            FileInfo logInput = null;
            bool xSettingsFileExists = false;
            bool xImportFileExists = false;

            #region Logging
            // Deleting any old log means each run's log holds only that run's messages.
            if (xOptions._log)
            {
                // Check for existing log file. Its folder is made on the first run.
                Directory.CreateDirectory(xDataPath);
                logInput = new FileInfo(xlogFile);
                if (logInput.Exists)
                {
                    logInput.Delete();
                }

                DateTime currDate = DateTime.Now;
                string logStatment = string.Format("Log created: {0}", currDate);
                logWrite(logInput, logStatment);
                InputSettings.dictBool["bLog"] = true;
                InputSettings.dictOptions["PathLog"] = xsimsPath;
            }
            #endregion Logging

            InputSettings.dictBool["bConsole"] = xOptions._console;
            InputSettings.dictBool["bRocketShare"] = false; //By default, the report is not saved on the Rocket Share

            #region File / Paths / Exists
            // Checked before the mode is chosen, so a missing install folder exits with -1 even
            // when the GUI would have been shown.
            if (!Directory.Exists(xsimsPath))
            {
                Console.WriteLine("Invalid app launch path: {0}", xsimsPath);
                return -1;
            }

            //Check to see if an XML data input file for settings was specified
            if (File.Exists(xSettingsFile))
            {
                xSettingsFileExists = true;
            }

            // Check to see if we need to abort.
            if (!xSettingsFileExists && xOptions._console)
            {
                string logStatment = string.Format("Missing XML settings file: {0}", xSettingsFile);
                Console.WriteLine(logStatment);
                if (InputSettings.dictBool["bLog"])
                    logWrite(logInput, logStatment);
                return -1;
            }
            // XmlFile is recorded even when the file does not exist.
            InputSettings.dictOptions["XmlFile"] = xSettingsFile;   //Set the normalized name. 
            InputSettings.dictOptions["CmdName"] = xCmdName;
            #endregion

            #region Parse Settings XML
            //Parse the XML settings input file into options, reports, shares, and credentials settings
            if (xSettingsFileExists)
            {
                xmlSettingsDoc = new System.Xml.XmlDocument();
                // A malformed settings file is fatal in both modes, because the -1 return comes
                // before the GUI branch.
                try
                {
                    xmlSettingsDoc.Load(xSettingsFile);
                }
                catch (Exception e)
                {
                    string logStatment = string.Format("Error reading XML file: {0}", xSettingsFile);
                    Console.WriteLine("Error reading XML file: {0}", xSettingsFile);
                    Console.WriteLine("Detail error: {0}", e.Message);
                    Console.WriteLine("Fix XML file and re-launch.");
                    if (InputSettings.dictBool["bLog"])
                        logWrite(logInput, logStatment);
                    return -1;
                }

                InputSettings.dictBool["bxmlExists"] = true;
                // Parsing here must precede every later check that reads keys from
                // InputSettings.dictOptions.
                RalreVio.Export.parseXMLfile(xmlSettingsDoc, xOptions._console, xOptions._log);
            }
            #endregion

            #region File / Exist
            //Check to see if an 'ImportDataFile' was specified in settings XML file. If found, point it at the report definition file.
            if (InputSettings.dictOptions.ContainsKey("ImportDataFile"))
            {
                InputSettings.dictOptions["ImportDataFile"] = xreportsFile;
                // Check to see if the report definition file exists
                if (File.Exists(xreportsFile))
                {
                    xImportFileExists = true;
                    InputSettings.dictBool["bImportDataFileExists"] = true;
                }
                else
                {
                    // In console mode a missing report definition file exits; in GUI mode it only
                    // clears the path and the flag.
                    if (xOptions._console)
                    {
                        Console.WriteLine("No import data file specified. Exiting.");
                        if (InputSettings.dictBool["bLog"])
                            logWrite(logInput, "No import data file specified. Exiting.");
                        return -1;//Error: missing input data file
                    }
                    else
                    {
                        xImportFileExists = false;
                        xreportsFile = "";
                    }
                }
            }
            else
            {
                // Without the ImportDataFile key, console mode later exits at the
                // missing-definition check.
                xImportFileExists = false;
                xreportsFile = "";
            }
            #endregion

            #region Paths / RocketShare / Exits
            // Applies only when both keys exist. For example, ExportDataPath "" with RocketAddress
            // "" exits in console mode, while ExportDataPath "" with RocketAddress "\\srv\out"
            // continues.
            if (InputSettings.dictOptions.ContainsKey("ExportDataPath") && InputSettings.dictOptions.ContainsKey("RocketAddress"))
            {
                // Check to see if we have been given some destinations.
                if (
                        (InputSettings.dictOptions["ExportDataPath"] == null || InputSettings.dictOptions["ExportDataPath"] == "")
                        && InputSettings.dictOptions["RocketAddress"] == "" && xOptions._console
                    )
                {
                    Console.WriteLine("No export location specified in XML settings. Exiting.");
                    if (InputSettings.dictBool["bLog"])
                        logWrite(logInput, "No export location specified in XML settings. Exiting.");
                    return -1;
                }
            }
            #endregion

            // INITIALIZE ////////////////////////////////////////////////////////////////////////
            #region Runner
            if (InputSettings.dictBool["bConsole"])
            {
                // Repeats the import-file condition so console mode cannot reach the report engine
                // without the definition file.
                if (!xImportFileExists)
                {
                    Console.WriteLine("Missing the Import Report Definition file. Exiting.");
                    if (InputSettings.dictBool["bLog"])
                        logWrite(logInput, "Missing the Import Report Definition file. Exiting.");
                    return -1; //Error: missing input data file
                }

                // ========================================================
                // verify that we have the complete collection for use with
                // the report engine.
                // ========================================================
                bool settingsComplete = verifySettings(InputSettings.dictOptions);

                if (!settingsComplete)
                {
                    Console.WriteLine("Missing settings to run Reports. Exiting.");
                    if (InputSettings.dictBool["bLog"])
                        logWrite(logInput, "Missing settings to run Reports. Exiting.");
                    return -1;
                }



                // the options ENCRYPTED password from DraroVex is used here.
                // we need to get the value provided from the DraroVex
                // this is now the ENCRYPT password we must DECRYPT here to use
                if (InputSettings.dictOptions["Password"] != "")
                {
                    InputSettings.dictOptions["Password"] = RalreVio.Crypto.DecryptStringAES(InputSettings.dictOptions["Password"], sharedSecretKey);
                }
                else
                {
                    InputSettings.dictOptions["Password"] = "";
                }

                if (InputSettings.dictOptions["RocketPassword"] != "")
                {
                    InputSettings.dictOptions["RocketPassword"] = RalreVio.Crypto.DecryptStringAES(InputSettings.dictOptions["RocketPassword"], sharedSecretKey);
                }
                else
                {
                    InputSettings.dictOptions["RocketPassword"] = "";
                }


                // check to see if we have the email location key we need
                if (InputSettings.dictOptions["EmailLocationReport"] == "")
                {
                    Console.WriteLine("Missing the setting for EmailLocationReport in settings XML file. Exiting.");
                    if (InputSettings.dictBool["bLog"])
                        logWrite(logInput, "Missing the EmailLocationReport setting. Exiting.");
                    return -1;
                }

                // Initialize the class we need for the reporting engine.
                LSexport = new RalreVio.Export(InputSettings.dictOptions, InputSettings.dictBool, InputSettings.dictReports);

                // Engine load failures stop the run and report Export's own ErrorMessageEngine
                // text.
                if (!LSexport.ReportEngineLoad())
                {
                    Console.WriteLine(LSexport.ErrorMessageEngine);
                    if (InputSettings.dictBool["bLog"])
                        logWrite(logInput, LSexport.ErrorMessageEngine);
                    return -1;
                }

                // Did we find input settings for a Rocket Share?
                if (InputSettings.dictOptions["RocketAddress"] == "" || InputSettings.dictOptions["RocketUser"] == "")
                {
                    InputSettings.dictBool["bRocketShare"] = false;
                }
                else
                {
                    InputSettings.dictBool["bRocketShare"] = true;
                }

                // If Rocket Share parms provided, then connect to the share
                if (InputSettings.dictBool["bRocketShare"])
                {
                    // connect to the network
                    if (!LSexport.NetworkConnect())
                    {
                        Console.WriteLine(LSexport.ErrorMessageNetwork);
                        if (InputSettings.dictBool["bLog"])
                            logWrite(logInput, LSexport.ErrorMessageNetwork);
                        return -1;
                    }
                }

                string xOutputPath = "";
                string xRocketPath = InputSettings.dictOptions["RocketAddress"];
                // Initialize the SQLite
                var sqlImport = new SqlDataImport(xsimsPath, xSqliteDB);
                sqlImport.createDBfile();
                sqlImport.DeleteDBdata();
                sqlImport.CreateTableSql();

                // Loop through reports to be RUN
                foreach (KeyValuePair<string, string> pair in LSexport.ReportsToRun)
                {
                    // Create report output
                    Console.WriteLine("Running report: " + pair.Key);
                    // Execute each report
                    if (!LSexport.GenerateReports(pair.Key))
                    {
                        // The failure detail comes from the static
                        // SIMSReportingEngine.ReportingEngine.ErrorMessage, not from LSexport.
                        string logStatment = string.Format("Error running {0} Detail: {1}", pair.Key, SIMSReportingEngine.ReportingEngine.ErrorMessage);
                        Console.WriteLine(logStatment);
                        if (InputSettings.dictBool["bLog"])
                            logWrite(logInput, logStatment);
                        continue;
                    }

                    // Retrieve outputDoc
                    xmlDocOutput = LSexport.xmlDocOutput;

                    if (xmlDocOutput == null)
                    {
                        string logStatment = string.Format("*** Error generating report {0}. ***", pair.Key);
                        Console.WriteLine(logStatment);
                        if (InputSettings.dictBool["bLog"])
                            logWrite(logInput, logStatment);
                        continue;
                    }

                    // Populate each sqlite DB table
                    try
                    {
                        // An import failure is logged but does not skip the report; the generated
                        // XML is still saved below.
                        sqlImport.SqlPopulate(xmlDocOutput, pair.Value);
                    }
                    catch (Exception e)
                    {
                        string logStatment = "Error imporing report " + pair.Key + " to SQLite DB.";
                        Console.WriteLine(logStatment);
                        Console.WriteLine(e.Message);
                        if (InputSettings.dictBool["bLog"])
                            logWrite(logInput, logStatment);
                    }

                    //Special case: the student report is regenerated from the SQLite DB.
                    if (pair.Value == "LSstudents.xml")
                    {
                        //Generate a dataset report based on the DB
                        xmlDocOutput = sqlImport.StudentReportGenerator(pair.Value, InputSettings.dictOptions["EmailLocationReport"]);

                        if (xmlDocOutput == null)
                        {
                            string logStatment = "Error generating \'LSstudents\' report from SQLite DB. No report results to save.";
                            Console.WriteLine(logStatment);
                            if (InputSettings.dictBool["bLog"])
                                logWrite(logInput, logStatment);
                            continue;
                        }
                    }

                    // Each report goes to exactly one destination: the share when bRocketShare is
                    // set, otherwise ExportDataPath. For example, RocketAddress "\\srv\out" and
                    // value "LSstudents.xml" give "\\srv\out\LSstudents.xml".
                    if (InputSettings.dictBool["bRocketShare"])
                    {
                        // Write out current report to Rocket Share
                        xOutputPath = Path.Combine(xRocketPath, pair.Value);
                        try
                        {
                            xmlDocOutput.Save(xOutputPath);
                            continue;
                        }
                        catch (Exception e)
                        {
                            string logStatment = string.Format("Error writing report {0} to Rocket.", pair.Value);
                            Console.WriteLine(logStatment);
                            Console.WriteLine(" Detail: {0}", e.Message);
                            if (InputSettings.dictBool["bLog"])
                                logWrite(logInput, logStatment);
                            continue;
                        }

                    }
                    else
                    {
                        //Save output file into export path
                        xOutputPath = Path.Combine(InputSettings.dictOptions["ExportDataPath"], pair.Value);
                        // Unlike the per-report errors, failing to create the export folder ends
                        // the whole run with -1.
                        if (!Directory.Exists(InputSettings.dictOptions["ExportDataPath"]))
                        {
                            try
                            {
                                Directory.CreateDirectory(InputSettings.dictOptions["ExportDataPath"]);
                            }
                            catch (Exception e)
                            {
                                string logStatment = string.Format("Error creating directory {0}.", e.Message);
                                Console.WriteLine(logStatment);
                                if (InputSettings.dictBool["bLog"])
                                    logWrite(logInput, logStatment);
                                return -1;
                            }
                        }
                        try
                        {
                            xmlDocOutput.Save(xOutputPath);
                        }
                        catch (Exception)
                        {
                            // This message names the export folder rather than the report file.
                            string logStatment = string.Format("Error writing report {0} to local PC.", InputSettings.dictOptions["ExportDataPath"]);
                            Console.WriteLine(logStatment);
                            if (InputSettings.dictBool["bLog"])
                                logWrite(logInput, logStatment);
                        }
                    }
                }
            }
            else                //Run program as a regular GUI iface in Windows environment
            {
                // GUI mode keeps the settings already loaded into InputSettings and passes the
                // version string and shared key to the form.
                InputSettings.dictBool["bConsole"] = false;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new drarovexForm(ver.ToString(), sharedSecretKey));
            }
            #endregion Runner


            // Returns 0 once the loop finishes, even if some reports failed and were skipped.
            return 0;
        }

        #region Logging
        /// <summary>
        /// Opens and closes the file for every message, so each line is on disk as soon as it is
        /// written.
        /// </summary>
        static void logWrite(FileInfo logInput, string input)
        {
            if(logInput == null) { return;}

            // Refresh updates the cached Exists value, which is stale after the delete at startup;
            // the first write then creates the file and later writes append.
            logInput.Refresh();

            StreamWriter sw = (!logInput.Exists) ? logInput.CreateText() : logInput.AppendText();
            using (sw)
            {
                sw.WriteLine(input);
            }
        }
        #endregion Logging

        #region Dict Options Verify
        /// <summary>
        /// Returns false at the first missing key. Only keys are tested, so a dictionary with
        /// "Server" mapped to "" still passes. RocketAddress, RocketUser and RocketPassword are not
        /// checked here.
        /// </summary>
        static bool verifySettings(Dictionary<string,string> settings)
        {
            if(!settings.ContainsKey("Server")){ return false; }

            if(!settings.ContainsKey("Database")){ return false; }

            if(!settings.ContainsKey("User")){ return false; }

            if(!settings.ContainsKey("Password")){ return false; }

            if(!settings.ContainsKey("ImportDataFile")){ return false; }

            if(!settings.ContainsKey("ExportDataPath")){ return false; }

            if(!settings.ContainsKey("EmailLocationReport")){ return false; }

            return true;
        }
        #endregion
    }
}
