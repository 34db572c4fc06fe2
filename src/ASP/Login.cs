/*
 * Runs the login page as a master page. Page_Load sets captions and mode flags on every request,
 * and on a desktop client's first request it fills the customer-area divs from cached HTML files.
 * The logon button and the Yes button of the force-login panel both go through Logon. Logon asks
 * LoginUC1 to authenticate, then, by outcome, redirects mobile users, shows the OTP panel, opens
 * the trading window through LoginUser, transfers to password change or offers force-login. The
 * OTP panel posts to btnAuthenticate_Click, which reads the user that authentication stored in
 * session. Panels are switched only by the CSS display of divLogin, divForceLogin and
 * divSecondLevelAuth.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Caching;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

/// <summary>
/// The protected control fields share their names with control IDs in the markup, and the handlers
/// below reach the controls through them.
/// </summary>
public class LoginMaster : FT.BaseMaster {
    protected LoginUC LoginUC1;
    protected FTWebControl.FTWebButton btnLogon;
    protected FTWebControl.FTWebButton btnClear;
    protected HtmlGenericControl divLoginButtons;
    protected HyperLink ChangePassword;
    protected HyperLink ForgotPassword;
    protected HyperLink LoginFAQ;
    protected HtmlGenericControl divUserGuide;
    protected HtmlGenericControl divLogin;
    protected FTWebControl.FTWebButton btnYes;
    protected FTWebControl.FTWebButton btnNo;
    protected HtmlGenericControl divForceLogin;
    protected HtmlGenericControl lblOtp1;
    protected HtmlInputText txtOtp1;
    protected HtmlGenericControl lblOtp2;
    protected HtmlInputText txtOtp2;
    protected HtmlGenericControl divSync;
    protected FTWebControl.FTWebButton btnAuthenticate;
    protected FTWebControl.FTWebLabel lblAuth;
    protected HtmlInputHidden hidAction;
    protected HtmlGenericControl divSecondLevelAuth;
    protected ContentPlaceHolder CP1;
    protected UserControls_FooterMUC FUC;
    protected HtmlGenericControl CustArea1;
    protected HtmlGenericControl CustArea2;
    protected HtmlGenericControl leftSidebar;
    protected HtmlGenericControl CustArea3;
    protected HtmlGenericControl CustArea4;
    protected HtmlGenericControl notreq;
    protected HtmlForm frmLogin;

    /// <summary>
    /// Recomputed in Page_Load on every request, which runs before the button handlers, so those
    /// handlers see the current request's value.
    /// </summary>
    protected bool IsMobileRequest;
    private SecondLevelAuth.Service authService;

    /// <summary>
    /// These initializers run once per page instance, so each request reads the config and message
    /// values afresh.
    /// </summary>
    protected string strVirtualKeyboard = FT.GenericBL.ConfigManager.VK_ACTIVE_STATUS;
    private string strExchangePlaza = FT.GenericBL.ConfigManager.XPLAZA_ACTIVE_STATUS;
    private string strForgotPwdUrl = FT.GenericBL.ConfigManager.FORGOT_PWD_URL;
    /// <summary>
    /// Ends in an empty Message parameter; Page_Load adds the "~/" prefix only on a first request.
    /// </summary>
    private string strChangePwdUrl = "ChangePassword.aspx?Message=";
    /// <summary>
    /// Replaced in btnYes_Click by the text that ForceLogout returns when it fails.
    /// </summary>
    protected string strForceLogoutMsg = FT.GenericBL.MsgManager.GetMsgCodeValue("FL1");
    protected string strOtpMsg = FT.GenericBL.MsgManager.GetMsgCodeValue("OTP1");
    protected string strSyncMsg = FT.GenericBL.MsgManager.GetMsgCodeValue("OTP4");
    protected string strCSS = string.Empty;
    /// <summary>
    /// Swapped to the authentication header text when Logon finds that second-level authentication
    /// is required.
    /// </summary>
    protected string strLoginHeaderText = FT.GenericBL.ConfigManager.LOGIN_HEADER_TEXT;
    protected string strOtpCaption = FT.GenericBL.ConfigManager.SEONDLEVELAUTH_OTP_CAPTION;
    protected string strSyncOtpCaption = FT.GenericBL.ConfigManager.SEONDLEVELAUTH_SYNC_OTP_CAPTION;

    protected System.Web.Profile.DefaultProfile Profile {
        get {
            return ((System.Web.Profile.DefaultProfile)(this.Context.Profile));
        }
    }

    protected ASP.global_asax ApplicationInstance {
        get {
            return ((ASP.global_asax)(this.Context.ApplicationInstance));
        }
    }

    /// <summary>
    /// Runs on every request, postbacks included. Any exception is only logged, so the page still
    /// renders with whatever was set before the failure.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e) {
        try {
            LoginUC1.useVKCaption = FT.GenericBL.ConfigManager.VK_CAPTION;
            LoginUC1.rememberidCaption = FT.GenericBL.ConfigManager.REMEMBER_ID_CAPTION;
            LoginUC1.appmodeCaption = FT.GenericBL.ConfigManager.APP_MODE_CAPTION;
            LoginUC1.refreshCaption = FT.GenericBL.ConfigManager.LITE_MODE_CAPTION;
            LoginUC1.streamCaption = FT.GenericBL.ConfigManager.STREAM_MODE_CAPTION;
            btnLogon.Text = FT.GenericBL.ConfigManager.LOGIN_BUTTON_CAPTION;
            btnClear.Text = FT.GenericBL.ConfigManager.CLEAR_BUTTON_CAPTION;
            btnAuthenticate.Text = FT.GenericBL.ConfigManager.AUTHENTICATE_BUTTON_CAPTION;
            LoginUC1.SetProxyFields();
            LoginUC1.XplazaSwitch = strExchangePlaza;
            IsMobileRequest = FT.Utility.IsMobileDevice();
            strCSS = FT.Utility.IncludeCSS("Login");
            LoginUC1.IsMobileDevice = IsMobileRequest;
            LoginUC1.VirtualKeyboard = strVirtualKeyboard;
            LoginUC1.SetLoginThroughODIN();

            // On mobile this sets the link without the "~/" prefix. On a first request the block
            // below then overwrites it with "~/ChangePassword.aspx?Message=". On a postback the
            // unprefixed value stays.
            if (IsMobileRequest) {
                LoginUC1.EnblDeblJSDiv();
                divLoginButtons.Style.Add("display", "block");
                divUserGuide.Style.Add("display", "block");
                strChangePwdUrl = "ChangePassword.aspx?Message=";
                ChangePassword.NavigateUrl = strChangePwdUrl;
            }

            if (IsPostBack) {
                LoginUC1.SetValidationMessages();
            }

            // First-request setup only; on postbacks these values come back from view state or are
            // not needed.
            if (!Page.IsPostBack) {
                LoginUC1.SetApplicationMode(FT.GenericBL.ConfigManager.APPLICATION_MODE);
                ForgotPassword.NavigateUrl = "~/" + strForgotPwdUrl;
                ChangePassword.NavigateUrl = "~/" + strChangePwdUrl;
                LoginUC1.GetClientCookie();

                // Desktop only. Each placeholder is filled only if FindControl finds it, so a
                // layout may leave any of them out. The control ID also serves as the cache key
                // for LoadLoginDivs.
                if (!IsMobileRequest) {
                    HtmlGenericControl custArea = null;
                    if (FindControl("CustArea1") != null) {
                        custArea = (HtmlGenericControl)FindControl("CustArea1");
                        string content = LoadLoginDivs("Files/ca1.htm", "CustArea1");
                        // The cache holds the raw file, so broker details are fetched and
                        // substituted again on each first request.
                        content = GetMembershipDetails(content);
                        custArea.InnerHtml = content;
                    }
                    if (FindControl("CustArea2") != null) {
                        custArea = (HtmlGenericControl)FindControl("CustArea2");
                        custArea.InnerHtml = LoadLoginDivs("Files/ca2.htm", "CustArea2");
                    }
                    if (FindControl("CustArea2a") != null) {
                        custArea = (HtmlGenericControl)FindControl("CustArea2a");
                        custArea.InnerHtml = LoadLoginDivs("Files/ca2a.htm", "CustArea2a");
                    }
                    if (FindControl("CustArea2b") != null) {
                        custArea = (HtmlGenericControl)FindControl("CustArea2b");
                        custArea.InnerHtml = LoadLoginDivs("Files/ca2b.htm", "CustArea2b");
                    }
                    if (FindControl("CustArea3") != null) {
                        custArea = (HtmlGenericControl)FindControl("CustArea3");
                        custArea.InnerHtml = LoadLoginDivs("Files/ca3.htm", "CustArea3");
                    }
                    if (FindControl("CustArea4") != null) {
                        custArea = (HtmlGenericControl)FindControl("CustArea4");
                        custArea.InnerHtml = LoadLoginDivs("Files/ca4.htm", "CustArea4");
                    }
                    if (FindControl("CustArea5") != null) {
                        custArea = (HtmlGenericControl)FindControl("CustArea5");
                        custArea.InnerHtml = LoadLoginDivs("Files/ca5.htm", "CustArea5");
                    }
                    if (FindControl("CustArea6") != null) {
                        custArea = (HtmlGenericControl)FindControl("CustArea6");
                        // This area loads LoginHeader.htm rather than a numbered ca file.
                        custArea.InnerHtml = LoadLoginDivs("Files/LoginHeader.htm", "CustArea6");
                    }
                } else {
                    LoginFAQ.NavigateUrl = "~/LBS/LoginFailureM.aspx";
                }
            }

            // The query value is a message code looked up through MsgManager. Because this runs on
            // every request, a request without the parameter clears the label.
            if (!string.IsNullOrEmpty(Request.QueryString["Message"])) {
                LoginUC1.lblLogonMsgText = FT.GenericBL.MsgManager.GetMsgCodeValue(Request.QueryString["Message"]);
                if (IsMobileRequest) {
                    LoginUC1.lblLogonMsgCss = "tcB txtbd";
                } else {
                    LoginUC1.lblLogonMsgCss = "tcB";
                }
            } else {
                LoginUC1.lblLogonMsgText = "";
            }
        } catch (Exception ex) {
            FT.GenericBL.ErrorLog.WriteLog("LoginMaster.master", "Page_Load", FT.GenericBL.GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
        }
    }

    /// <summary>
    /// Turns the validation summary on before Logon(false), so Page.IsValid must hold for the
    /// attempt to proceed.
    /// </summary>
    protected void btnLogon_Click(object sender, EventArgs e) {
        LoginUC1.LoginValidationSummaryText.ShowSummary = true;
        Logon(false);
    }

    /// <summary>
    /// bForceLogin is true only when called from btnYes_Click after ForceLogout succeeds; it skips
    /// the Page.IsValid check.
    /// </summary>
    private void Logon(bool bForceLogin) {
        try {
            LoginUC1.lblLogonMsgText = "";
            if (Page.IsValid || bForceLogin) {
                string msgCode = string.Empty;
                string msgText = string.Empty;
                string userId = string.Empty;
                string groupId = string.Empty;
                // Starts true and is passed by ref. The value AuthenticateUser leaves in it
                // decides which window LoginUser opens.
                bool loginThroughOdin = true;
                bool authenticated = LoginUC1.AuthenticateUser(ref msgCode, ref msgText, ref userId, ref groupId, ref loginThroughOdin, bForceLogin);

                if (authenticated) {
                    // Set only once per session, so a value already stored is kept even if this
                    // request's device check differs.
                    if (FT.SessionManager.GetIsMobileDeviceSession == null) {
                        FT.SessionManager.AddSession("IsMobileDevice", IsMobileRequest);
                    }
                    if (IsMobileRequest) {
                        // Mobile users go straight to the mobile page; the second-level check
                        // below applies only to desktop.
                        Response.Redirect("../LBS/NetNetM.aspx", true);
                    } else {
                        FT.Utility.SetAuthenticationStatus(true);
                        // When this returns true, LoginUser is deferred until
                        // btnAuthenticate_Click verifies the OTP.
                        bool secondLevelAuthRequired = FT.Utility.CheckSeconLevelAuthStatus(userId, groupId, true);
                        if (secondLevelAuthRequired) {
                            strLoginHeaderText = FT.GenericBL.ConfigManager.LOGIN_HEADER_TEXT_AUTH;
                            divLogin.Style.Add("display", "none");
                            divForceLogin.Style.Add("display", "none");
                            divSecondLevelAuth.Style.Add("display", "block");
                            txtOtp1.Focus();
                        } else {
                            LoginUser(loginThroughOdin);
                        }
                    }
                } else if (msgCode.Equals("10007")) {
                    if (IsMobileRequest) {
                        LoginUC1.lblLogonMsgText = FT.GenericBL.MsgManager.GetMsgCodeValue("15000");
                    } else {
                        Server.Transfer("ChangePassword.aspx?Message=" + msgText + "&ForceChange=1", true);
                    }
                } else if (msgCode == "10008" || msgCode == "10021") {
                    divLogin.Style.Add("display", "none");
                    divForceLogin.Style.Add("display", "block");
                    btnNo.Focus();
                } else {
                    LoginUC1.lblLogonMsgText = msgText;
                }
            }
        } catch (Exception ex) {
            // Any failure shows the message for code "0" in place of details.
            LoginUC1.lblLogonMsgText = FT.GenericBL.MsgManager.GetMsgCodeValue("0");
            FT.GenericBL.ErrorLog.WriteLog("Login.aspx", "btnLogon_Click", FT.GenericBL.GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
        }
    }

    /// <summary>
    /// Returns a file's text by way of the ASP.NET cache, with a 20-minute absolute expiry.
    /// Example: the first call for "CustArea2" reads Files/ca2.htm and caches it, and later calls
    /// within 20 minutes return the cached text. Once the entry expires the file is read again, so
    /// an edited .htm shows up within 20 minutes. A missing file returns "" and caches nothing, so
    /// the check repeats on the next request. Read errors are swallowed and return "".
    /// </summary>
    protected string LoadLoginDivs(string strFilePath, string strCacheName) {
        StreamReader reader = null;
        string content = "";
        try {
            if (!FT.TradingBL.CommonMethods.CacheCheck(strCacheName)) {
                if (File.Exists(HttpContext.Current.Server.MapPath(strFilePath))) {
                    string physicalPath = HttpContext.Current.Server.MapPath(strFilePath);
                    reader = new StreamReader(physicalPath);
                    content = reader.ReadToEnd();
                    HttpContext.Current.Cache.Add(strCacheName, content, null, DateTime.Now.AddMinutes(20), Cache.NoSlidingExpiration, CacheItemPriority.Normal, null);
                }
            } else {
                content = (string)HttpContext.Current.Cache[strCacheName];
            }
        } catch {
        } finally {
            // Runs even when reading throws, so the file handle is released.
            if (reader != null) {
                reader.Close();
                reader.Dispose();
            }
        }
        return content;
    }

    protected void btnClear_Click(object sender, EventArgs e) {
        try {
            LoginUC1.ClearForm();
            LoginUC1.lblLogonMsgText = "";
        } catch (Exception ex) {
            FT.GenericBL.ErrorLog.WriteLog("Login.aspx", "btnClear_Click", FT.GenericBL.GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
        }
    }

    /// <summary>
    /// Desktop transfers back to Login.aspx with preserveForm false, dropping the entered
    /// credentials; mobile goes through RedirectToLogin.
    /// </summary>
    protected void btnNo_Click(object sender, EventArgs e) {
        try {
            if (IsMobileRequest) {
                FT.Utility.RedirectToLogin(IsMobileRequest);
            } else {
                Server.Transfer("Login.aspx", false);
            }
        } catch (Exception ex) {
            FT.GenericBL.ErrorLog.WriteLog("LoginMaster.master", "btnNo_Click", FT.GenericBL.GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
        }
    }

    /// <summary>
    /// An empty string from ForceLogout means success and retries Logon with bForceLogin set.
    /// Otherwise the login panel returns with that message, and the validation summary is hidden so
    /// only the message shows.
    /// </summary>
    protected void btnYes_Click(object sender, EventArgs e) {
        try {
            string logoutMsg = LoginUC1.ForceLogout();
            if (logoutMsg == "") {
                Logon(true);
            } else {
                strForceLogoutMsg = logoutMsg;
                divLogin.Style.Add("display", "block");
                divForceLogin.Style.Add("display", "none");
                LoginUC1.lblLogonMsgText = strForceLogoutMsg;
                LoginUC1.LoginValidationSummaryText.ShowSummary = false;
            }
        } catch (Exception ex) {
            FT.GenericBL.ErrorLog.WriteLog("LoginMaster.master", "btnYes_Click", FT.GenericBL.GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
        }
    }

    /// <summary>
    /// Replaces six placeholder tokens with columns 2 and 3 of broker rows 0, 1 and 3. Example:
    /// %%=BSEMemberId=%% becomes Rows[1][2]. When the table is null or empty, the text comes back
    /// unchanged. On an exception the error is logged and the replacements made so far are kept,
    /// because they are applied in place to the StringBuilder.
    /// </summary>
    private string GetMembershipDetails(string rawDetails) {
        StringBuilder details = new StringBuilder(rawDetails);
        try {
            DataTable brokerInfo = FT.TradingBL.Reports.GetBrokerInfo();
            if (brokerInfo != null && brokerInfo.Rows.Count > 0) {
                string nseMemberId = "%%=NSEMemberId=%%";
                string nseSebiRegNo = "%%=NSESEBIRegNo=%%";
                string bseMemberId = "%%=BSEMemberId=%%";
                string bseSebiRegNo = "%%=BSESEBIRegNo=%%";
                string mcxMemberId = "%%=MCXMemberId=%%";
                string mcxFmcRegNo = "%%=MCXFMCRegNo=%%";
                details.Replace(nseMemberId, brokerInfo.Rows[0][2].ToString());
                details.Replace(nseSebiRegNo, brokerInfo.Rows[0][3].ToString());
                details.Replace(bseMemberId, brokerInfo.Rows[1][2].ToString());
                details.Replace(bseSebiRegNo, brokerInfo.Rows[1][3].ToString());
                details.Replace(mcxMemberId, brokerInfo.Rows[3][2].ToString());
                details.Replace(mcxFmcRegNo, brokerInfo.Rows[3][3].ToString());
            }
        } catch (Exception ex) {
            FT.GenericBL.ErrorLog.WriteLog("LoginMaster.master", "GetMembershipDetails", FT.GenericBL.GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
        }
        return details.ToString();
    }

    /// <summary>
    /// Writes two script includes and then an OpenWindow call straight into the response stream,
    /// ahead of the page markup.
    /// </summary>
    private void LoginUser(bool bLoginThroughOdin) {
        try {
            Response.Write("<script language=\"javascript\" src=\"" + FT.BaseMaster.JSFolder + "Function.js\" type=\"text/javascript\"></script>");
            Response.Write("<script language=\"javascript\" src=\"" + FT.BaseMaster.JSFolder + "Login.js\" type=\"text/javascript\"></script>");

            // Proxy settings are URL-encoded into the query string so that values with & or = stay
            // intact. Only the ODIN path below uses them.
            string queryString = "?ProxyIP=" + HttpUtility.UrlEncode(LoginUC1.ProxyIP)
                + "&ProxyPort=" + HttpUtility.UrlEncode(LoginUC1.ProxyPort)
                + "&ProxyUid=" + HttpUtility.UrlEncode(LoginUC1.ProxyUid)
                + "&ProxyPwd=" + HttpUtility.UrlEncode(LoginUC1.ProxyPwd);
            // Adds the flag as literal text: "&ProxyEnabled=true" or "&ProxyEnabled=false".
            if (LoginUC1.IsProxyEnabled) {
                queryString += "&ProxyEnabled=true";
            } else {
                queryString += "&ProxyEnabled=false";
            }

            // The window name is "hMain" plus the user's UserCode on the ODIN path. The other path
            // uses UserId and opens NetNetAllied.aspx with no proxy parameters.
            if (bLoginThroughOdin) {
                Response.Write("<script>OpenWindow('./Trading/NetNet.aspx" + queryString + "','hMain" + FT.SessionManager.GetLoggedinUser.UserCode + "');</script>");
            } else {
                Response.Write("<script>OpenWindow('../NetNetAllied.aspx','hMain" + FT.SessionManager.GetLoggedinUser.UserId + "');</script>");
            }
        } catch (Exception ex) {
            FT.GenericBL.ErrorLog.WriteLog("LoginMaster.master", "LoginUser", FT.GenericBL.GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
        }
    }

    /// <summary>
    /// hidAction "0" verifies the OTP, and any other value resynchronizes using two codes. Both
    /// read the logged-in user that Logon stored in session.
    /// </summary>
    protected void btnAuthenticate_Click(object sender, EventArgs e) {
        try {
            string otp = txtOtp1.Value;
            string result = "";
            FT.TradingBL.User user = FT.SessionManager.GetLoggedinUser;

            if (hidAction.Value == "0") {
                result = FT.Utility.Authenticate(user.UserId, user.GroupId, otp, true, user.SSOEnabled, user.SSOAPPId, user.SSOInstanceId);
                // The result is "status|message". If status is "0", login continues through
                // LoginUser; otherwise the message part goes to lblAuth. An empty result changes
                // nothing.
                if (result.Length > 0) {
                    string[] parts = result.Split('|');
                    if (parts[0] == "0") {
                        LoginUser(user.LoginThroughOdin);
                    } else {
                        lblAuth.Text = parts[1];
                    }
                }
            } else {
                // Sync only shows the returned message and never logs in, so the user must then
                // authenticate with a fresh code.
                string nextOtp = txtOtp2.Value;
                result = FT.Utility.Synchronize(FT.SessionManager.GetLoggedinUser.UserId, FT.SessionManager.GetLoggedinUser.GroupId, otp, nextOtp);
                if (result.Length > 0) {
                    string[] parts = result.Split('|');
                    lblAuth.Text = parts[1];
                }
            }
        } catch (Exception ex) {
            FT.GenericBL.ErrorLog.WriteLog("LoginMaster.master", "btnAuthenticate_Click", FT.GenericBL.GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
        }
    }
}
