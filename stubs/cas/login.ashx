<%@ WebHandler Language="C#" Class="Login" %>
// Stand-in for the CAS sign-on server's login: it asks a user name and no password, then sends the
// visitor back to the service with a one-time ticket.
using System;
using System.Security.Cryptography;
using System.Web;

public class Login : IHttpHandler
{
    public bool IsReusable
    {
        get { return true; }
    }

    public void ProcessRequest(HttpContext context)
    {
        string service = context.Request["service"];
        string username = context.Request["username"];
        if (String.IsNullOrEmpty(username))
        {
            context.Response.ContentType = "text/html";
            context.Response.Write("<html><body><form method=\"get\"><input type=\"hidden\" name=\"service\" value=\"" +
                HttpUtility.HtmlAttributeEncode(service) + "\">User name: <input name=\"username\">" +
                "<input type=\"submit\" value=\"Sign in\"></form></body></html>");
            return;
        }
        byte[] random = new byte[16];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(random);
        }
        string ticket = "ST-" + BitConverter.ToString(random).Replace("-", "");
        // Remembered until serviceValidate.ashx accepts it for the same service.
        context.Application[ticket] = new string[] { username, service };
        context.Response.Redirect(service + (service.Contains("?") ? "&" : "?") + "ticket=" + ticket);
    }
}
