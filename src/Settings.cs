/*
 * Reads the module's settings from the application's appSettings section, going back to
 * WebConfigurationManager on every property access rather than keeping a copy. A key that is
 * absent yields null.
 */
using System;
using System.Web.Configuration;

namespace CASAuthentication
{
    public class Settings
    {
        public static String CASLoginUrl
        {
            get
            {
                return WebConfigurationManager.AppSettings["CASLoginUrl"];
            }
        }

        public static String CASValidateUrl
        {
            get
            {
                // The module appends "?ticket=…&service=…" to this value and reads the user
                // element from the XML that comes back.
                return WebConfigurationManager.AppSettings["CASValidateUrl"];
            }
        }

        public static int PrincipalCacheTimeout
        {
            get
            {
                // Used as minutes of sliding expiry for cached principals. A missing key converts
                // to 0, and a non-numeric value throws FormatException.
                return Convert.ToInt32(WebConfigurationManager.AppSettings["PrincipalCacheTimeout"]);
            }
        }

        public static String ActiveDirectoryBindPath
        {
            get
            {
                return WebConfigurationManager.AppSettings["ActiveDirectoryBindPath"];
            }
        }

        public static String ActiveDirectoryBindUsername
        {
            get
            {
                return WebConfigurationManager.AppSettings["ActiveDirectoryBindUsername"];
            }
        }

        public static String ActiveDirectoryBindPassword
        {
            get
            {
                return WebConfigurationManager.AppSettings["ActiveDirectoryBindPassword"];
            }
        }

        /// <summary>
        /// Where a 401 response sends a user who is already authenticated, while unauthenticated
        /// users go to the login URL instead.
        /// </summary>
        public static String AuthorizationErrorUrl
        {
            get
            {
                return WebConfigurationManager.AppSettings["AuthorizationErrorUrl"];
            }
        }
    }
}
