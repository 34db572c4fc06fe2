<%@ Control Language="C#" Inherits="LoginUC" %>
<asp:ValidationSummary ID="LoginValidationSummaryText" runat="server" ShowSummary="false" />
<asp:Label ID="lblLogonMsg" runat="server" />
<div>
    User ID <asp:TextBox ID="txtUserId" runat="server" />
    <asp:RequiredFieldValidator ID="rfvUserId" runat="server" ControlToValidate="txtUserId" Display="None" EnableClientScript="false" />
</div>
<div>
    Password <asp:TextBox ID="txtPassword" runat="server" TextMode="Password" />
    <asp:RequiredFieldValidator ID="rfvPassword" runat="server" ControlToValidate="txtPassword" Display="None" EnableClientScript="false" />
</div>
<asp:CheckBox ID="chkVK" runat="server" />
<asp:CheckBox ID="chkRememberID" runat="server" />
<asp:RadioButtonList ID="rblMode" runat="server" RepeatDirection="Horizontal" RepeatLayout="Flow">
    <asp:ListItem Value="APP" /><asp:ListItem Value="LITE" /><asp:ListItem Value="STREAM" />
</asp:RadioButtonList>
<div>
    <asp:CheckBox ID="chkProxy" runat="server" Text="Use proxy" />
    IP <asp:TextBox ID="txtProxyIP" runat="server" /> Port <asp:TextBox ID="txtProxyPort" runat="server" />
    User <asp:TextBox ID="txtProxyUid" runat="server" /> Password <asp:TextBox ID="txtProxyPwd" runat="server" TextMode="Password" />
</div>
<div id="divJS" runat="server" style="display:none">JavaScript must be on to trade from a phone.</div>
