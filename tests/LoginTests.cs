/*
 * End-to-end tests of the log-on page. A class fixture starts the site once, and each test drives
 * its own Browser, which keeps cookies, replays the page's hidden form fields on each post and
 * returns the HTML for the assertions. Several tests depend on server-side state built up in order
 * within the test, such as the application's record of logged-on users and the OTP counters.
 */
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;
using SecondLevelAuth;
using Xunit;

// Starts ./serve on port 8765, and ends it with all it started.
public class Site : IDisposable {
    public const string Url = "http://127.0.0.1:8765/";
    /// <summary>
    /// The working folder is four levels above the test output folder, and the serve script is run
    /// from there.
    /// </summary>
    readonly Process serve = Process.Start(new ProcessStartInfo("bash", "serve 8765") { WorkingDirectory = Path.GetFullPath("../../../..", AppContext.BaseDirectory) });

    public Site() {
        using var http = new HttpClient();
        // Polls up to 180 times, sleeping a second after each miss, so the site gets about three
        // minutes; a refused connection surfaces through .Result as an AggregateException.
        for (int i = 0; i < 180; i++, Thread.Sleep(1000)) {
            try { if (http.GetAsync(Url + "Login.aspx").Result.IsSuccessStatusCode) return; } catch (AggregateException) { }
        }
        throw new Exception("the site did not start");
    }

    public void Dispose() => serve.Kill(true);
}

// One visitor: keeps its cookies and posts the page's form back.
public class Browser {
    readonly HttpClient http;
    public string Page;
    public HttpResponseMessage Response;

    public Browser(bool phone) {
        // Redirects are not followed so a test can read the Location header; the handler's default
        // cookie container carries the session between requests.
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(Site.Url) };
        if (phone) http.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0 (iPhone) Mobile Safari");
    }

    public string Get(string path = "Login.aspx") => Read(http.GetAsync(path).Result);

    public string Post(string button, params string[] fields) {
        // Collects hidden fields such as __VIEWSTATE whose markup has name, id and value in that
        // order.
        var form = Regex.Matches(Page, "name=\"(__\\w+)\" id=\"\\w+\" value=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        // Names get the master page's ctl00$ prefix; a button counts as clicked when its name is
        // posted, whatever the value.
        form["ctl00$" + button] = "x";
        // Fields come as name, value pairs.
        for (int i = 0; i < fields.Length; i += 2) form["ctl00$" + fields[i]] = fields[i + 1];
        // The action is HTML-decoded so that an encoded query string posts back as the server
        // wrote it.
        string action = WebUtility.HtmlDecode(Regex.Match(Page, "action=\"([^\"]*)\"").Groups[1].Value);
        return Read(http.PostAsync(action, new FormUrlEncodedContent(form)).Result);
    }

    public string Logon(string user, string password, params string[] fields) =>
        Post("btnLogon", new[] { "LoginUC1$txtUserId", user, "LoginUC1$txtPassword", password }.Concat(fields).ToArray());

    string Read(HttpResponseMessage response) {
        Response = response;
        // Page is replaced on every response, so the next Post sends the latest view state.
        return Page = response.Content.ReadAsStringAsync().Result;
    }
}

/// <summary>
/// IClassFixture builds one Site for all tests of this class and disposes it after them.
/// </summary>
public class LoginTests : IClassFixture<Site> {
    static Browser Open(bool phone = false, string path = "Login.aspx") {
        var browser = new Browser(phone);
        browser.Get(path);
        return browser;
    }

    [Fact]
    public void LoginPageShowsSettingsAndCustomerAreas() {
        string page = Open().Page;
        foreach (string part in new[] { "<h1>Log on to online trading</h1>", "value=\"Log On\"", "href=\"CSS/Login.css\"",
            "NSE id NSE-12345, reg. INZ000111111", "BSE id BSE-6789, reg. INZ000222222", "MCX id MCX-55555, reg. FMC-444444",
            "Market news", "Never share", "Help desk", "value=\"STREAM\" checked" })
            Assert.Contains(part, page);
    }

    [Fact]
    public void MessageCodeShowsItsText() {
        Assert.Contains("class=\"tcB\">Your session has ended.", Open(path: "Login.aspx?Message=10009").Page);
    }

    [Fact]
    public void PhoneGetsMobileLayout() {
        string page = Open(true, "Login.aspx?Message=10009").Page;
        Assert.Contains("class=\"tcB txtbd\">Your session has ended.", page);
        Assert.Contains("divUserGuide\" style=\"display:block;", page);
        Assert.Contains("href=\"LBS/LoginFailureM.aspx\"", page);
        Assert.DoesNotContain("Market news", page);
    }

