<%@ Page Language="C#" %>
<%@ Import Namespace="CASAuthentication" %>
<html><body>
<p>Signed in as <%= Server.HtmlEncode(User.Identity.Name) %></p>
<p>Roles: <%= User is CASPrincipal ? Server.HtmlEncode(String.Join(", ", ((CASPrincipal)User).Roles)) : "" %></p>
<p><a href="Staff.aspx">Staff page</a></p>
</body></html>
