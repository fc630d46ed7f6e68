<%@ Page Language="C#" %>
<html><body><p>You are not allowed to open that page.</p></body></html>
