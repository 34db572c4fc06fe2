/*
 * Log-on user control: it holds the form's inputs and checks a user id and password against the
 * user table of the data store. Its write-only properties and setup methods let a host page fill
 * captions, validator texts, the application mode and a remembered id before the form is shown.
 * AuthenticateUser runs the checks in a fixed order. When it refuses a log on because the user is
 * already logged on elsewhere, it leaves the user's row in the session, and ForceLogout and a
 * later forced AuthenticateUser read that row.
 */
using System;
using System.Data;
using System.Security.Cryptography;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

public class LoginUC : UserControl {
    protected TextBox txtUserId;
    protected TextBox txtPassword;
    protected RequiredFieldValidator rfvUserId;
    protected RequiredFieldValidator rfvPassword;
    public ValidationSummary LoginValidationSummaryText;
    protected Label lblLogonMsg;
    protected CheckBox chkVK;
    protected CheckBox chkRememberID;
    protected RadioButtonList rblMode;
    protected CheckBox chkProxy;
    protected TextBox txtProxyIP;
    protected TextBox txtProxyPort;
    protected TextBox txtProxyUid;
    protected TextBox txtProxyPwd;
    protected HtmlGenericControl divJS;

    public bool IsMobileDevice;
    public string XplazaSwitch;
    public bool IsProxyEnabled;
    public string ProxyIP;
    public string ProxyPort;
    public string ProxyUid;
    public string ProxyPwd;
    /// <summary>
    /// Copied into each successfully logged-on User; it stays false unless SetLoginThroughODIN runs
    /// before AuthenticateUser.
    /// </summary>
    private bool bLoginThroughODIN;

    public string useVKCaption { set { chkVK.Text = value; } }
    public string rememberidCaption { set { chkRememberID.Text = value; } }
    /// <summary>
    /// These three setters index rblMode's items 0, 1 and 2, so the list needs at least three
    /// items.
    /// </summary>
    public string appmodeCaption { set { rblMode.Items[0].Text = value; } }
    public string refreshCaption { set { rblMode.Items[1].Text = value; } }
    public string streamCaption { set { rblMode.Items[2].Text = value; } }
    /// <summary>
    /// Only the exact value "Y" shows the checkbox; any other value, null included, hides it.
    /// </summary>
    public string VirtualKeyboard { set { chkVK.Visible = value == "Y"; } }
    public string lblLogonMsgText { get { return lblLogonMsg.Text; } set { lblLogonMsg.Text = value; } }
    public string lblLogonMsgCss { set { lblLogonMsg.CssClass = value; } }

    public void SetProxyFields() {
        // Copies the posted proxy settings into the public fields, so it gives the typed values
        // only once postback data has been loaded.
        IsProxyEnabled = chkProxy.Checked;
        ProxyIP = txtProxyIP.Text;
        ProxyPort = txtProxyPort.Text;
        ProxyUid = txtProxyUid.Text;
        ProxyPwd = txtProxyPwd.Text;
    }

    public void EnblDeblJSDiv() {
        divJS.Style["display"] = IsMobileDevice ? "block" : "none";
    }

    public void SetLoginThroughODIN() {
        bLoginThroughODIN = FT.GenericBL.ConfigManager.LOGIN_THROUGH_ODIN == "Y";
    }

    public void SetValidationMessages() {
        rfvUserId.ErrorMessage = FT.GenericBL.MsgManager.GetMsgCodeValue("10005");
        rfvPassword.ErrorMessage = FT.GenericBL.MsgManager.GetMsgCodeValue("10006");
    }

    public void SetApplicationMode(string strMode) {
        rblMode.SelectedValue = strMode;
    }

    public void GetClientCookie() {
        HttpCookie cookie = Request.Cookies["RememberID"];
        if (cookie != null) {
            txtUserId.Text = cookie.Value;
            chkRememberID.Checked = true;
        }
    }

    // On a forced log on (the Yes postback) the password box is empty: the attempt that got 10008 is used.
    public bool AuthenticateUser(ref string msgCode, ref string msgText, ref string userId, ref string groupId, ref bool loginThroughOdin, bool bForceLogin) {
        // A forced attempt skips the lookup; with no row stored by an earlier refusal it falls to
        // 10001.
        DataRow row = bForceLogin ? (DataRow)Session["ForceLogin"] : FT.GenericBL.DataStore.Find("user", "id", txtUserId.Text.Trim());
        if (row == null) {
            msgCode = "10001";
        } else if (!bForceLogin && row["pwd"].ToString() != Convert.ToBase64String(new Rfc2898DeriveBytes(txtPassword.Text, Convert.FromBase64String(row["salt"].ToString()), 100000, HashAlgorithmName.SHA256).GetBytes(32))) {
            msgCode = "10002";
        } else if (DateTime.Parse(row["expiry"].ToString()) < DateTime.Today) {
            msgCode = "10007";
        } else if (!bForceLogin && Application["Login" + row["id"]] != null && (string)Application["Login" + row["id"]] != Session.SessionID) {
            msgCode = "10008";
            Session["ForceLogin"] = row;
        }
        // msgCode must come in as an empty string, because the checks above set it only on
        // failure.
        if (msgCode.Length > 0) {
            msgText = FT.GenericBL.MsgManager.GetMsgCodeValue(msgCode);
            return false;
        }

        FT.TradingBL.User user = new FT.TradingBL.User();
        user.UserId = row["id"].ToString();
        user.GroupId = row["group"].ToString();
        user.UserCode = row["code"].ToString();
        user.LoginThroughOdin = bLoginThroughODIN;
        FT.SessionManager.AddSession("User", user);
        // Recording this session as the user's owner is what the 10008 check of any other session
        // compares against.
        Application["Login" + user.UserId] = Session.SessionID;

        HttpCookie cookie = new HttpCookie("RememberID", user.UserId);
        // An unticked box sends the cookie already expired, which makes the browser delete a
        // remembered id.
        cookie.Expires = chkRememberID.Checked ? DateTime.Now.AddYears(1) : DateTime.Now.AddDays(-1);
        Response.Cookies.Add(cookie);

        userId = user.UserId;
        groupId = user.GroupId;
        loginThroughOdin = user.LoginThroughOdin;
        return true;
    }

    // Ends the other session's login of the user whose attempt got 10008.
    public string ForceLogout() {
        DataRow row = (DataRow)Session["ForceLogin"];
        if (row == null) {
            return FT.GenericBL.MsgManager.GetMsgCodeValue("10010");
        }
        // After removal no entry names the other session, and the forced log on that follows
        // records this session instead.
        Application.Remove("Login" + row["id"]);
        return "";
    }

    public void ClearForm() {
        txtUserId.Text = "";
        chkRememberID.Checked = false;
        chkProxy.Checked = false;
        txtProxyIP.Text = "";
        txtProxyPort.Text = "";
        txtProxyUid.Text = "";
    }
}
