/*
 * Builds a principal whose roles are a directory user's group names. The constructor binds with
 * the configured path and credentials, finds the person whose sAMAccountName equals the identity's
 * name, reads that user's tokenGroups SIDs, then searches for groups carrying those SIDs and
 * records each group's CN. Every lookup happens once, during construction, so a principal never
 * reflects later group changes. If the user is not found, the constructor throws.
 */
using System;
using System.Security.Principal;

using System.DirectoryServices;
using System.Collections.Generic;

namespace CASAuthentication
{
    public class CASPrincipal : IPrincipal
    {
        // Interface IPrincipal
        public ICollection<String> Roles
        {
            get
            {
                // Returns the dictionary's live key collection, so it is every CN recorded by
                // lookupGroups.
                return roles.Keys;
            }
        }
        IIdentity IPrincipal.Identity
        {
            get
            {
                return identity;
            }
        }
        bool IPrincipal.IsInRole(string role)
        {
            return roles.ContainsKey(role);
        }


        // IPrincipal variables
        protected IIdentity identity;
        /// <summary>
        /// Only the keys matter; the int value is a placeholder so the dictionary can act as a set.
        /// </summary>
        protected Dictionary<String, int> roles;

        
        // Constructors
        public CASPrincipal(IIdentity identity)
        {
            this.identity = identity;
            // With this comparer, IsInRole("admins") matches a group stored as "Admins".
            roles = new Dictionary<String, int>(StringComparer.CurrentCultureIgnoreCase);
            lookupGroups(identity.Name);
        }


        protected SearchResult lookupUser(DirectoryEntry root, string username)
        {
            // The user name is escaped first so characters such as '*' or '(' cannot change the
            // filter's structure.
            string filter = String.Format("(&(objectCategory=person)(sAMAccountName={0}))", escapeFilterValue(username));
            using (DirectorySearcher users = new DirectorySearcher(root, filter))
            using (SearchResultCollection results = users.FindAll())
            {
                if (results.Count == 0)
                    throw new ArgumentException("Username not found in directory");
                // Only the first match is used when several entries share the name.
                return results[0];
            }
        }


        protected String escapeFilterValue(String value)
        {
            if (value == null)
                return value;
            System.Text.StringBuilder escaped = new System.Text.StringBuilder();
            foreach (char c in value)
            {
                // These five characters have special meaning in LDAP filters and are written as a
                // backslash plus two hex digits, so "a*b" becomes "a\2Ab".
                if (c == '\\' || c == '*' || c == '(' || c == ')' || c == '\0')
                    escaped.AppendFormat("\\{0}", ((int)c).ToString("X2"));
                else
                    escaped.Append(c);
            }
            return escaped.ToString();
        }

        
        /// <summary>
        /// Writes every SID byte as "\XX", so bytes 0x01, 0x05 give "\01\05", the escaped binary
        /// form an objectSid filter clause matches against.
        /// </summary>
        protected String sidToText(byte[] sid)
        {
            System.Text.StringBuilder sidString = new System.Text.StringBuilder();
            for (int i = 0; i < sid.Length; i++)
                sidString.AppendFormat("\\{0}", sid[i].ToString("X2"));

            return sidString.ToString();
        }


        protected void lookupGroups(String username)
        {
            // Active directory connections
            DirectoryEntry root = new DirectoryEntry(Settings.ActiveDirectoryBindPath,
                Settings.ActiveDirectoryBindUsername, Settings.ActiveDirectoryBindPassword);

            // Search filter for search groups
            System.Text.StringBuilder filter = new System.Text.StringBuilder();
            filter.Append("(|");

            // Read the user
            DirectoryEntry user = lookupUser(root, username).GetDirectoryEntry();

            // tokenGroups is a computed attribute and has to be requested explicitly before it can
            // be read from Properties.
            user.RefreshCache(new string[] { "tokenGroups" });

            // foreach sid in tokenGroups add to the filter
            foreach (byte[] sid in user.Properties["tokenGroups"])
                filter.AppendFormat("(objectSid={0})", sidToText(sid));

            // The finished filter ORs one objectSid clause per SID, so one search returns all the
            // user's groups.
            filter.Append(")");

            // Search groups and save group names
            // Groups in different containers may share a CN; it is one role.
            using (DirectorySearcher groups = new DirectorySearcher(root, filter.ToString(), new String[] { "CN" }))
            using (SearchResultCollection found = groups.FindAll())
                foreach (SearchResult group in found)
                    roles[group.Properties["CN"][0].ToString()] = 1;
            user.Dispose();
            root.Dispose();
        }
    }
}
