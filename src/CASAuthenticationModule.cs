using System;
using System.Web;
using System.Web.Caching;
using System.Xml;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace CASAuthentication
{
    /// <summary>
    /// Keeps the signed-in principal in the application cache, keyed by a random app ticket held in
    /// a cookie, and turns 401 responses into redirects to the login page or the error page.
    /// </summary>
    public class CASAuthenticationModule : IHttpModule
    {
        /// <summary>
        /// Cookie name and cache-key suffix share a value; the cache key is the ticket followed by
        /// this suffix.
        /// </summary>
        private static string APPTICKET_COOKIE = ".AppTicket";
        private static string APPTICKET_CACHE = ".AppTicket";
        /// <summary>
        /// Must agree with TICKET_LENGTH: 12 random bytes encode to exactly 16 base64 characters
        /// with no padding, so any other length fails this check.
        /// </summary>
        private static string MATCH_VALID_TICKET = "^[A-Za-z0-9+/=]{16}$";
        /// <summary>
        /// Should be a multiple of 3 so the base64 text has no '=' padding and a fixed length.
        /// </summary>
        private static int TICKET_LENGTH = 12;

        /// <summary>
        /// Enables cleanup code for module
        /// </summary>
        public void Dispose()
        {
        }


        /// <summary>
        /// Adds event handlers
        /// </summary>
        /// <param name="application"></param>
        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += new EventHandler(OnAuthenticateRequest);
            application.EndRequest += new EventHandler(OnEndRequest);
        }


        /// <summary>
        /// On every request before the session begins
        /// Set HttpContext.User to our model principal
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnAuthenticateRequest(Object sender, EventArgs e)
        {
            HttpApplication application = (HttpApplication)sender;
            HttpContext context = application.Context;
            Cache cache = context.Cache;

            // check app ticket for existance and validity
            HttpCookie appTicketCookie = context.Request.Cookies[APPTICKET_COOKIE];
            string ticket;
            // A missing or malformed cookie gets a fresh ticket, so the cache is never looked up
            // with a value the visitor chose freely.
            if (appTicketCookie != null && isAppTicketValid(appTicketCookie.Value))
            {
                ticket = appTicketCookie.Value;
            }
            else
            {
                ticket = newTicket();
                appTicketCookie = new HttpCookie(APPTICKET_COOKIE, ticket);
                appTicketCookie.HttpOnly = true;
                appTicketCookie.Secure = context.Request.IsSecureConnection;
                context.Response.Cookies.Add(appTicketCookie);
            }

            // check cache for principal
            string principalCacheKey = ticket + APPTICKET_CACHE;
            // Null when the entry was never stored or has expired after PrincipalCacheTimeout
            // minutes of no use.
            IPrincipal principal = (IPrincipal)cache[principalCacheKey];
            if (principal != null)
            {
                context.User = principal;
                return;
            }


            // validate cas ticket
            string casTicket = context.Request.QueryString["ticket"];
            // The sign-on server sends the visitor back with its ticket in the "ticket" query
            // value.
            if (casTicket != null)
            {
                // get url for validation
                string service = context.Request.Url.AbsoluteUri;
                // Removes a trailing ticket parameter, so "/page?a=1&ticket=T" becomes
                // "/page?a=1".
                service = Regex.Replace(service, "[?&]ticket=[^&]*$", "");
                // Removes a ticket parameter elsewhere and keeps its separator, so
                // "/page?ticket=T&a=1" becomes "/page?a=1". The result must equal the service URL
                // sent at login, or validation fails.
                service = Regex.Replace(service, "([?&])ticket=[^&]*&?", "$1");
                string url = Settings.CASValidateUrl + "?ticket=" + HttpUtility.UrlEncode(casTicket) + "&service=" +
                    HttpUtility.UrlEncode(service);

                // read response for username
                string username = null;
                // Reads the validation response straight from the URL; the text of the last "user"
                // element is taken as the user name.
                XmlTextReader reader = new XmlTextReader(url);
                reader.DtdProcessing = DtdProcessing.Prohibit;
                reader.XmlResolver = null;
                try
                {
                    while (reader.Read())
                    {
                        if (reader.LocalName == "user")
                            username = reader.ReadString();
                    }
                }
                finally
                {
                    reader.Close();
                }

                // if ticket validated
                if (username != null && username != "")
                {
                    // Building the principal queries the directory and throws if the user is not
                    // found there.
                    CASIdentity identity = new CASIdentity(username, true);
                    principal = new CASPrincipal(identity);

                    // issue a fresh app ticket for the signed-in user
                    ticket = newTicket();
                    principalCacheKey = ticket + APPTICKET_CACHE;
                    appTicketCookie = new HttpCookie(APPTICKET_COOKIE, ticket);
                    appTicketCookie.HttpOnly = true;
                    appTicketCookie.Secure = context.Request.IsSecureConnection;
                    context.Response.Cookies.Set(appTicketCookie);

                    // Sliding expiry: each cache read restarts the timeout.
                    cache.Insert(principalCacheKey, principal, null, Cache.NoAbsoluteExpiration,
                        new TimeSpan(0, Settings.PrincipalCacheTimeout, 0));
                    // Redirect ends the response here, so the 500 below only applies when no user
                    // name came back.
                    context.Response.Redirect(service);
                }

                context.Response.StatusCode = 500;
                application.CompleteRequest();
            }


            // no principal + no ticket = blank principal
            context.User = new GenericPrincipal(new GenericIdentity(""), new string[] { });
        }


        /// <summary>
        /// At the end of the request determine if the request resulted in a
        /// 401 Unauthorized response
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnEndRequest(Object sender, EventArgs e)
        {
            HttpApplication application = (HttpApplication)sender;
            HttpContext context = application.Context;

            // Only 401 is handled. Signed-in users are refused, and anonymous users are sent to
            // sign in and return to this URL.
            if (context.Response.StatusCode == 401)
            {
                if (context.User.Identity.IsAuthenticated)
                {
                    context.Response.Redirect(Settings.AuthorizationErrorUrl);
                }
                else
                {
                    context.Response.Redirect(Settings.CASLoginUrl + "?service=" +
                        HttpUtility.UrlEncode(context.Request.Url.AbsoluteUri));
                }
            }
        }

        /// <summary>
        /// Checks if the ticket is the correct length
        /// containing only certain characters
        /// </summary>
        /// <param name="ticket"></param>
        /// <returns></returns>
        private bool isAppTicketValid(string ticket)
        {
            return ticket != null && Regex.Match(ticket, MATCH_VALID_TICKET).Success;
        }

        /// <summary>
        /// Generates a new random 12 byte ticket encoded in base64.
        /// </summary>
        /// <returns></returns>
        private string newTicket()
        {
            // 12 bytes give 16 base64 characters, which is what isAppTicketValid accepts.
            byte[] rngBytes = new byte[TICKET_LENGTH];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(rngBytes);
            }
            return Convert.ToBase64String(rngBytes);
        }
    }
}
