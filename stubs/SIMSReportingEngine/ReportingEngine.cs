// Stand-in for the SIMS reporting engine, the proprietary assembly of a SIMS installation, which
// no package registry serves. It holds only what PrileRix and RalreVio call. The SIMS server it
// stands for is the folder Server\Database on this machine, holding one "<report name>.xml" per
// report: <SuperStarReport><Record>one element per field</Record>...</SuperStarReport>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace SIMSReportingEngine
{
    public static class ReportingEngine
    {
        // Report name to its fields, in the order of the definition file.
        static Dictionary<string, List<string>> definitions = new Dictionary<string, List<string>>();

        public static string ErrorMessage = "";

        /// <summary>
        /// Loads the report definitions (<Report name="..."><Field>...</Field></Report>) and checks
        /// that the server's database can be reached.
        /// </summary>
        public static bool Load(string definitionFile, string server, string database, string user, string password)
        {
            definitions.Clear();
            try
            {
                XmlDocument definitionDoc = new XmlDocument();
                definitionDoc.Load(definitionFile);
                foreach (XmlElement report in definitionDoc.GetElementsByTagName("Report"))
                {
                    List<string> fields = new List<string>();
                    foreach (XmlElement field in report.GetElementsByTagName("Field"))
                        fields.Add(field.InnerText);
                    definitions[report.GetAttribute("name")] = fields;
                }
            }
            catch (Exception e)
            {
                ErrorMessage = string.Format("Unable to load report definitions {0}: {1}", definitionFile, e.Message);
                return false;
            }
            if (!Directory.Exists(Path.Combine(server, database)))
            {
                ErrorMessage = string.Format("Unable to connect to database {0} on server {1}.", database, server);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs a loaded report: each record of the database's data for it, with the report's fields
        /// in their defined order. Returns null, with ErrorMessage set, when the report cannot run.
        /// </summary>
        public static XmlDocument Run(string reportName, string server, string database, string user, string password)
        {
            if (!definitions.ContainsKey(reportName))
            {
                ErrorMessage = string.Format("Report {0} is not in the report definitions.", reportName);
                return null;
            }
            XmlDocument data = new XmlDocument();
            try
            {
                data.Load(Path.Combine(Path.Combine(server, database), reportName + ".xml"));
            }
            catch (Exception e)
            {
                ErrorMessage = string.Format("No data for report {0}: {1}", reportName, e.Message);
                return null;
            }

            XmlDocument output = new XmlDocument();
            XmlElement root = output.CreateElement("SuperStarReport");
            output.AppendChild(root);
            foreach (XmlElement record in data.GetElementsByTagName("Record"))
            {
                XmlElement row = output.CreateElement("Record");
                foreach (string field in definitions[reportName])
                {
                    XmlNode value = record[field];
                    row.AppendChild(output.CreateElement(field)).InnerText = (value == null) ? "" : value.InnerText;
                }
                root.AppendChild(row);
            }
            return output;
        }
    }
}
