using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml;
using SIMSReportingEngine;

namespace RalreVio
{
    /// <summary>
    /// Runs the reports of the settings through the SIMS reporting engine, and connects the Rocket
    /// share that they are saved to.
    /// </summary>
    public class Export
    {
        Dictionary<string, string> dictOptions;
        Dictionary<string, string> dictReports;

        public XmlDocument xmlDocOutput;
        public string ErrorMessageEngine = "";
        public string ErrorMessageNetwork = "";

        // The NETRESOURCE structure of the Windows networking API.
        [StructLayout(LayoutKind.Sequential)]
        class NetResource
        {
            public ResourceScope Scope;
            public ResourceType Type;
            public ResourceDisplaytype DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        [DllImport("mpr.dll")]
        static extern int WNetAddConnection2(NetResource netResource, string password, string username, int flags);

        public Export(Dictionary<string, string> dictOptions, Dictionary<string, bool> dictBool, Dictionary<string, string> dictReports)
        {
            this.dictOptions = dictOptions;
            this.dictReports = dictReports;
        }

        /// <summary>
        /// Report name to the file name its output is saved under.
        /// </summary>
        public Dictionary<string, string> ReportsToRun
        {
            get { return dictReports; }
        }

        /// <summary>
        /// Reads settings.xml: each element of settings/options into InputSettings.dictOptions, and
        /// each settings/reports/report (name attribute, output file name as text) into dictReports.
        /// </summary>
        public static void parseXMLfile(XmlDocument xmlSettingsDoc, bool console, bool log)
        {
            foreach (XmlNode option in xmlSettingsDoc.SelectNodes("/settings/options/*"))
            {
                InputSettings.dictOptions[option.Name] = option.InnerText;
            }
            foreach (XmlElement report in xmlSettingsDoc.SelectNodes("/settings/reports/report"))
            {
                InputSettings.dictReports[report.GetAttribute("name")] = report.InnerText;
            }
        }

        public bool ReportEngineLoad()
        {
            if (!ReportingEngine.Load(dictOptions["ImportDataFile"], dictOptions["Server"], dictOptions["Database"], dictOptions["User"], dictOptions["Password"]))
            {
                ErrorMessageEngine = ReportingEngine.ErrorMessage;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs one report and leaves its document in xmlDocOutput; false when the engine fails.
        /// </summary>
        public bool GenerateReports(string report)
        {
            xmlDocOutput = ReportingEngine.Run(report, dictOptions["Server"], dictOptions["Database"], dictOptions["User"], dictOptions["Password"]);
            return xmlDocOutput != null;
        }

        /// <summary>
        /// Connects the disk share RocketAddress as RocketUser with the decrypted RocketPassword.
        /// </summary>
        public bool NetworkConnect()
        {
            NetResource share = new NetResource();
            share.Scope = ResourceScope.GlobalNetwork;
            share.Type = ResourceType.Disk;
            share.DisplayType = ResourceDisplaytype.Share;
            share.RemoteName = dictOptions["RocketAddress"];

            int result = WNetAddConnection2(share, dictOptions["RocketPassword"], dictOptions["RocketUser"], 0);
            if (result != 0)
            {
                ErrorMessageNetwork = string.Format("Unable to connect to the Rocket share {0}. Error code: {1}", share.RemoteName, result);
                return false;
            }
            return true;
        }
    }
}
