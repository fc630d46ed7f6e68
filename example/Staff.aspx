<%@ Page Language="C#" %>
<html><body><p>Staff page for <%= Server.HtmlEncode(User.Identity.Name) %></p></body></html>
