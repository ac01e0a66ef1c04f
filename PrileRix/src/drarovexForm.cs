/*
 * Builds a two-column form of label and field pairs from InputSettings.dictOptions, and writes the
 * edited values back to that dictionary and to the file named by its XmlFile entry. Password
 * fields are decrypted with the constructor's key for display and encrypted again by SaveSettings.
 * A load and save of an unchanged file therefore keeps exactly one layer of encryption.
 * SaveSettings finds each field by the option name set on it, so both methods must walk the same
 * optionNames.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using RalreVio;

namespace PrileRix
{
    /// <summary>
    /// The DraroVex settings window: shows the settings that InputSettings holds and saves them to
    /// settings.xml in the format that Export.parseXMLfile reads, the passwords encrypted with the
    /// shared key. Each field is named after its option.
    /// </summary>
    public class drarovexForm : Form
    {
        /// <summary>
        /// The order here sets both the row order of the form and the element order under options
        /// in the saved file.
        /// </summary>
        static readonly string[] optionNames = { "Server", "Database", "User", "Password", "ExportDataPath", "RocketAddress", "RocketUser", "RocketPassword", "EmailLocationReport" };
        static readonly string[] passwordNames = { "Password", "RocketPassword" };

        /// <summary>
        /// Kept for SaveSettings, which must encrypt with the same key the constructor decrypted
        /// with.
        /// </summary>
        string sharedSecretKey;
        /// <summary>
        /// A field, so SaveSettings can report the outcome of the write in the window.
        /// </summary>
        Label statusLabel = new Label { AutoSize = true };

        public drarovexForm(string version, string sharedSecretKey)
        {
            this.sharedSecretKey = sharedSecretKey;
            Text = "DraroVex " + version;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // Two columns make each label and its field one row, because controls fill the table
            // left to right in the order they are added.
            TableLayoutPanel table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(8) };
            table.Controls.Add(new Label { Text = "Version", AutoSize = true });
            table.Controls.Add(new Label { Text = version, AutoSize = true });
            foreach (string name in optionNames)
            {
                string value;
                // A missing option leaves value null: the text box then shows empty and the combo
                // box selects nothing.
                InputSettings.dictOptions.TryGetValue(name, out value);
                bool isPassword = Array.IndexOf(passwordNames, name) >= 0;
                // The passwords are held encrypted, as settings.xml has them, and shown decrypted.
                if (isPassword && !string.IsNullOrEmpty(value))
                {
                    value = Crypto.DecryptStringAES(value, sharedSecretKey);
                }

                Control field;
                if (name == "EmailLocationReport")
                {
                    ComboBox locations = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                    locations.Items.AddRange(new object[] { "Main", "Home", "Other", "Work" });
                    locations.SelectedItem = value;
                    field = locations;
                }
                else
                {
                    field = new TextBox { Text = value ?? "", UseSystemPasswordChar = isPassword };
                }
                // This name is what SaveSettings passes to Controls.Find, whose search is
                // recursive because the fields sit inside the table, not directly on the form.
                field.Name = name;
                field.Width = 300;
                table.Controls.Add(new Label { Text = name, AutoSize = true });
                table.Controls.Add(field);
            }

            Button saveButton = new Button { Text = "Save" };
            saveButton.Click += delegate { SaveSettings(); };
            // Added after the last pair, the button takes the first column of a new row and the
            // status label the second.
            table.Controls.Add(saveButton);
            table.Controls.Add(statusLabel);
            Controls.Add(table);
        }

        /// <summary>
        /// Saves the fields to InputSettings and to settings.xml, with ImportDataFile and the reports
        /// as they were loaded.
        /// </summary>
        public void SaveSettings()
        {
            XmlDocument settingsDoc = new XmlDocument();
            XmlElement settings = settingsDoc.CreateElement("settings");
            XmlElement options = settingsDoc.CreateElement("options");
            XmlElement reports = settingsDoc.CreateElement("reports");
            // AppendChild returns the node it appended, so options goes under settings, and
            // reports is appended after it as the second child.
            settingsDoc.AppendChild(settings).AppendChild(options);
            settings.AppendChild(reports);

            foreach (string name in optionNames)
            {
                string value = Controls.Find(name, true)[0].Text;
                // Empty passwords are saved empty rather than encrypted, matching the constructor,
                // which only decrypts non-empty values. Each encryption draws a new IV, so an
                // unchanged password still gets new stored text.
                if (value != "" && Array.IndexOf(passwordNames, name) >= 0)
                {
                    value = Crypto.EncryptStringAES(value, sharedSecretKey);
                }
                // The dictionary gets the encrypted form, the same form parseXMLfile loads from
                // the file.
                InputSettings.dictOptions[name] = value;
                options.AppendChild(settingsDoc.CreateElement(name)).InnerText = value;
            }
            // ImportDataFile has no field and is carried over only when it was loaded; other
            // entries such as XmlFile are not written.
            if (InputSettings.dictOptions.ContainsKey("ImportDataFile"))
            {
                options.AppendChild(settingsDoc.CreateElement("ImportDataFile")).InnerText = InputSettings.dictOptions["ImportDataFile"];
            }
            foreach (KeyValuePair<string, string> pair in InputSettings.dictReports)
            {
                XmlElement report = settingsDoc.CreateElement("report");
                report.SetAttribute("name", pair.Key);
                report.InnerText = pair.Value;
                reports.AppendChild(report);
            }

            try
            {
                // A missing XmlFile entry throws here as well and is shown in the status label
                // like a failed write; the dictionary has already been updated either way.
                settingsDoc.Save(InputSettings.dictOptions["XmlFile"]);
                statusLabel.Text = "Settings saved.";
            }
            catch (Exception e)
            {
                statusLabel.Text = "Error saving settings: " + e.Message;
            }
        }
    }
}
