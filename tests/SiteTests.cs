using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;

namespace CASAuthentication.Tests
{
    /// <summary>
    /// Signs in, reads roles and is refused through the example site that ./start serves, with the
    /// sign-on and directory stand-ins behind it.
    /// </summary>
    public class SiteTests
    {
        private const string SITE = "http://127.0.0.1:8080";
        private const string LOGIN = "http://127.0.0.1:8081/login.ashx";
        /// <summary>
        /// Exactly 16 characters from the base64 alphabet, with no '=' padding; "abcdefghijklmn!?"
        /// fails it only because of its last two characters.
        /// </summary>
        private const string APP_TICKET = "^[A-Za-z0-9+/]{16}$";

        private class Answer
        {
            public int Status;
            public string Location, AppTicket, Body;
        }

        private static Answer Get(string url, string appTicket = null)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // Following redirects would land on the final page and hide the 302 and its Location,
            // which most tests assert.
            request.AllowAutoRedirect = false;
            if (appTicket != null)
                request.Headers[HttpRequestHeader.Cookie] = ".AppTicket=" + appTicket;
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                // An answer that sets no .AppTicket cookie leaves AppTicket null.
                Match cookie = Regex.Match(response.Headers["Set-Cookie"] ?? "", @"\.AppTicket=([^;]*)");
                return new Answer
                {
                    Status = (int)response.StatusCode,
                    Location = response.Headers["Location"],
                    AppTicket = cookie.Success ? cookie.Groups[1].Value : null,
                    Body = reader.ReadToEnd()
                };
            }
        }

        /// <summary>
        /// Signs in at the sign-on stand-in; returns the service URL with the ticket appended.
        /// </summary>
        private static string TicketUrl(string username, string service)
        {
            return Get(LOGIN + "?service=" + HttpUtility.UrlEncode(service) + "&username=" +
                HttpUtility.UrlEncode(username)).Location;
        }

        private static string SignIn(string username)
        {
            // No cookie is sent, so the site must issue a fresh app ticket while redeeming the
            // sign-on ticket.
            Answer back = Get(TicketUrl(username, SITE + "/Default.aspx"));
            Assert.Equal(302, back.Status);
            return back.AppTicket;
        }

        [Fact]
        public void AnonymousVisitorIsSentToSignIn()
        {
            Answer answer = Get(SITE + "/Default.aspx?a=1");
            Assert.Equal(302, answer.Status);
            Assert.Equal(LOGIN + "?service=" + HttpUtility.UrlEncode(SITE + "/Default.aspx?a=1"), answer.Location);
            Assert.Matches(APP_TICKET, answer.AppTicket);
        }

        [Fact]
        public void SignInCachesThePrincipalUnderANewAppTicket()
        {
            Answer anonymous = Get(SITE + "/Default.aspx");
            Assert.Contains("<form", Get(anonymous.Location).Body);
            // The anonymous app ticket is sent so the test can check that sign-in replaces it
            // rather than reusing it.
            Answer back = Get(TicketUrl("jdoe", SITE + "/Default.aspx"), anonymous.AppTicket);
            Assert.Equal(302, back.Status);
            Assert.Equal(SITE + "/Default.aspx", back.Location);
            Assert.Matches(APP_TICKET, back.AppTicket);
            Assert.NotEqual(anonymous.AppTicket, back.AppTicket);
            Assert.Contains("Signed in as jdoe", Get(SITE + "/Default.aspx", back.AppTicket).Body);
        }

        [Fact]
        public void TicketInTheMiddleOfTheQueryIsCutOutOfTheService()
        {
            string url = TicketUrl("jdoe", SITE + "/Default.aspx?a=1");
            Answer back = Get(SITE + "/Default.aspx?" + url.Substring(url.IndexOf("ticket=")) + "&a=1");
            Assert.Equal(302, back.Status);
            Assert.Equal(SITE + "/Default.aspx?a=1", back.Location);
        }

        [Fact]
        public void UsedTicketAnswers500()
        {
            string url = TicketUrl("jdoe", SITE + "/Default.aspx");
            Assert.Equal(302, Get(url).Status);
            // Replaying the same ticket URL must fail, as the ticket is single-use.
            Assert.Equal(500, Get(url).Status);
        }

        [Fact]
        public void MalformedAppTicketIsReplacedAndTheVisitorSentToSignIn()
        {
            Answer answer = Get(SITE + "/Default.aspx", "abcdefghijklmn!?");
            Assert.Equal(302, answer.Status);
            Assert.StartsWith(LOGIN + "?service=", answer.Location);
            Assert.Matches(APP_TICKET, answer.AppTicket);
        }

        /// <summary>
        /// jdoe is in two groups named Staff, in different containers: one role.
        /// </summary>
        [Fact]
        public void RolesAreTheDirectoryGroups()
        {
            string appTicket = SignIn("jdoe");
            // The list is split on ", " and sorted, so directory order doesn't matter; a
            // duplicated Staff would make three items and fail the comparison.
            string roles = Regex.Match(Get(SITE + "/Default.aspx", appTicket).Body, "Roles: (.*)</p>").Groups[1].Value;
            Assert.Equal(new[] { "Readers", "Staff" }, roles.Split(new[] { ", " }, StringSplitOptions.None).OrderBy(r => r));
            Assert.Equal(200, Get(SITE + "/Staff.aspx", appTicket).Status);
        }

        [Fact]
        public void SignedInUserLackingTheRoleIsSentToTheErrorPage()
        {
            Answer answer = Get(SITE + "/Staff.aspx", SignIn("guest"));
            Assert.Equal(302, answer.Status);
            Assert.EndsWith("/Denied.aspx", answer.Location);
        }

        [Fact]
        public void UserNotInTheDirectoryCannotSignIn()
        {
            Assert.Equal(500, Get(TicketUrl("nobody", SITE + "/Default.aspx")).Status);
            // If "*" acted as an LDAP filter wildcard, "j*" would match jdoe; the test expects it
            // to be refused like an unknown user.
            Assert.Equal(500, Get(TicketUrl("j*", SITE + "/Default.aspx")).Status);
        }
    }
}
