<%@ Control Language="C#" Inherits="UserControls_FooterMUC" %>
<div class="footer">Investments in securities are subject to market risks.</div>
