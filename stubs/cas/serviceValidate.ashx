<%@ WebHandler Language="C#" Class="ServiceValidate" %>
// Stand-in for the CAS sign-on server's serviceValidate: answers the CAS 2.0 XML for a ticket that
// login.ashx issued for the same service, once.
using System;
using System.Security;
using System.Web;

public class ServiceValidate : IHttpHandler
{
    public bool IsReusable
    {
        get { return true; }
    }

    public void ProcessRequest(HttpContext context)
    {
        string ticket = context.Request["ticket"] ?? "";
        context.Application.Lock();
        string[] issued = context.Application[ticket] as string[];
        if (issued != null && issued[1] == context.Request["service"])
            context.Application.Remove(ticket);
        else
            issued = null;
        context.Application.UnLock();

        context.Response.ContentType = "text/xml";
        context.Response.Write("<cas:serviceResponse xmlns:cas=\"http://www.yale.edu/tp/cas\">" + (issued != null
            ? "<cas:authenticationSuccess><cas:user>" + SecurityElement.Escape(issued[0]) + "</cas:user></cas:authenticationSuccess>"
            : "<cas:authenticationFailure code=\"INVALID_TICKET\">Ticket not recognized</cas:authenticationFailure>") +
            "</cas:serviceResponse>");
    }
}
