using System;
using System.Text;
using System.IO;
using System.Security.Principal;
using System.Xml;
using System.Data;
using System.Data.SQLite;
using System.Collections.Generic;

namespace RalreVio
{
    /// <summary>
    /// Loads SIS report XML into a SQLite file at dbDirectory\dbFileName. Each public method opens
    /// its own connection and disposes it before returning.
    /// </summary>
    public class SqlDataImport
    {
        SQLiteConnection m_dbConnection;
        SQLiteCommand sql_cmd;

        //local file directory path and name passed to constructor.
        string dbDirectory;
        string dbFileName;

        /// <summary>
        /// These DataSets live as long as the instance, so a second ReadXml of the same report adds
        /// to the rows already loaded and those rows are imported again.
        /// </summary>
        DataSet dsStudents = new DataSet();
        DataSet dsStaff = new DataSet();
        DataSet dsClasses = new DataSet();
        DataSet dsParents = new DataSet();
        DataSet dsMemberships = new DataSet();
        DataSet dsSupervisions = new DataSet();

        //table names to be used in SQL script to delete and recreate table statements.
        string[] tables = new string[5];


        public SqlDataImport(string dbDirectory, string dbFileName)
        {
            this.dbDirectory = dbDirectory;
            this.dbFileName = dbFileName;
        }

        /// <summary>
        /// Method to check if .sqlite file exists, else creates it.
        /// </summary>
        public void createDBfile()
        {
            // The path is joined with a backslash, so dbDirectory should not end in one. A
            // trailing backslash gives a doubled separator.
            string dbFilePath = (dbDirectory + "\\" + dbFileName);
            if (!File.Exists(dbFilePath))
            {
                // CreateFile makes an empty file. SQLite sets it up as a database the first time a
                // connection opens it.
                SQLiteConnection.CreateFile(dbFilePath);
            }
        }

        /// <summary>
        /// A simple method to drop the database tables if they exist - preliminary to recreating them and repopulating the tables.
        /// </summary>
        public void DeleteDBdata()
        {
            
            tables[0] = "students";
            tables[1] = "parents";
            tables[2] = "staff";
            tables[3] = "classes";
            tables[4] = "memberships";

            // The same connection string is rebuilt in every method, so a change here must be
            // repeated in the others.
            string dbString = "Data Source=" + dbDirectory + "\\" + dbFileName + ";Version=3;";

            using (m_dbConnection = new SQLiteConnection(dbString))
            {             
                //Open the connections to the database.
                m_dbConnection.Open();

                // IF EXISTS lets this run on a fresh file where the tables were never created.
                foreach (string table in tables)
                {
                    //Delete the database table.
                    string sqlQueryDelete = "DROP TABLE IF EXISTS \"main\".\"" + table + "\";";
                    sql_cmd = new SQLiteCommand(sqlQueryDelete, m_dbConnection);
                    sql_cmd.ExecuteNonQuery();
                }

            }
        }

