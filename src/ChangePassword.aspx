<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head><title>Change password</title></head>
<body><p class="tcB"><%= Server.HtmlEncode(Request.QueryString["Message"]) %></p></body>
</html>