    [Fact]
    public void LogOnOpensTradingWindow() {
        string page = Open().Logon("DEMO1", "demo1pass", "LoginUC1$chkProxy", "on", "LoginUC1$txtProxyIP", "127.0.0.1", "LoginUC1$txtProxyPort", "3128", "LoginUC1$txtProxyPwd", "a'b");
        Assert.Contains("src=\"JS/Function.js\"", page);
        // The apostrophe in the proxy password arrives URL-encoded as %27, and the empty user name
        // as ProxyUid=.
        Assert.Contains("OpenWindow('./Trading/NetNet.aspx?ProxyIP=127.0.0.1&ProxyPort=3128&ProxyUid=&ProxyPwd=a%27b&ProxyEnabled=true','hMainC1001')", page);
    }

    [Fact]
    public void LogOnRules() {
        Browser browser = Open();
        browser.Logon("", "");
        Assert.Contains("Enter your user ID.", browser.Page);
        Assert.Contains("Enter your password.", browser.Page);
        Assert.DoesNotContain("OpenWindow(", browser.Page);
        Assert.Contains("Wrong password.", browser.Logon("DEMO1", "wrong"));
        Assert.Contains("Unknown user ID.", browser.Logon("NOBODY", "wrong"));
    }

    [Fact]
    public void PhoneLogOnRedirects() {
        Browser browser = Open(true);
        browser.Logon("DEMO2", "demo2pass");
        Assert.Equal("/LBS/NetNetM.aspx", browser.Response.Headers.Location.ToString());
    }

    [Fact]
    public void ExpiredPasswordGoesToChangePassword() {
        string page = Open().Logon("OLD1", "old1pass");
        Assert.Contains("<p class=\"tcB\">Your password has expired.</p>", page);
        Assert.DoesNotContain("frmLogin", page);
        Assert.Contains("Change it from a computer.", Open(true).Logon("OLD1", "old1pass"));
    }

    [Fact]
    public void SecondSessionMayForceLogin() {
        // The first log on records DEMO3's session in the application. The second browser's
        // attempt is then refused with 10008 and keeps the row, and btnYes later forces the log on
        // with an empty password.
        Open().Logon("DEMO3", "demo3pass");
        Browser browser = Open();
        Assert.Contains("divForceLogin\" style=\"display:block;", browser.Logon("DEMO3", "demo3pass"));
        // After btnNo the test logs on again so that the panel is shown before btnYes is posted.
        Assert.Contains("divForceLogin\" style=\"display:none\"", browser.Post("btnNo"));
        browser.Logon("DEMO3", "demo3pass");
        Assert.Contains("','hMainC1003')", browser.Post("btnYes"));
    }

    [Fact]
    public void ClearEmptiesFormAndMessage() {
        string page = Open(path: "Login.aspx?Message=10009").Post("btnClear", "LoginUC1$txtUserId", "DEMO1");
        Assert.DoesNotContain("DEMO1", page);
        Assert.DoesNotContain("Your session has ended.", page);
    }

    [Fact]
    public void RememberIdFillsNextVisit() {
        Browser browser = Open();
        // The ticked box sends a year-long RememberID cookie, and on the next visit
        // GetClientCookie fills the id box from it.
        browser.Logon("DEMO4", "demo4pass", "LoginUC1$chkRememberID", "on");
        Assert.Contains("value=\"DEMO4\"", browser.Get());
    }

    [Fact]
    public void SecondLevelAuthenticationWithOtp() {
        Browser browser = Open();
        Assert.Contains("divSecondLevelAuth\" style=\"display:block;", browser.Logon("OTP1", "otp1pass"));
        Assert.DoesNotContain("OpenWindow(", browser.Page);
        Assert.Contains("not valid", browser.Post("btnAuthenticate", "txtOtp1", "000000", "hidAction", "0"));
        // The token starts at counter 0, so Hotp(…, 0) lies in the window 0 to 2 and moves the
        // counter to 1.
        Assert.Contains("'hMainC3001'", browser.Post("btnAuthenticate", "txtOtp1", Service.Hotp("OTP1", 0), "hidAction", "0"));
        // Synchronizing searches counters 1 to 100, matches 10 and 11 and moves the counter to 12,
        // so the later plain OTP for 12 is accepted.
        Assert.Contains("synchronized", browser.Post("btnAuthenticate", "txtOtp1", Service.Hotp("OTP1", 10), "txtOtp2", Service.Hotp("OTP1", 11), "hidAction", "1"));
        Assert.Contains("'hMainC3001'", browser.Post("btnAuthenticate", "txtOtp1", Service.Hotp("OTP1", 12), "hidAction", "0"));
    }
}