        /// <summary>
        /// A simple method to create the database tables if they do not already exist.
        /// </summary>
        public void CreateTableSql()
        {
            
            // Each table has its own AUTOINCREMENT id apart from the SIS student_id. The
            // student_id column has no UNIQUE constraint, so StudentRecordExists is the only guard
            // against duplicate students.
            tables[0] = "CREATE TABLE IF NOT EXISTS main.students('id' integer NOT NULL PRIMARY KEY AUTOINCREMENT, 'student_id' INTEGER NOT NULL, 'primary_id' INTEGER NOT NULL, 'last_name' TEXT NOT NULL, 'first_name' TEXT NOT NULL, 'grade' TEXT, 'student_email' TEXT, 'home_email' TEXT, 'other_email' TEXT, 'work_email' TEXT, 'misc_email' TEXT, 'location' TEXT);";
            tables[1] = "CREATE TABLE IF NOT EXISTS main.parents('id' integer NOT NULL PRIMARY KEY AUTOINCREMENT, 'multiple_id_a' integer, 'multiple_id_b' integer, 'multiple_id_c' integer, 'student_id' INTEGER NOT NULL, 'last_name' TEXT NOT NULL, 'first_name' TEXT NOT NULL, 'parent_email' TEXT, 'relationship' TEXT, 'parent_id' INTEGER NOT NULL);";
            tables[2] = "CREATE TABLE IF NOT EXISTS main.memberships('id' INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, 'multiple_id_a' integer, 'multiple_id_b' integer, 'multiple_id_c' integer, 'main_teacher_id' INTEGER, 'student_id' integer, 'start_date' text, 'end_date' TEXT, 'base_group_id' INTEGER, class_name TEXT, class_description TEXT);";
            tables[3] = "CREATE TABLE IF NOT EXISTS main.staff('id' INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, 'primary_id' INTEGER NOT NULL, 'last_name' TEXT NOT NULL, 'first_name' TEXT NOT NULL, 'staff_id' INTEGER NOT NULL, 'staff_work_email' TEXT, 'email_address' TEXT, 'location' TEXT);";
            tables[4] = "CREATE TABLE IF NOT EXISTS main.classes('id' integer NOT NULL PRIMARY KEY AUTOINCREMENT,  'primary_id' INTEGER NOT NULL, 'class_name' TEXT NOT NULL, 'class_description' TEXT, 'main_teacher_id' INTEGER, 'base_group_id' INTEGER NOT NULL);";

            string dbString = "Data Source=" + dbDirectory + "\\" + dbFileName + ";Version=3;";

            using (m_dbConnection = new SQLiteConnection(dbString))
            {
                //Open the connections to the database.
                m_dbConnection.Open();

                //Attempt the command to create the database table if it does not already exist.
                foreach (string table in tables)
                {
                    sql_cmd = new SQLiteCommand(table, m_dbConnection);
                    sql_cmd.ExecuteNonQuery();
                }

            }
        }


        /// <summary>
        /// The main workhorse method for populating the SQLite database with the contents of the xml that contains the SkyLine data.  These methods are called by the SIMSReportingEngine executed method.  The method checks the report name to determine what type of query has been attempted through the plugin
        /// to determine what data is being returned from the SIMS queries.
        /// </summary>
        /// <param name="xmlDocument"></param>
        /// <param name="report"></param>
        public void SqlPopulate(XmlDocument xmlDocument, string report)
        {
            // Import xml into DataSet handle and populate tables in local database.

            //data sets should use XmlReader.  (ie. dsStudents.ReadXML(XmlReader))
            using (XmlReader xmlReader = new XmlNodeReader(xmlDocument))
            {
                // The report name must match one of these file names exactly, including case. Any
                // other name reads nothing and imports nothing.
                switch (report)
                {
                    case "LSstaff.xml":
                        dsStaff.ReadXml(xmlReader);
                        ImportStaffSql(dsStaff);
                        break;
                    case "LSclasses.xml":
                        //read xml into DataSet (dsClasses)
                        dsClasses.ReadXml(xmlReader);
                        //Use dsClasses to populate 'classes' table.
                        ImportClassesSql(dsClasses);
                        break;
                    case "LSstudents.xml":
                        //read xml into DataSet (dsStudents)
                        dsStudents.ReadXml(xmlReader);
                        //Use dsStudents to populate 'students' table.
                        ImportStudentsSql(dsStudents);
                        break;
                    case "LSparents.xml":
                        dsParents.ReadXml(xmlReader);
                        ImportParents(dsParents);
                        break;
                    case "LSmemberships.xml":
                        dsMemberships.ReadXml(xmlReader);
                        ImportMemberships(dsMemberships);
                        break;
                    case "LSsupervisions.xml":
                        dsSupervisions.ReadXml(xmlReader);
                        ImportMemberships(dsSupervisions);
                        break;
                    default:
                        break;
                }
            }
        }



