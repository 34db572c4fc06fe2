/*
 * Shared lookups for the site: settings from appSettings, the XML data store, message texts and an
 * error log file. DataStore loads App_Data/Data.xml into a DataSet on first use and keeps it for
 * the life of the application. MsgManager and the log-on code search its tables row by row.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Threading;
using System.Web;
using System.Runtime.CompilerServices;
using System.Web.Hosting;

namespace FT.GenericBL {
    public static class ConfigManager {
        public static string VK_ACTIVE_STATUS { get { return Get(); } }
        public static string XPLAZA_ACTIVE_STATUS { get { return Get(); } }
        public static string FORGOT_PWD_URL { get { return Get(); } }
        public static string LOGIN_HEADER_TEXT { get { return Get(); } }
        public static string LOGIN_HEADER_TEXT_AUTH { get { return Get(); } }
        public static string SEONDLEVELAUTH_OTP_CAPTION { get { return Get(); } }
        public static string SEONDLEVELAUTH_SYNC_OTP_CAPTION { get { return Get(); } }
        public static string VK_CAPTION { get { return Get(); } }
        public static string REMEMBER_ID_CAPTION { get { return Get(); } }
        public static string APP_MODE_CAPTION { get { return Get(); } }
        public static string LITE_MODE_CAPTION { get { return Get(); } }
        public static string STREAM_MODE_CAPTION { get { return Get(); } }
        public static string LOGIN_BUTTON_CAPTION { get { return Get(); } }
        public static string CLEAR_BUTTON_CAPTION { get { return Get(); } }
        public static string AUTHENTICATE_BUTTON_CAPTION { get { return Get(); } }
        public static string APPLICATION_MODE { get { return Get(); } }
        public static string LOGIN_THROUGH_ODIN { get { return Get(); } }

        /// <summary>
        /// CallerMemberName makes each property's own name the key, so LOGIN_THROUGH_ODIN reads
        /// appSettings["LOGIN_THROUGH_ODIN"]; a missing key gives null.
        /// </summary>
        private static string Get([CallerMemberName] string key = null) {
            return ConfigurationManager.AppSettings[key];
        }
    }

    public static class GenericConfigManager {
        public static bool EXCEPTION_STACKTRACE_STATUS {
            get { return ConfigurationManager.AppSettings["EXCEPTION_STACKTRACE_STATUS"] == "Y"; }
        }
    }

    // The site's data (messages, users, broker info): App_Data/Data.xml, read once.
    public static class DataStore {
        /// <summary>
        /// Kept once loaded, so edits to the XML file show only after the application restarts.
        /// </summary>
        private static DataSet data;

        public static DataTable Table(string name) {
            if (data == null) {
                DataSet ds = new DataSet();
                ds.ReadXml(HostingEnvironment.MapPath("~/App_Data/Data.xml"));
                data = ds;
            }
            // An unknown table name gives null.
            return data.Tables[name];
        }

        public static DataRow Find(string table, string column, string value) {
            // Linear scan in which the first row whose value as text equals the argument exactly,
            // case included, wins; no match gives null.
            foreach (DataRow row in Table(table).Rows) {
                if (row[column].ToString() == value) {
                    return row;
                }
            }
            return null;
        }
    }

    public static class MsgManager {
        public static string GetMsgCodeValue(string code) {
            DataRow row = DataStore.Find("msg", "code", code);
            // An unknown code yields an empty string rather than null.
            return row == null ? "" : row["text"].ToString();
        }
    }

    public static class ErrorLog {
        // Response.End (Redirect, Transfer) is no error. Mono at times drops its ThreadAbortException
        // once a catch block has caught it, and the page goes on: the request is ended again here.
        public static void WriteLog(string page, string method, bool bStackTrace, Exception ex) {
            if (ex is ThreadAbortException) {
                // Thread.ResetAbort throws unless an abort is pending, hence the state test.
                if ((Thread.CurrentThread.ThreadState & ThreadState.AbortRequested) != 0) {
                    Thread.ResetAbort();
                }
                HttpContext.Current.Response.End();
            }
            // Each entry is one line of local time, page, method and exception message, followed
            // by the stack trace on the next lines when asked for.
            string entry = DateTime.Now + " " + page + " " + method + ": " + ex.Message + Environment.NewLine;
            if (bStackTrace) {
                entry += ex.StackTrace + Environment.NewLine;
            }
            // AppendAllText creates Error.log when it is absent, so App_Data must be writable.
            File.AppendAllText(HostingEnvironment.MapPath("~/App_Data/Error.log"), entry);
        }
    }
}
