/*
 * Stores the program's data in a local SQLite file. One shared instance opens the file under the
 * common application data folder, brings its schema up to the version kept in the settings table,
 * and then serves the rest of the program. The data covers log records, one row per print job (for
 * totals and a 30-day chart string), key/value settings, ordered processing steps, and named
 * definitions with their documents and slash-named fields. Log first calls a local HTTP endpoint
 * and falls back to a text file whose lines LogError can later load into the log table. Close
 * clears the shared instance, so the next access reopens the file and reruns the schema check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Web;
using Valrania.XMLPrinter.Lib;
using Valrania.XMLPrinter.Lib.Custom;
using Valrania.XMLPrinter.Lib.Utils;
using Valrania.XMLPrinter.Utils;

namespace Valrania.XMLPrinter {
    internal class DB : SQLiteDB, IDB {
        private static DB singleton = null;
        /// <summary>
        /// Created lazily on first access and recreated after Close, so every caller gets the same
        /// connection until it is closed.
        /// </summary>
        internal static DB Singleton {
            get {
                if (singleton == null) singleton = new DB();
                return singleton;
            }
        }

        /// <summary>
        /// The database path and a mutex name are handed to SQLiteDB; the body then runs the schema
        /// upgrade steps in order inside one transaction.
        /// </summary>
        protected DB() : base(Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
            "XML Printer", "xmlprn.db"), "Global\\xmlprn_db_mutex") {
            BeginTransaction();
            try {
                // A fresh file has no version setting, so Version reads 0, and both this block and
                // the 3.6 block run in the same pass.
                if(Version == 0) {
                    ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS log (id INTEGER PRIMARY KEY, added TEXT, severity INTEGER, module TEXT, message TEXT)");
                    ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS print (id INTEGER PRIMARY KEY, printed TEXT, pages INTEGER)");
                    // Printer settings
                    ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS settings (id INTEGER PRIMARY KEY, key TEXT, value TEXT)");
                    // Printing process
                    ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS step (id INTEGER PRIMARY KEY, ord INTEGER, printer TEXT, type INTEGER, command TEXT)");
                    Version = 3.5;
                }
                // Rebuilds settings without the id column so that key becomes UNIQUE, which INSERT
                // OR REPLACE in SetSettings needs to overwrite a key instead of adding another
                // row.
                if (Version < 3.6) {
                    ExecuteNonQuery(@"CREATE TEMPORARY TABLE settings_backup (key, value)");
                    ExecuteNonQuery(@"INSERT INTO settings_backup SELECT key, value FROM settings");
                    ExecuteNonQuery(@"DROP TABLE settings");
                    ExecuteNonQuery(@"CREATE TABLE settings (key TEXT UNIQUE, value TEXT)");
                    // SELECT * works because the backup table has exactly key and value in that
                    // order; duplicate keys in the old table would make this insert fail and land
                    // in the catch.
                    ExecuteNonQuery(@"INSERT INTO settings SELECT * FROM settings_backup");
                    ExecuteNonQuery(@"DROP TABLE settings_backup");
                    ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS definition (id INTEGER PRIMARY KEY, name TEXT, tag TEXT)");
                    ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS definition_field (id INTEGER PRIMARY KEY, name TEXT, data TEXT, network TEXT)");
                    ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS definition_document (id INTEGER PRIMARY KEY, def_id INTEGER, xml TEXT)");
                    // Written after the new table exists, so the version row is stored under the
                    // unique key and later reads see 3.6 and skip both blocks.
                    Version = 3.6;
                }
                EndTransaction(true);
            } catch(Exception) {
                EndTransaction(false);
            }
        }

        public override void Close() {
            base.Close();
            singleton = null;
        }

        /// <summary>
        /// Kept as text under the "version" settings key, using the invariant culture so 3.5 is
        /// written and parsed with a dot whatever the machine's culture. A missing key gives a null
        /// string, double.Parse throws, and the getter returns 0.
        /// </summary>
        internal double Version {
            get {
                double version = 0;
                try {
                    version = double.Parse((string)GetSettings("version"), System.Globalization.NumberFormatInfo.InvariantInfo);
                } catch(Exception) { }
                return version;
            }
            set {
                SetSettings("version", value.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
            }
        }

        /// <summary>
        /// Severity levels are ordered, so GetLogs can filter with a single greater-or-equal
        /// comparison.
        /// </summary>
        internal static readonly int LOG_INFO = 1;
        internal static readonly int LOG_WARNING = 2;
        internal static readonly int LOG_ERROR = 3;
        /// <summary>
        /// Sends the record to a local HTTP endpoint. If that fails for any reason, it appends a
        /// comma-separated line to xmlprn.err in UTF-16. Errors from the fallback are dropped, so
        /// logging never throws to the caller.
        /// </summary>
        public void Log(int severity, string module, string message) {
            try {
                System.Net.WebRequest.Create("http://127.0.0.1:57823/log?level=" + severity + "&module=" + HttpUtility.UrlEncode(module) + "&msg=" + HttpUtility.UrlEncode(message)).GetResponse().Close();
            } catch {
                try {
                    string errLogFile = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\XML Printer\\xmlprn.err";
                    // The colons are escaped so the time separator stays literal under any
                    // culture. Carriage returns are removed and line feeds become spaces, so each
                    // record stays on one line for LogError to read back.
                    File.AppendAllText(errLogFile, string.Format("{0:yyyy-MM-dd HH\\:mm\\:ss},{1},{2},{3}\r\n", DateTime.Now, severity, module, message.Replace("\r", string.Empty).Replace('\n', ' ')), Encoding.Unicode);
                } catch { }
            }
        }

        /// <summary>
        /// Writes straight to the log table with a local timestamp to millisecond precision, then
        /// prunes records older than seven days. Text comparison works because both timestamps
        /// share the year-month-day hour:minute layout.
        /// </summary>
        internal void BaseLog(int severity, string module, string message) {
            ExecuteNonQuery("INSERT INTO log (added, severity, module, message) VALUES " +
                "(strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime'), " + severity + ", " +
                q(module) + ", " + q(message) + ")");
            ExecuteNonQuery("DELETE FROM log WHERE added<DATETIME('now', 'localtime', '-7 days')");
        }

        /// <summary>
        /// Parses one line of the fallback file. The split is limited to four parts, so commas in
        /// the message stay in the last field, while the timestamp and module must contain none.
        /// The "[delayed] " prefix marks records that were recovered this way.
        /// </summary>
        internal void LogError(string line) {
            string[] split = line.Split(new char[] { ',' }, 4);
            ExecuteNonQuery("INSERT INTO log (added, severity, module, message) VALUES " +
                "(" + q(split[0]) + ", " + int.Parse(split[1]) + ", " +
                q(split[2]) + ", " + q("[delayed] " + split[3]) + ")"
            );
        }

        /// <summary>
        /// A null level defaults to 2, which returns warnings and errors. Newest entries come
        /// first, and added2 is the timestamp reformatted as month/day/year.
        /// </summary>
        internal IDataReader GetLogs(string level) {
            return ExecuteReader("SELECT added, strftime('%m/%d/%Y %H:%M:%f', added) AS added2, severity, module, message FROM log WHERE severity>=" 
                + q(level == null ? "2" : level) + " ORDER BY added DESC");
        }

        /// <summary>
        /// Adds one row per printed job. The totals and the chart below are derived from these
        /// rows.
        /// </summary>
        internal void RecordPrint(int pages) {
            ExecuteNonQuery("INSERT INTO print (printed, pages) VALUES (" +
                "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime'), " + pages + ")");
        }
        /// <summary>
        /// The unboxing casts assume the provider returns 64-bit integers. IFNULL turns the NULL
        /// that SUM gives on an empty table into 0.
        /// </summary>
        internal long GetPrintedDocuments() {
            return (long)ExecuteScalar("SELECT IFNULL(COUNT(id), 0) FROM print");
        }

        internal long GetPrintedPages() {
            return (long)ExecuteScalar("SELECT IFNULL(SUM(pages), 0) FROM print");
        }

        /// <summary>
        /// Builds a chart parameter string covering the last 30 days, as one value per day from
        /// today minus 30 days through today (31 points when filled). It returns null when no job
        /// falls in that range.
        /// </summary>
        internal string GetChartQuery() {
            using (IDataReader reader = ExecuteReader("SELECT STRFTIME('%s', DATE('now'), '-30 days') AS start, STRFTIME('%s', DATE('now')) AS end, STRFTIME('%s', DATE(printed)) AS day, COUNT(id) AS docs, SUM(pages) AS pages FROM print WHERE day>=start GROUP BY day ORDER BY day")) {
                if(!reader.Read()) return null;
                long start = long.Parse(reader["start"].ToString()), pos = start,
                    end = long.Parse(reader["end"].ToString());
                List<long> docs = new List<long>();
                List<long> pages = new List<long>();
                long max = 0;
                // Walks day by day in epoch seconds. It pads zeros for days before the current
                // row's day, adds that row, and once rows run out pads zeros up to end. For
                // example, jobs only on day 5 give four zeros, the row, then 26 zeros.
                while (pos <= end) {
                    while (pos < long.Parse(reader["day"].ToString())) {
                        docs.Add(0); pages.Add(0);
                        pos += 60 * 60 * 24;
                    }
                    // max spans both series, so documents and pages share one scale in chds and in
                    // the y-axis range.
                    if (long.Parse(reader["docs"].ToString()) > max) max = long.Parse(reader["docs"].ToString());
                    docs.Add(long.Parse(reader["docs"].ToString()));
                    if (long.Parse(reader["pages"].ToString()) > max) max = long.Parse(reader["pages"].ToString());
                    pages.Add(long.Parse(reader["pages"].ToString()));
                    pos += 60 * 60 * 24;
                    if (!reader.Read()) {
                        while (pos <= end) {
                            docs.Add(0); pages.Add(0);
                            pos += 60 * 60 * 24;
                        }
                    }
                }
                string res = "chs=780x200&cht=lc&chd=t:";
                for(int i=0; i<docs.Count; i++) {
                    res += string.Format("{0},", docs[i]);
                }
                res = res.TrimEnd(',') + "|";
                for (int i = 0; i < pages.Count; i++) {
                    res += string.Format("{0},", pages[i]);
                }
                res = res.TrimEnd(',');
                res += "&chds=0," + max + "&chtt=" + Dict.Singleton["stats_chart_title"] + "&chdl=" 
                    + Dict.Singleton["documents"] + "|" + Dict.Singleton["pages"];
                res += "&chxt=x,y&chxr=1,0," + max + "&chxl=0:";
                // Places about ten x-axis labels. Thirty days give 2,592,000 seconds; a tenth is
                // 259,200, which is already a whole number of days, so a label appears every 3
                // days, 11 in all.
                long step = (end - start) / 10;
                step = step - step % (60 * 60 * 24);
                for(long i=start; i <= end; i+=step) {
                    DateTime date = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                    date = date.AddSeconds(i);
                    res += "|" + date.ToString("dd.MM.");
                }
                // The grid step is 100 divided by the number of intervals, so with 31 points each
                // vertical grid line falls on a day (about 3.33 percent apart).
                res += "&chco=FF0000,0000FF&chg=" + (100.0 / (docs.Count - 1)).ToString(System.Globalization.NumberFormatInfo.InvariantInfo) + ",0";
                return res;
            }

        }


        /// <summary>
        /// Keys that are absent leave the Settings defaults in place. The proxy password is stored
        /// encrypted and passed through Util.Decrypt on the way out.
        /// </summary>
        internal Settings GetSettings() {
            Settings s = new Settings();
            object o = GetSettings("outputdir");
            if (o != null) s.OutputDir = o.ToString();
            o = GetSettings("outputflags");
            if (o != null) s.OutputFlags = o.ToString();
            o = GetSettings("proxyserver");
            if (o != null) s.ProxyServer = o.ToString();
            o = GetSettings("proxyuser");
            if (o != null) s.ProxyUser = o.ToString();
            o = GetSettings("proxypwd");
            if (o != null) s.ProxyPwd = Util.Decrypt(o.ToString());
            return s;
        }

        internal object GetSettings(string key) {
            return ExecuteScalar("SELECT value FROM settings WHERE key=" + q(key));
        }

        /// <summary>
        /// Writes all five keys on every call, and the password goes through Util.Encrypt before
        /// storage, matching the read path above.
        /// </summary>
        internal void SetSettings(Settings settings) {
            SetSettings("outputdir", settings.OutputDir);
            SetSettings("outputflags", settings.OutputFlags);
            SetSettings("proxyserver", settings.ProxyServer);
            SetSettings("proxyuser", settings.ProxyUser);
            SetSettings("proxypwd", Util.Encrypt(settings.ProxyPwd));
        }

        internal void SetSettings(string key, string value) {
            ExecuteNonQuery("INSERT OR REPLACE INTO settings (key, value) VALUES (" + q(key) + ", " + q(value) + ")");
        }

        internal IDataReader GetSteps() {
            return ExecuteReader("SELECT * FROM step ORDER BY ord");
        }

        /// <summary>
        /// Returns the command of the lowest-ordered step whose type is Step.Post, or null when
        /// there is none.
        /// </summary>
        internal string GetPostUrl() {
            return (string)ExecuteScalar("SELECT command FROM step WHERE type='" + (long)Step.Post + "' ORDER BY ord LIMIT 1");
        }

        /// <summary>
        /// Steps with a NULL printer apply to every printer, so they are returned along with the
        /// ones for the named printer, in one shared order.
        /// </summary>
        internal IDataReader GetSteps(string printer) {
            return ExecuteReader("SELECT * FROM step WHERE printer IS NULL OR printer=" + q(printer) + " ORDER BY ord");
        }

        /// <summary>
        /// Appends at the end of a single order shared by all printers. On an empty table MAX is
        /// NULL and comes back as DBNull, so the first step gets order 1.
        /// </summary>
        internal void AddStep(string printer, Step type, string cmd) {
            object o = ExecuteScalar("SELECT MAX(ord)+1 FROM step");
            int order = (o==DBNull.Value ? 1 : int.Parse(o.ToString()));
            ExecuteNonQuery("INSERT INTO step (ord, printer, type, command) VALUES (" + order + ", " +
                (printer == null ? "NULL" : q(printer)) + ", " + (long)type + ", " + q(cmd) + ")");
        }

        /// <summary>
        /// Closes the gap left by the removed step, so orders stay contiguous; removing order 2
        /// from 1,2,3,4 leaves 1,2,3.
        /// </summary>
        internal void RemoveStep(string id) {
            int ord = int.Parse(ExecuteScalar("SELECT ord FROM step WHERE id=" + q(id)).ToString());
            ExecuteNonQuery("DELETE FROM step WHERE id=" + q(id));
            ExecuteNonQuery("UPDATE step SET ord=ord-1 WHERE ord>" + ord);
        }

        internal void RemoveAllSteps() {
            ExecuteNonQuery("DELETE FROM step");
        }

        /// <summary>
        /// "up" means toward a lower order, and any other value moves down. The nearest neighbour
        /// in that direction swaps places by one each way. With contiguous orders, moving the step
        /// at 3 up sets the neighbour from 2 to 3 and the step to 2. Nothing happens at either end.
        /// </summary>
        internal void MoveStep(string id, string dir) {
            object o = ExecuteScalar("SELECT id FROM step WHERE id!=" + q(id) + " AND ord" + (dir == "up" ? "<" : ">") +
                "(SELECT ord FROM step WHERE id=" + q(id) + ") ORDER BY ord " + (dir == "up" ? "DESC" : "") + " LIMIT 1");
            if (o == null) return;
            ExecuteNonQuery("UPDATE step SET ord=ord" + (dir == "up" ? "+1" : "-1") + " WHERE id=" + o);
            ExecuteNonQuery("UPDATE step SET ord=ord" + (dir == "up" ? "-1" : "+1") + " WHERE id=" + q(id));
        }

        internal IDataReader GetDefinitions() {
            return ExecuteReader("SELECT * FROM definition ORDER BY name");
        }

        /// <summary>
        /// An id of 0 inserts NULL so SQLite assigns a new rowid, which is then returned. A nonzero
        /// id replaces that row and is returned as is.
        /// </summary>
        internal long SaveDefinition(long id, string name, string tag) {
            ExecuteNonQuery("INSERT OR REPLACE INTO definition (id, name, tag) VALUES (" + (id == 0 ? "NULL" : id.ToString()) +
                ", " + q(name) + ", " + q(tag) + ")");
            if (id != 0) return id;
            return (long)ExecuteScalar("SELECT last_insert_rowid()");
        }

        /// <summary>
        /// Fields are linked to a definition only by a name prefix. The field delete reads the
        /// definition's name in a subquery, so it must run before the definition row is deleted.
        /// </summary>
        internal void RemoveDefinition(long id) {
            ExecuteNonQuery("DELETE FROM definition_document WHERE def_id=" + id);
            ExecuteNonQuery("DELETE FROM definition_field WHERE name LIKE (SELECT name || '/%' FROM definition WHERE id=" + id + ")");
            ExecuteNonQuery("DELETE FROM definition WHERE id=" + id);
        }

        internal IDataReader GetDefinitionDocuments(long def_id) {
            return ExecuteReader("SELECT * FROM definition_document WHERE def_id=" + def_id + " ORDER BY id");
        }

        internal long SaveDefinitionDocument(long id, long def_id, string xml) {
            ExecuteNonQuery("INSERT OR REPLACE INTO definition_document (id, def_id, xml) VALUES (" + (id == 0 ? "NULL" : id.ToString()) +
                ", " + def_id + ", " + q(xml) + ")");
            if (id != 0) return id;
            return (long)ExecuteScalar("SELECT last_insert_rowid()");
        }

        internal void RemoveDefinitionDocument(long id) {
            ExecuteNonQuery("DELETE FROM definition_document WHERE id=" + id);
        }

        /// <summary>
        /// Matches every field whose name starts with name plus a slash, so all descendants are
        /// returned, not only direct children.
        /// </summary>
        internal IDataReader GetDefinitionFields(string name) {
            return ExecuteReader("SELECT * FROM definition_field WHERE name LIKE " + q(name + "/%"));
        }

        /// <summary>
        /// REPLACE deletes the old row before inserting, so saving an existing id leaves its
        /// network column NULL.
        /// </summary>
        internal long SaveDefinitionField(long id, string name, string data) {
            ExecuteNonQuery("INSERT OR REPLACE INTO definition_field (id, name, data) VALUES (" + (id == 0 ? "NULL" : id.ToString()) +
                ", " + q(name) + ", " + q(data) + ")");
            if (id != 0) return id;
            return (long)ExecuteScalar("SELECT last_insert_rowid()");
        }

        /// <summary>
        /// Removes the field itself and then every field nested under it by slash-separated name.
        /// </summary>
        internal void RemoveDefinitionField(string name) {
            ExecuteNonQuery("DELETE FROM definition_field WHERE name =" + q(name));
            ExecuteNonQuery("DELETE FROM definition_field WHERE name LIKE " + q(name + "/%"));
        }

        internal string GetDefinitionFieldNetwork(long id) {
            // Convert.ToString turns both a missing row and a NULL network into an empty string.
            return Convert.ToString(ExecuteScalar("SELECT network FROM definition_field WHERE id=" + id));
        }

        internal void SaveDefinitionFieldNetwork(long id, string network) {
            ExecuteNonQuery("UPDATE definition_field SET network=" + q(network) + " WHERE id=" + id);
        }

        /// <summary>
        /// Lets callers that only know IDB read and write raw settings keys. Get returns null for a
        /// missing key.
        /// </summary>
        void IDB.Set(string key, string value) {
            SetSettings(key, value);
        }
        string IDB.Get(string key) {
            return (string)GetSettings(key);
        }
    }
}
