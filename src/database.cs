/*
 * Keeps one SQL Server connection and one transaction, both opened by the constructor, and runs
 * every read and write through that pair, so all of them commit or roll back together when
 * Dispose(bool) is called. Reads fill a DataSet through a SqlDataAdapter, and GetAppointments
 * turns rows of the vElfoglaltsagok view into Calendar.Appointment objects. Writes call stored
 * procedures, either as parameterised commands or as a procedure name followed by its arguments in
 * the command text. Most writers catch exceptions and report failure as false or -1, while
 * JobCount, jobTypeIsExists, SetPassword, Setlaw, existTeacher and newTeacher let exceptions reach
 * the caller. Static GetBit and SetBit read and change one bit of an integer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Calendar;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Elfoglaltsag
{
    class database
    {
        /// <summary>
        /// Dates are written into SQL text as yyyyMMdd with fixed zero milliseconds, a form that
        /// SQL Server reads the same whatever its date order, with no culture's separators. For
        /// example, 5 March 2014 14:30 gives "20140305 14:30:00.000".
        /// </summary>
        private const string datetimeFormatString = @"yyyyMMdd HH\:mm\:ss.000";
        //Kapcsolatszöveg a dbSettings.cs-ből
        private string connectionString;
        //Kapcsolat
        private SqlConnection connection;

        //Tranzakció
        private SqlTransaction transaction;
        //Konstruktor: Inicializálás
        public database()
        {
            //Kapcs. szöveg lekérdezése
            dbSettings settings = new dbSettings();
            // The settings object is needed only to read the connection string, so it is disposed
            // right away.
            connectionString = settings.GetConnectionString();
            settings.Dispose();

            // The connection stays open and the transaction stays pending for the life of the
            // instance. Every command below is given this transaction, because ADO.NET refuses to
            // run a command on a connection with a pending local transaction unless the command's
            // Transaction is set.
            connection = new SqlConnection(connectionString);
            connection.Open();
            transaction = connection.BeginTransaction();
        }


        /// <summary>
        /// Commits or rolls back all work done through this instance, then closes and disposes the
        /// connection and the transaction. These steps sit in the finally block, so both are
        /// released even if Commit or Rollback throws.
        /// </summary>
        public void Dispose(bool commit)
        {
            //feltételezik, hogy azoknál hívják csak, akiknél minden korábban sikeres volt
            try
            {
                if (commit)
                {
                    transaction.Commit();
                }
                else
                {
                    transaction.Rollback();
                }
            }
            finally
            {
                connection.Close();
                transaction.Dispose();
                connection.Dispose();
            }
        }



        //Elfoglaltságok lekérdezése
        public List<Calendar.Appointment> GetAppointments(DateTime Start, DateTime Stop, int teacherID)
        {
            // A value of -1 is rejected. A value of -2 is accepted and stands for all teachers: it
            // adds the Nev line to each title here and drops the teacher filter in
            // GetAppointmentsDs.
            if (teacherID == -1)
            {
                throw new Exception("Érvénytelen teacherID! (database.cs)");
            }

            List<Calendar.Appointment> result = new List<Calendar.Appointment>();
            DataSet ds = GetAppointmentsDs(Start, Stop, teacherID);

            // Only the first table of the DataSet is read; the single SELECT in GetAllAppointments
            // fills only that one.
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                Calendar.Appointment app = new Calendar.Appointment();
                app.Locked = true;
                app.ID = (int)dr["ElfoglaltsagAzonosito"];
                // The title stacks the non-empty fields one per line through crlf and ends with
                // the ID in parentheses. For example, TantargyNev "Math", an empty
                // EvfolyamCsoportszam, ElfoglaltsagTipus "Exam", an empty Megjegyzes and ID 7 give
                // "Math\nExam\n(7)". With teacherID -2 the Nev line comes first.
                app.Title = string.Format("{0}{1}{2}{3}{4}{5}", teacherID==-2?crlf(dr["Nev"].ToString()):"", crlf(dr["TantargyNev"].ToString()), crlf(dr["EvfolyamCsoportszam"].ToString()), crlf(dr["ElfoglaltsagTipus"].ToString()), crlf(dr["Megjegyzes"].ToString()), "(" + app.ID.ToString() + ")");
                string colorText = dr["Szin"].ToString();
                // Szin must hold text that the Color TypeConverter can parse. AddType writes
                // colours with the same converter, so colours saved there read back here.
                TypeConverter converter = TypeDescriptor.GetConverter(typeof(Color));
                app.BorderColor = (Color)converter.ConvertFromString(colorText);
                // These casts need non-NULL Kezdet and Veg values, and the cast of
                // ElfoglaltsagAzonosito above needs a non-NULL int; a DBNull value throws
                // InvalidCastException.
                app.StartDate = (DateTime)dr["Kezdet"];
                app.EndDate = (DateTime)dr["Veg"];
                result.Add(app);
            }

            return result;
        }

        /// <summary>
        /// Appends a line feed to non-empty text and returns empty text as it is, so empty fields
        /// add no blank line to a title.
        /// </summary>
        private string crlf(string s)
        {
            if (s != "")
            {
                return s + "\n";
            }
            else
            {
                return "";
            }
        }

        //Elfoglaltságok lekérdezése DataSet formájában
        public DataSet GetAppointmentsDs(DateTime Start, DateTime Stop, int teacherID)
        {
            DataSet ds;
            // Keeps only appointments lying wholly inside Start..Stop, so one that starts before
            // Start or ends after Stop is left out. For example, Start 3 March 2014 00:00 and
            // teacherID 5 give "WHERE Kezdet >= '20140303 00:00:00.000' and Veg <= '...' and
            // Azonosito=5". With teacherID -2 no Azonosito condition is added.
            string where = "WHERE Kezdet >= '" + Start.ToString(datetimeFormatString) + "' and Veg <= '" + Stop.ToString(datetimeFormatString) + "'" + (teacherID != -2 ? " and Azonosito=" + teacherID.ToString() : "");
            ds = GetAllAppointments(where);
            return ds;
        }

        public DataSet GetAllAppointments(string where)
        {
            // The where text is appended after one space as given, so it has to begin with WHERE,
            // or be empty to return every row of the view.
            string query = "SELECT * FROM vElfoglaltsagok " + where;
            // The query runs in this instance's transaction, so it sees the uncommitted changes
            // made through it and does not wait on their locks.
            SqlDataAdapter da = new SqlDataAdapter(query, connection);
            da.SelectCommand.Transaction = transaction;
            DataSet ds = new DataSet();
            da.Fill(ds);
            da.Dispose();
            return ds;
        }

        public bool RenameType(int ID, string newName)
        {
            // The ID is formatted into the text, while the new name is bound as the @nev
            // parameter. A null name is stored as an empty string.
            string query = "UPDATE ElfoglaltsagTipusok SET Nev = @nev WHERE Azonosito={0}";
            query = String.Format(query, ID.ToString());
            bool ok = false;
            SqlCommand command = new SqlCommand();
            try
            {
                command = new SqlCommand(query, connection, transaction);
                command.Parameters.Add("@nev", SqlDbType.VarChar).Value = newName ?? "";
                // Returns true only when at least one row changed, so an unknown ID gives false.
                // Any exception is caught and also yields false.
                ok = command.ExecuteNonQuery() != 0;
            }
            catch { }
            finally { command.Dispose(); }
            return ok;
        }

        public int AddType(string name, Color color)
        {
            // Stays -1 when any step throws, so -1 is what callers see on failure.
            int result = -1;
            SqlCommand command = new SqlCommand();
            try
            {
                TypeConverter converter = TypeDescriptor.GetConverter(typeof(Color));
                command = new SqlCommand("AddType", connection, transaction);
                command.CommandType = CommandType.StoredProcedure;
                // This parameter receives the procedure's RETURN status, which is read after
                // execution.
                command.Parameters.Add("@RETURN_VALUE", SqlDbType.Int).Direction = ParameterDirection.ReturnValue;
                command.Parameters.Add("@nev", SqlDbType.VarChar).Value = name;
                command.Parameters.Add("@szin", SqlDbType.VarChar).Value = converter.ConvertToString(color);
                command.ExecuteNonQuery();
                result = (int)command.Parameters["@RETURN_VALUE"].Value;
            }
            catch { }
            finally { command.Dispose(); }
            return result;
        }

        public bool JoinJob(int jobID, int teacherID)
        {
            bool ok = false;
            SqlCommand command = new SqlCommand();
            try
            {
                command = new SqlCommand("JoinJob", connection, transaction);
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add("@elfoglaltsag", SqlDbType.Int).Value = jobID;
                command.Parameters.Add("@tanar", SqlDbType.Int).Value = teacherID;
                // True when ExecuteNonQuery returns anything other than 0. If the procedure runs
                // with NOCOUNT on, ExecuteNonQuery returns -1, which also counts as true here.
                ok = (command.ExecuteNonQuery() != 0);
            }
            catch { }
            finally { command.Dispose(); }
            return ok;
        }

        public bool DelFromJob(int jobID, int teacherID)
        {
            bool ok = false;
            SqlCommand command = new SqlCommand();
            try
            {
                // SQL Server runs a procedure name at the start of a batch as a call without EXEC.
                // Unlike JoinJob, success here only means nothing was thrown; the row count is
                // ignored.
                string query = "DelFromJob {0}, {1}";
                query = string.Format(query, jobID, teacherID);
                command = new SqlCommand(query, connection, transaction);
                command.ExecuteNonQuery();
                ok = true;
            }
            catch { }
            finally { command.Dispose(); }
            return ok;
        }

        /// <summary>
        /// Unlike the other writers, a failure is shown in a message box with the full exception
        /// text before -1 is returned.
        /// </summary>
        public int AddJob(int subject, int type, int group, string comment, DateTime StartDate, DateTime EndDate)
        {
            int result = -1;
            SqlCommand command = new SqlCommand();
            try
            {
                command = new SqlCommand("AddJob", connection, transaction);
                command.Parameters.Add("@subject", SqlDbType.Int).Value = subject;
                command.Parameters.Add("@type", SqlDbType.Int).Value = type;
                command.Parameters.Add("@group", SqlDbType.Int).Value = group;
                command.Parameters.Add("@comment", SqlDbType.Text).Value = comment;
                command.Parameters.Add("@StartDate", SqlDbType.DateTime).Value = StartDate;
                command.Parameters.Add("@EndDate", SqlDbType.DateTime).Value = EndDate;
                command.Parameters.Add("@RETURN_VALUE", SqlDbType.Int).Direction = ParameterDirection.ReturnValue;
                // CommandType is set after the parameters are added; only its value at execution
                // time matters.
                command.CommandType = CommandType.StoredProcedure;
                command.ExecuteNonQuery();
                result = (int)command.Parameters["@RETURN_VALUE"].Value;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
            finally { command.Dispose(); }
            return result;

        }

        public bool AddCopy(int jobID, DateTime StartDate, DateTime EndDate)
        {
            bool ok = false;
            SqlCommand command = new SqlCommand();
            try
            {
                string query = "AddCopy {0}, '{1}', '{2}'";
                // Dates go in with the shared format, so seconds are kept and milliseconds are
                // always sent as zero. For example, job 12 starting 5 March 2014 14:30 sends
                // "AddCopy 12, '20140305 14:30:00.000', '...'". True means only that no exception
                // was thrown.
                query = string.Format(query, jobID, StartDate.ToString(datetimeFormatString), EndDate.ToString(datetimeFormatString));
                command = new SqlCommand(query, connection, transaction);
                command.ExecuteNonQuery();
                ok = true;
            }
            catch { }
            finally { command.Dispose(); }
            return ok;
        }

        public bool DelCopy(int jobID, DateTime StartDate, DateTime EndDate)
        {
            bool ok = false;
            SqlCommand command = new SqlCommand();
            try
            {
                string query = "DelCopy {0}, '{1}', '{2}'";
                // Sends the same argument layout and date text as AddCopy. True means only that
                // the call did not throw.
                query = string.Format(query, jobID, StartDate.ToString(datetimeFormatString), EndDate.ToString(datetimeFormatString));
                command = new SqlCommand(query, connection, transaction);
                command.ExecuteNonQuery();
                ok = true;
            }
            catch { }
            finally { command.Dispose(); }
            return ok;
        }

        public bool DelJob(int jobID)
        {
            bool ok = false;
            SqlCommand command = new SqlCommand();
            try
            {
                string query = "DelJob {0}";
                // As with DelFromJob, the result reports only that no exception occurred, not how
                // many rows the procedure removed.
                query = string.Format(query, jobID);
                command = new SqlCommand(query, connection, transaction);
                command.ExecuteNonQuery();
                ok = true;
            }
            catch { }
            finally { command.Dispose(); }
            return ok;
        }


        /// <summary>
        /// Visszaadja, hogy a megadott időpontok közti "szabad" elfoglaltságok,
        /// tehát a Teacherhez nem kapcsolt, de az idők közti elfitok
        /// </summary>
        /// <param name="Start">Tallózandó idõintervallum eleje</param>
        /// <param name="End">Tallózandó idõintervallum vége</param>
        /// <param name="Teacher">A tanár azonosítója akinek biztosan nem osztjuk be</param>
        /// <returns>
        /// Azonosito  Összegzés  Kezdet  Vég
        /// (a fentiek mentén)
        /// A kapott ID-ú tanár biztosan nem lesz egyik elfib sem.
        /// </returns>
        public DataSet GetFreeJobs(DateTime Start, DateTime End, int Teacher)
        {
            // A job qualifies when no vTanElf row links it to the teacher and it lies inside the
            // interval, with Kezdet in [Start, End) and Veg in (Start, End]. For example, with
            // Start 8:00 and End 10:00, a job from 8:00 to 9:00 is returned, but jobs from 7:30 to
            // 9:00 or from 9:00 to 10:30 are not.
            string query = @"SELECT     'Típus: ' + ElfoglaltsagTipus + ' Megj.:' + Megjegyzes AS Osszegzes, Kezdet, Veg, 
                      Azonosito
FROM         dbo.vElfok
WHERE     (NOT (Azonosito IN
                          (SELECT     ElfAz
                            FROM          dbo.vTanElf
                            WHERE      (TanAz = @tanar)))) AND (Kezdet >= @kezdet) AND (Kezdet < @veg) AND (Veg > @kezdet) AND (Veg <= @veg)";
            // Placeholders are replaced as text rather than bound. The three names do not overlap,
            // so the order of the replacements does not change the result.
            query = query.Replace("@veg", "'" + End.ToString(datetimeFormatString) + "'");
            query = query.Replace("@kezdet", "'" + Start.ToString(datetimeFormatString) + "'");
            query = query.Replace("@tanar", Teacher.ToString());

            DataSet ds = new DataSet();
            SqlDataAdapter da = new SqlDataAdapter(query, connection);
            da.SelectCommand.Transaction = transaction;
            da.Fill(ds);
            da.Dispose();
            return ds;
        }

        //Visszaadja a megadott intervallumba esõ elfok számát
        public int JobCount(DateTime Start, DateTime End, int Teacher)
        {
            int result = 0;
            // Returns the procedure's RETURN value. Any error is thrown to the caller instead of
            // being turned into a default.
            SqlCommand command = new SqlCommand("JobCount", connection, transaction);
            command.Parameters.Add("@start", SqlDbType.DateTime).Value = Start;
            command.Parameters.Add("@stop", SqlDbType.DateTime).Value = End;
            command.Parameters.Add("@teacher", SqlDbType.Int).Value = Teacher;
            command.Parameters.Add("@RETURN_VALUE", SqlDbType.Int).Direction = ParameterDirection.ReturnValue;
            command.CommandType = CommandType.StoredProcedure;
            command.ExecuteNonQuery();
            result = (int)command.Parameters["@RETURN_VALUE"].Value;
            command.Dispose();
            return result;
        }
        //Meghatározza, hogy létezik-e a típus
        public bool jobTypeIsExists(string typeName)
        {
            int result = 0;
            SqlCommand command = new SqlCommand("jobTypeIsExists", connection, transaction);
            command.Parameters.Add("@typeName", SqlDbType.VarChar).Value = typeName;
            command.Parameters.Add("@RETURN_VALUE", SqlDbType.Int).Direction = ParameterDirection.ReturnValue;
            command.CommandType = CommandType.StoredProcedure;
            command.ExecuteNonQuery();
            result = (int)command.Parameters["@RETURN_VALUE"].Value;
            command.Dispose();
            // A nonzero return value from the procedure means the type name exists.
            return result != 0;
        }

        public void SetPassword(int ID, string newPassword)
        {
            // Passes the password to the procedure as given. Errors reach the caller.
            SqlCommand command = new SqlCommand("SetPassword", connection, transaction);
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add("@tanar", SqlDbType.Int).Value = ID;
            command.Parameters.Add("@jelszo", SqlDbType.VarChar).Value = newPassword;
            command.ExecuteNonQuery();
            command.Dispose();
        }
        public void Setlaw(int ID, int newlaw)
        {
            // Passes the integer to the procedure unchanged. Errors reach the caller.
            SqlCommand command = new SqlCommand("Setlaw", connection, transaction);
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add("@tanar", SqlDbType.Int).Value = ID;
            command.Parameters.Add("@law", SqlDbType.Int).Value = newlaw;
            command.ExecuteNonQuery();
            command.Dispose();
        }

        /// <summary>
        /// Builds the mask 2^i by repeated doubling and returns true when that bit is set in bits.
        /// For example, i = 3 gives mask 8, so bits 13 (binary 1101) returns true and bits 5 (0101)
        /// returns false. In the default unchecked context, i = 31 gives int.MinValue, and i = 32
        /// gives mask 0, which makes the result true for any bits. A negative i gives mask 1.
        /// </summary>
        public static bool GetBit(int i, int bits)
        {
            int result = 1;
            for (int h = 0; h < i; h++)
            {
                result *= 2;
            }
            return (bits & result) == result;
        }

        /// <summary>
        /// Uses the same doubling mask as GetBit and sets or clears that one bit in place through
        /// ref. For example, i = 1 with set true turns bits 4 into 6, and with set false turns 6
        /// back into 4.
        /// </summary>
        public static void SetBit(int i, ref int bits, bool set)
        {
            int hatvany = 1;
            for (int h = 0; h < i; h++)
            {
                hatvany *= 2;
            }
            if (set)
            {
                bits = bits | hatvany;
            }
            else
            {
                // The inverse mask keeps every other bit. For example, i = 2 gives ~4.
                hatvany = ~hatvany;
                bits = bits & hatvany;
            }
        }

        public DataSet GetTeachers()
        {
            DataSet ds = new DataSet();
            // Returns every teacher ordered by Nev, together with the Jogok value.
            string query = "SELECT Azonosito, Nev, Jogok FROM Tanarok ORDER BY Nev";
            SqlDataAdapter da = new SqlDataAdapter(query, connection);
            da.SelectCommand.Transaction = transaction;
            da.Fill(ds);
            da.Dispose();
            return ds;
        }

        public bool existTeacher(string name)
        {
            SqlCommand command = new SqlCommand("existTeacher", connection, transaction);
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add("@name", SqlDbType.VarChar).Value = name;
            command.Parameters.Add("@RETURN_VALUE", SqlDbType.Int).Direction = ParameterDirection.ReturnValue;
            command.ExecuteNonQuery();
            int response = (int)command.Parameters["@RETURN_VALUE"].Value;
            command.Dispose();
            // Any positive return from the procedure counts as an existing teacher with this name.
            return response > 0;
        }

        public bool newTeacher(string name, string password, int law)
        {
            // A duplicate name is refused with false before anything is written. Because the check
            // and the insert run in the same transaction, the insert sees earlier uncommitted
            // inserts made through this instance.
            if (existTeacher(name))
            {
                return false;
            }
            else
            {
                SqlCommand command = new SqlCommand("newTeacher", connection, transaction);
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add("@nev", SqlDbType.VarChar).Value = name;
                command.Parameters.Add("@jelszo", SqlDbType.VarChar).Value = password;
                command.Parameters.Add("@jogok", SqlDbType.Int).Value = law;
                int response = command.ExecuteNonQuery();
                command.Dispose();
                // True only when the insert reports exactly one affected row.
                return response == 1;
            }
        }

        /// <summary>
        /// Visszaadja, hogy adott idôintervallumon mely tanárok nem tanítanak.
        /// </summary>
        /// <param name="start">A vizsgálandó idôintervallum eleje</param>
        /// <param name="stop">A vizsgálandó idôintervallum vége</param>
        /// <returns>Azonosito és név pároslista</returns>
        public DataSet FreeTeachers(DateTime start, DateTime stop)
        {
            DataSet ds = new DataSet();
            // The database function FJobCount is evaluated for each teacher with the formatted
            // interval. A teacher is listed only when it returns 0 for that interval.
            string query = "SELECT Azonosito, Nev FROM dbo.Tanarok WHERE dbo.FJobCount('{0}', '{1}', Azonosito) = 0";
            query=string.Format(query,start.ToString(datetimeFormatString),stop.ToString(datetimeFormatString));
            SqlDataAdapter da = new SqlDataAdapter(query, connection);
            da.SelectCommand.Transaction = transaction;
            da.Fill(ds);
            da.Dispose();
            return ds;
        }
    }
}