        private void ImportMemberships(DataSet dsMemberships)
        {
            ImportRowsSql(dsMemberships, "memberships", new string[] { "multiple_id_a", "multiple_id_b", "multiple_id_c", "main_teacher_id", "student_id", "start_date", "end_date", "base_group_id", "class_name", "class_description" },
                new string[] { "multiple_id_a", "multiple_id_b", "multiple_id_c", "main_teacher_id", "student_id", "base_group_id" });
        }

        private void ImportParents(DataSet dsParents)
        {
            ImportRowsSql(dsParents, "parents", new string[] { "multiple_id_a", "multiple_id_b", "multiple_id_c", "student_id", "last_name", "first_name", "parent_email", "relationship", "parent_id" },
                new string[] { "multiple_id_a", "multiple_id_b", "multiple_id_c", "student_id", "parent_id" });
        }

        /// <summary>
        /// Inserts each row of the first table into 'table', one statement per row, reading the row
        /// by position in the order of 'columns'. The values of 'integerColumns' are converted to
        /// integers, an empty one to NULL. A row that cannot be converted or inserted is reported
        /// and skipped.
        /// </summary>
        private void ImportRowsSql(DataSet dataSet, string table, string[] columns, string[] integerColumns)
        {
            string sqlQuery = string.Format("INSERT INTO {0} ({1}) VALUES (@{2});", table, string.Join(", ", columns), string.Join(", @", columns));
            string dbString = "Data Source=" + dbDirectory + "\\" + dbFileName + ";Version=3;";

            using (m_dbConnection = new SQLiteConnection(dbString))
            {
                m_dbConnection.Open();

                foreach (DataRow row in dataSet.Tables[0].Rows)
                {
                    using (sql_cmd = new SQLiteCommand(sqlQuery, m_dbConnection))
                    {
                        try
                        {
                            for (int i = 0; i < columns.Length; i++)
                            {
                                object value = row[i];
                                if (Array.IndexOf(integerColumns, columns[i]) >= 0)
                                {
                                    value = (Convert.ToString(value) == "") ? (object)DBNull.Value : Convert.ToInt32(value);
                                }
                                sql_cmd.Parameters.AddWithValue("@" + columns[i], value);
                            }
                            sql_cmd.ExecuteNonQuery();
                        }
                        catch (Exception exc)
                        {
                            Console.WriteLine("Unable to import a {0} record returned from SIS.", table);
                            Console.WriteLine(exc.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inserts a new student or updates one email column of an existing student, one statement
        /// per row of the first table.
        /// </summary>
        private void ImportStudentsSql(DataSet dsStudents)
        {
            // These are declared outside the loop. A row whose values cannot be read is skipped, so
            // it never runs with the values of the row before.
            int primaryId = -1;
            int studentId = -1;
            string grade = "";
            string lastName = "";
            string firstName = "";
            string sqlQuery = "";
            string email = "";
            string emailType = "";
            string emailAddress = "";

            string dbString = "Data Source=" + dbDirectory + "\\" + dbFileName + ";Version=3;";

            using (m_dbConnection = new SQLiteConnection(dbString))
            {
                //Open the connections to the database.
                try
                {
                    m_dbConnection.Open();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    throw;
                }

                //Drill down thru the DataSet and obtain values from dsStudents row for each column.
                for (int i = 0; i <= dsStudents.Tables[0].Rows.Count - 1; i++)
                {
                    // The query is cleared each row so a row with no matching email type never
                    // reruns the previous row's statement.
                    sqlQuery = "";
                    try
                    {
                        // Columns are read by position, so the element order in the report XML
                        // decides what each value means. Index 6 is the address of the email type
                        // (Home, Work or Other) at index 7. The statements below bind the address as
                        // @location and store it in that type's column, and the type in the location
                        // column.
                        primaryId = Convert.ToInt32(dsStudents.Tables[0].Rows[i].ItemArray[0]);
                        lastName = Convert.ToString(dsStudents.Tables[0].Rows[i].ItemArray[1]);
                        firstName = Convert.ToString(dsStudents.Tables[0].Rows[i].ItemArray[2]);
                        grade = Convert.ToString(dsStudents.Tables[0].Rows[i].ItemArray[3]);
                        email = Convert.ToString(dsStudents.Tables[0].Rows[i].ItemArray[4]);
                        studentId = Convert.ToInt32(dsStudents.Tables[0].Rows[i].ItemArray[5]);
                        emailType = Convert.ToString(dsStudents.Tables[0].Rows[i].ItemArray[7]);
                        emailAddress = Convert.ToString(dsStudents.Tables[0].Rows[i].ItemArray[6]);

                    }
                    catch (Exception exc)
                    {
                        Console.WriteLine("Unable to parse the student record returned from SIS.");
                        Console.WriteLine(exc.Message);
                        continue;
                    }

                    //Check for presence of studentID and build query to either insert or update a record.
                    if (StudentRecordExists(studentId))
                    {
                        // Only "Home", "Work" and "Other" produce a statement, compared
                        // case-sensitively. Any other type leaves sqlQuery empty and only logs a
                        // message.
                        switch (emailType)
                        {
                            case ("Other"):
                                {
                                    sqlQuery = string.Format("UPDATE students SET other_email = @location WHERE student_id = {0};", studentId);
                                    break;
                                }
                            case ("Work"):
                                {
                                    sqlQuery = string.Format("UPDATE students SET work_email = @location WHERE student_id = {0};", studentId);
                                    break;
                                }
                            case ("Home"):
                                {
                                    sqlQuery = string.Format("UPDATE students SET home_email = @location WHERE student_id = {0};", studentId);
                                    break;
                                }

                        }

                    }
                    else
                    {
                       switch (emailType)
                       {
                           case ("Home"): 
                           {
                               sqlQuery = string.Format("INSERT INTO students (student_id, primary_id, last_name, first_name, grade, student_email, home_email, location) VALUES ({0}, {1}, @lastName, @firstName, @grade, @email, @location, @emailType);", studentId, primaryId);
                               break;
                           }
                           case ("Work"):
                           {
                               sqlQuery = string.Format("INSERT INTO students (student_id, primary_id, last_name, first_name, grade, student_email, work_email, location) VALUES ({0}, {1}, @lastName, @firstName, @grade, @email, @location, @emailType);", studentId, primaryId);
                               break;
                           }
                           case ("Other"):
                           {
                               sqlQuery = string.Format("INSERT INTO students (student_id, primary_id, last_name, first_name, grade, student_email, other_email, location) VALUES ({0}, {1}, @lastName, @firstName, @grade, @email, @location, @emailType);", studentId, primaryId);
                               break;
                           }

                       }


                    }

                    //Execute the single sql statement to update or insert the student record retrieved from the LS server. 
                    try
                    {
                        // Every parameter is added even when the statement doesn't reference it.
                        // SQLite ignores parameters it doesn't find in the SQL.
                        if (sqlQuery != "")
                        {
                            sql_cmd = new SQLiteCommand(sqlQuery, m_dbConnection);
                            sql_cmd.Parameters.AddWithValue("@lastName", lastName);
                            sql_cmd.Parameters.AddWithValue("@firstName", firstName);
                            sql_cmd.Parameters.AddWithValue("@grade", grade);
                            sql_cmd.Parameters.AddWithValue("@email", email);
                            sql_cmd.Parameters.AddWithValue("@location", emailAddress);
                            sql_cmd.Parameters.AddWithValue("@emailType", emailType);
                            sql_cmd.ExecuteNonQuery();
                            sql_cmd.Dispose();
                        }
                        else
                        {
                            Console.WriteLine("Error: sqlQuery string not set.");
                        }
                    }
                    catch (Exception exc)
                    {
                        sql_cmd.Dispose();
                        Console.WriteLine(exc.Message);
                    }


                }





            }
        }

        private void ImportClassesSql(DataSet dsClasses)
        {
            ImportRowsSql(dsClasses, "classes", new string[] { "primary_id", "class_name", "class_description", "main_teacher_id", "base_group_id" },
                new string[] { "primary_id", "main_teacher_id", "base_group_id" });
        }

        private void ImportSupervisionsSql(DataSet dsSupervisions)
        {
        }

        private void ImportStaffSql(DataSet dsStaff)
        {
            ImportRowsSql(dsStaff, "staff", new string[] { "primary_id", "last_name", "first_name", "staff_id", "staff_work_email", "email_address", "location" },
                new string[] { "primary_id", "staff_id" });
        }

        /// <summary>
        /// This method returns a variable indicating the presence or absence of the student recores according to their
        /// SIMS assigned student ID.
        /// </summary>
        /// <param name="studentID"></param>
        /// <returns></returns>
        bool StudentRecordExists(int studentID)
        {
            // The id is an int formatted into the SQL, so only digits can reach the statement
            // text.
            string sqlQuery = string.Format("select count(1) from students where student_id = {0};", studentID);

            try
            {
                sql_cmd = new SQLiteCommand(sqlQuery, m_dbConnection);
                //returns 1 if the student is already present in the DB.
                int count = Convert.ToInt32(sql_cmd.ExecuteScalar());

                //returns false if the count result equals 0
                if (count == 0)
                {
                    sql_cmd.Dispose();
                    return false;
                }

                sql_cmd.Dispose();
                return true;
            }
            catch (Exception exc)
            {
                sql_cmd.Dispose();
                Console.WriteLine(exc.Message);
                // A failed lookup counts as "exists", so the caller takes the update path, and an
                // update that matches nothing changes nothing.
                return true;
            }
            finally
            {
                sql_cmd.Dispose();
            }
        }

        /// <summary>
        /// Returns the five email slots (student, other, home, work, misc) with the new addresses
        /// placed in free slots, or null when the student has no row.
        /// </summary>
        List<string> MergeStudentRecord(int studentID, string studentEmail, string emailAddress) 
        {
            List<string> existingEmailAddresses = new List<string>();

            string sqlQuery = string.Format("SELECT student_email, other_email, home_email,  work_email, misc_email FROM students WHERE student_id = {0};", studentID);
            sql_cmd = new SQLiteCommand(sqlQuery, m_dbConnection);

            SQLiteDataReader sqlDataReader = sql_cmd.ExecuteReader();
            //Each email address field from the student record returned from the database.
            if (sqlDataReader.HasRows)
            {
                while (sqlDataReader.Read())
                {
                    existingEmailAddresses.Add(sqlDataReader.GetString(0));
                    existingEmailAddresses.Add(sqlDataReader.GetString(1));
                    existingEmailAddresses.Add(sqlDataReader.GetString(2));
                    existingEmailAddresses.Add(sqlDataReader.GetString(3));
                    existingEmailAddresses.Add(sqlDataReader.GetString(4));
                }

            } else
            {
                return null; //returns null if the query for email addresses fails to find anything in the DB.
            }

            // The loop stops before the last slot. For [a, a, b, a, c] it checks indexes 1 to 3
            // and gives [a, "", b, "", c], with misc (index 4) never compared.
            for (int itemIndex = 1; itemIndex < (existingEmailAddresses.Count - 1); itemIndex++)
            {
                if (existingEmailAddresses[itemIndex] == existingEmailAddresses[0])
                {
                    existingEmailAddresses[itemIndex] = "";
                }
            }

            // The new student email is only added when it differs from slot 0. It goes into the
            // first empty slot, not into slot 0.
            if (existingEmailAddresses[0] != studentEmail)
            {
                StoreEmailNextAvailableSlot(existingEmailAddresses, studentEmail);
            }

            // The address is compared against slot 1 (other_email) only, so a copy already held in
            // home, work or misc is added again.
            if (existingEmailAddresses[1] != emailAddress)
            {
                StoreEmailNextAvailableSlot(existingEmailAddresses, emailAddress);
            }

            return existingEmailAddresses;
        }

        

        /// <summary>
        /// Writes the email into the first slot that is exactly "" and stops. A null slot does not
        /// count as empty, and when no slot is empty the email is dropped without notice.
        /// </summary>
        public void StoreEmailNextAvailableSlot(List<string> list, string email)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] == "")
                {
                    list[i] = email;
                    return;
                }
            }
        }

        /// <summary>
        /// Generates an XmlDocument from the students table of the SQLite database for the requested report type,
        /// with the 'Table' elements renamed to 'Record'. Returns null for an unknown report type or on error.
        /// </summary>
        /// <param name="report"></param>
        /// <param name="report_type"></param>
        /// <returns></returns>
        public System.Xml.XmlDocument StudentReportGenerator(string report, string report_type)
        {
            SQLiteDataAdapter da;
            DataSet ds;
            DataTable dt;
            StringWriter sw;
            XmlDocument doc;
            XmlTextWriter writer;


            
            string sqlString ="";
            
            // report_type picks which email column appears. The names match the email types used
            // by the import, plus "Main" for student_email.
            if (report_type == "Main")
            {
                sqlString = "SELECT primary_id, last_name, first_name, grade, student_email, student_id, location FROM students";
            } else if (report_type == "Home")
            {
                sqlString = "SELECT primary_id, last_name, first_name, grade, student_id, home_email, location FROM students";
            } else if (report_type == "Other")
            {
                sqlString = "SELECT primary_id, last_name, first_name, grade, student_id, other_email, location FROM students";
            } else if (report_type == "Work")
            {
                sqlString = "SELECT primary_id, last_name, first_name, grade, student_id, work_email, location FROM students";
            }

            // An unrecognised report_type returns null before any database work.
            if (sqlString == "")
            {
                return null;
            }


            try
            {
                doc = new XmlDocument();
            
                sw = new StringWriter();
                writer = new XmlTextWriter(sw);

                //dbDirectory and dbFileName are set in the callers constructor.
                string dbString = "Data Source=" + dbDirectory + "\\" + dbFileName + ";Version=3;";

                using (m_dbConnection = new SQLiteConnection(dbString))
                {
                    //command object SQL statement
                    sql_cmd = new SQLiteCommand(sqlString, m_dbConnection);

                    //Open the connections to the database.
                    m_dbConnection.Open();

                    //Create a dataset to hold the database table.
                    ds = new DataSet("SuperStarReport");

                    //Create a datatable to put into the dataset.
                    dt = new DataTable("SuperStarReport");

                    //Add the datatable to the dataset 
                    ds.Tables.Add(dt);

                    // Fill(ds) without a table name puts the rows in a new table called "Table".
                    // The empty "SuperStarReport" table stays in the DataSet and appears in the
                    // output with no rows.
                    da = new SQLiteDataAdapter(sql_cmd);
                    da.Fill(ds);

                    //Set the xmlTextWriter to write out well-formed xml
                    ds.WriteXml(writer, System.Data.XmlWriteMode.WriteSchema);

                    //sw.ToString shows all the nice xml that has been formatted according to the writer specifications above.
                    string xmlText = sw.ToString();

                    //replace all 'Table' tags with 'Record' tags to comply with the Skyline xml template.
                    xmlText = xmlText.Replace("\"Table\"", "\"Record\"");
                    // This matches plain text, so any element whose name ends in "Table" is also
                    // renamed, in both opening and closing tags.
                    xmlText = xmlText.Replace("Table>", "Record>");

                    //Load that result back into a xmlDocument.
                    doc.LoadXml(xmlText);

                    return doc;
                }




            } catch (Exception)
            {
                // Any failure, from opening the database to reparsing the XML, is reported to the
                // caller only as null.
                return null;
            }

            


        }


    }
    
}
