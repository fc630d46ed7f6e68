/*
 * Holds a user name and an authenticated flag and exposes them, together with the fixed scheme
 * name "CAS", only through explicit IIdentity members, so callers must go through an IIdentity
 * reference to read them.
 */
using System;
using System.Security.Principal;

namespace CASAuthentication
{
    public class CASIdentity : IIdentity
    {
        // Interface IIdentity
        string IIdentity.AuthenticationType
        {
            get
            {
                return "CAS";
            }
        }
        bool IIdentity.IsAuthenticated
        {
            get
            {
                return authenticated;
            }
        }
        string IIdentity.Name
        {
            get
            {
                return userID;
            }
        }



        // IIdentity Variables
        private String userID;
        private bool authenticated;


        // Constructors
        public CASIdentity()
        {
            // The parameterless constructor yields an empty, unauthenticated identity.
            userID = "";
            authenticated = false;
        }


        public CASIdentity(String userID, bool authenticated)
        {
            this.userID = userID;
            this.authenticated = authenticated;
        }
    }
}
