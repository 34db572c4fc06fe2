/*
 * Request-bound helpers for the pages: session get and set by key, mobile detection, CSS link
 * markup and the OTP second-level authentication, whose results come back as "code|text" strings.
 * Authentication state lives in the session key "Authenticated": CheckSeconLevelAuthStatus sets it
 * false at log on, and Authenticate sets it true once the OTP passes.
 */
using System.Web;
using System.Web.UI;

namespace FT {
    public class BaseMaster : MasterPage {
        public static string JSFolder = "JS/";
    }

    public static class SessionManager {
        public static void AddSession(string key, object value) {
            HttpContext.Current.Session[key] = value;
        }

        public static object GetIsMobileDeviceSession {
            get { return HttpContext.Current.Session["IsMobileDevice"]; }
        }

        public static TradingBL.User GetLoggedinUser {
            // Gives null when no user has logged on in this session.
            get { return (TradingBL.User)HttpContext.Current.Session["User"]; }
        }
    }

    public static class Utility {
        /// <summary>
        /// One instance shared by every request, so the token counters it keeps carry over between
        /// an OTP attempt and the next.
        /// </summary>
        private static SecondLevelAuth.Service authService = new SecondLevelAuth.Service();

        // Request.Browser.IsMobileDevice is always false under Mono, so the User-Agent is read too.
        public static bool IsMobileDevice() {
            HttpRequest request = HttpContext.Current.Request;
            // Example: the test agent "Mozilla/5.0 (iPhone) Mobile Safari" contains "Mobi", so it
            // counts as mobile.
            return request.Browser.IsMobileDevice || (request.UserAgent ?? "").Contains("Mobi");
        }

        public static string IncludeCSS(string strName) {
            return "<link href=\"CSS/" + strName + ".css\" rel=\"stylesheet\" type=\"text/css\" />";
        }

        public static void SetAuthenticationStatus(bool bStatus) {
            SessionManager.AddSession("Authenticated", bStatus);
        }

        // A user marked for second-level authentication stays unauthenticated at log on until the OTP passes.
        public static bool CheckSeconLevelAuthStatus(string userId, string groupId, bool bLogin) {
            bool bRequired = GenericBL.DataStore.Find("user", "id", userId)["otp"].ToString() == "Y";
            if (bRequired && bLogin) {
                SetAuthenticationStatus(false);
            }
            return bRequired;
        }

        public static string Authenticate(string userId, string groupId, string otp, bool bLogin, bool ssoEnabled, string ssoAppId, string ssoInstanceId) {
            if (!authService.Authenticate(userId, otp)) {
                // Failures return the message code, a bar and its text; success returns "0|" with
                // no text.
                return "OTP2|" + GenericBL.MsgManager.GetMsgCodeValue("OTP2");
            }
            if (bLogin) {
                SetAuthenticationStatus(true);
            }
            return "0|";
        }

        public static string Synchronize(string userId, string groupId, string otp, string nextOtp) {
            if (!authService.Synchronize(userId, otp, nextOtp)) {
                return "OTP5|" + GenericBL.MsgManager.GetMsgCodeValue("OTP5");
            }
            return "0|" + GenericBL.MsgManager.GetMsgCodeValue("OTP3");
        }

        public static void RedirectToLogin(bool bMobile) {
            // Passing true ends the response with a ThreadAbortException, which ErrorLog.WriteLog
            // handles apart from real errors.
            HttpContext.Current.Response.Redirect("~/Login.aspx", true);
        }
    }
}
