// Stand-in for the framework's System.DirectoryServices on Mono, over Novell.Directory.Ldap: only the
// members that CASAuthentication.CASPrincipal calls. Mono's own library hands binary values back as text;
// this one returns a value as byte[] where the server's schema gives its attribute the Octet String
// syntax, else as string.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        private const string OCTET_STRING_SYNTAX = "1.3.6.1.4.1.1466.115.121.1.40";
        private readonly string host, username, password;
        private readonly int port;
        internal readonly string DistinguishedName;
        private PropertyCollection properties = new PropertyCollection();

        /// <summary>
        /// One connection for each server and account, kept open with the server's schema: closing one
        /// can end the process on Mono, whose NetworkStream throws ObjectDisposedException into Novell's
        /// reader thread, which catches only IOException.
        /// </summary>
        private static readonly Dictionary<string, Server> servers = new Dictionary<string, Server>();

        private class Server
        {
            public readonly LdapConnection Connection = new LdapConnection();
            public LdapSchema Schema;
        }

        /// <summary>
        /// The path is "LDAP://host:port/base DN".
        /// </summary>
        public DirectoryEntry(string path, string username, string password)
        {
            Uri uri = new Uri(path);
            host = uri.Host;
            port = uri.Port;
            DistinguishedName = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
            this.username = username;
            this.password = password;
        }

        private DirectoryEntry(DirectoryEntry root, string distinguishedName)
        {
            host = root.host;
            port = root.port;
            username = root.username;
            password = root.password;
            DistinguishedName = distinguishedName;
        }

        public PropertyCollection Properties
        {
            get { return properties; }
        }

        /// <summary>
        /// Releases nothing: the connection stays open for the next entry (see servers).
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Loads the named attributes of this entry, which the directory may return only when asked.
        /// </summary>
        public void RefreshCache(string[] propertyNames)
        {
            foreach (SearchResult result in Search(LdapConnection.SCOPE_BASE, "(objectClass=*)", propertyNames))
                properties = result.Properties;
        }

        private Server Connect()
        {
            string key = host + ":" + port + ":" + username + ":" + password;
            lock (servers)
            {
                Server server;
                if (!servers.TryGetValue(key, out server) || !server.Connection.Connected)
                {
                    server = new Server();
                    server.Connection.Connect(host, port);
                    server.Connection.Bind(username, password);
                    server.Schema = server.Connection.FetchSchema(server.Connection.GetSchemaDN());
                    servers[key] = server;
                }
                return server;
            }
        }

        internal SearchResultCollection Search(int scope, string filter, string[] propertiesToLoad)
        {
            Server server = Connect();
            List<SearchResult> results = new List<SearchResult>();
            LdapSearchResults found = server.Connection.Search(DistinguishedName, scope, filter, propertiesToLoad, false);
            while (found.hasMore())
            {
                LdapEntry entry = found.next();
                PropertyCollection values = new PropertyCollection();
                foreach (LdapAttribute attribute in entry.getAttributeSet())
                {
                    LdapAttributeSchema type = server.Schema.getAttributeSchema(attribute.getBaseName());
                    bool octets = type != null && type.SyntaxString == OCTET_STRING_SYNTAX;
                    foreach (sbyte[] value in attribute.ByteValueArray)
                    {
                        byte[] bytes = (byte[])(Array)value;
                        values.Add(attribute.Name, octets ? (object)bytes : Encoding.UTF8.GetString(bytes));
                    }
                }
                results.Add(new SearchResult(new DirectoryEntry(this, entry.DN), values));
            }
            return new SearchResultCollection(results);
        }
    }

    /// <summary>
    /// Attribute values by name, ignoring case; an absent attribute has no values.
    /// </summary>
    public class PropertyCollection
    {
        private readonly Dictionary<string, List<object>> values =
            new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);

        public IList<object> this[string name]
        {
            get
            {
                List<object> found;
                return values.TryGetValue(name, out found) ? found : new List<object>();
            }
        }

        internal void Add(string name, object value)
        {
            if (!values.ContainsKey(name))
                values[name] = new List<object>();
            values[name].Add(value);
        }
    }

    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry root;
        private readonly string filter;
        private readonly string[] propertiesToLoad;

        public DirectorySearcher(DirectoryEntry root, string filter) : this(root, filter, null)
        {
        }

        public DirectorySearcher(DirectoryEntry root, string filter, string[] propertiesToLoad)
        {
            this.root = root;
            this.filter = filter;
            this.propertiesToLoad = propertiesToLoad;
        }

        /// <summary>
        /// Searches the root entry and everything below it.
        /// </summary>
        public SearchResultCollection FindAll()
        {
            return root.Search(LdapConnection.SCOPE_SUB, filter, propertiesToLoad);
        }

        public void Dispose()
        {
        }
    }

    public class SearchResultCollection : ReadOnlyCollection<SearchResult>, IDisposable
    {
        internal SearchResultCollection(IList<SearchResult> results) : base(results)
        {
        }

        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        private readonly DirectoryEntry entry;
        private readonly PropertyCollection properties;

        internal SearchResult(DirectoryEntry entry, PropertyCollection properties)
        {
            this.entry = entry;
            this.properties = properties;
        }

        public PropertyCollection Properties
        {
            get { return properties; }
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return entry;
        }
    }
}
