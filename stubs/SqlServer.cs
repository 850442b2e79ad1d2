// Stand-in for SQL Server, reached through the SMO and RMO members that scManagedReplication calls.
// No SQL Server runs here and RMO is not served, so the servers' state lives in one XML file whose
// path is in the environment variable SQLSERVER_STANDIN: tables Server, Database, Publication,
// Subscription (on the publisher) and MSreplication_subscriptions (on the subscriber).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.SqlServer.Management.Common
{
    /// <summary>
    /// Reads and writes the servers' state file. Names compare without regard to case, as under
    /// SQL Server's default collation.
    /// </summary>
    internal static class ServerState
    {
        /// <summary>The columns of PublicationMonitor.EnumSubscriptions2, in its order.</summary>
        internal static readonly (string Name, Type Type)[] SubscriptionColumns =
        {
            ("status", typeof(int)), ("warning", typeof(int)), ("subscriber", typeof(string)),
            ("subscriber_db", typeof(string)), ("publisher_db", typeof(string)), ("publication", typeof(string)),
            ("publication_type", typeof(int)), ("subtype", typeof(int)), ("latency", typeof(int)),
            ("latencythreshold", typeof(int)), ("agentnotrunning", typeof(int)), ("agentnotrunningthreshold", typeof(int)),
            ("timetoexpiration", typeof(int)), ("expirationthreshold", typeof(int)), ("last_distsync", typeof(DateTime)),
            ("distribution_agentname", typeof(string)), ("mergeagentname", typeof(string)),
            ("mergesubscriptionfriendlyname", typeof(string)), ("mergeagentlocation", typeof(string)),
            ("mergeconnectiontype", typeof(int)), ("mergePerformance", typeof(int)), ("mergerunspeed", typeof(float)),
            ("mergerunduration", typeof(int)), ("monitorranking", typeof(int)), ("distributionagentjobid", typeof(byte[])),
            ("mergeagentjobid", typeof(byte[])), ("distributionagentid", typeof(int)), ("distributionagentprofileid", typeof(int)),
            ("mergeagentid", typeof(int)), ("mergeagentprofileid", typeof(int)),
        };

        private static string FilePath()
        {
            string path = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN");
            if (string.IsNullOrEmpty(path))
            {
                throw new InvalidOperationException("SQLSERVER_STANDIN is not set: it must name the XML file that holds the servers' state.");
            }
            return path;
        }

        internal static DataSet Load()
        {
            DataSet state = new DataSet("SqlServers");
            AddTable(state, "Server", "Name", "NetName", "InstanceName", "Login", "Password");
            AddTable(state, "Database", "Server", "Name");
            AddTable(state, "Publication", "Server", "Database", "Name");
            DataTable subscription = state.Tables.Add("Subscription");
            foreach ((string name, Type type) in SubscriptionColumns)
            {
                subscription.Columns.Add(name, type);
            }
            subscription.Columns.Add("Server", typeof(string));
            AddTable(state, "MSreplication_subscriptions", "Server", "Database", "publisher", "publisher_db", "publication");
            state.ReadXml(FilePath(), XmlReadMode.IgnoreSchema);
            return state;
        }

        internal static void Save(DataSet state)
        {
            state.WriteXml(FilePath());
        }

        private static void AddTable(DataSet state, string name, params string[] columns)
        {
            DataTable table = state.Tables.Add(name);
            foreach (string column in columns)
            {
                table.Columns.Add(column, typeof(string));
            }
        }

        /// <summary>The rows of a table whose columns hold the values given, in pairs of column and value.</summary>
        internal static List<DataRow> Rows(DataSet state, string table, params string[] columnsAndValues)
        {
            return state.Tables[table].Rows.Cast<DataRow>().Where(row =>
                Enumerable.Range(0, columnsAndValues.Length / 2).All(i =>
                    Same(row[columnsAndValues[2 * i]] as string, columnsAndValues[2 * i + 1]))).ToList();
        }

        internal static bool Same(string a, string b)
        {
            return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>A connection to one server of the state file.</summary>
    public class ServerConnection
    {
        private string database = "master";

        public ServerConnection(string serverInstance)
        {
            ServerInstance = serverInstance;
        }

        internal string ServerInstance { get; }

        /// <summary>Windows authentication, the default; false means Login and Password.</summary>
        public bool LoginSecure { get; set; } = true;

        public string Login { get; set; }

        public string Password { get; set; }

        public bool IsOpen { get; private set; }

        public void Connect()
        {
            DataRow server = ServerState.Rows(ServerState.Load(), "Server", "Name", ServerInstance).FirstOrDefault();
            if (server == null)
            {
                throw new InvalidOperationException(string.Format("Failed to connect to server {0}: the server was not found.", ServerInstance));
            }
            if (!LoginSecure && !(ServerState.Same(Login, server["Login"] as string) && Password == server["Password"] as string))
            {
                throw new InvalidOperationException(string.Format("Login failed for user '{0}' on server {1}.", Login, ServerInstance));
            }
            IsOpen = true;
        }

        public void Disconnect()
        {
            IsOpen = false;
        }

        /// <summary>
        /// The servers' state, read once the connection is open: the objects that run on this
        /// connection connect on first use.
        /// </summary>
        internal DataSet OpenState()
        {
            if (!IsOpen)
            {
                Connect();
            }
            return ServerState.Load();
        }

        /// <summary>
        /// Runs one statement of those that CleanupSubscription sends: "use db",
        /// "exec sp_subscription_cleanup 'publisher', 'publisher_db', 'publication'" or "go".
        /// Returns the number of rows removed.
        /// </summary>
        public int ExecuteNonQuery(string sqlCommand)
        {
            DataSet state = OpenState();
            const string literal = @"'((?:[^']|'')*)'";
            Match match;
            if ((match = Regex.Match(sqlCommand, @"^\s*use\s+(\w+)\s*$", RegexOptions.IgnoreCase)).Success)
            {
                if (ServerState.Rows(state, "Database", "Server", ServerInstance, "Name", match.Groups[1].Value).Count == 0)
                {
                    throw new InvalidOperationException(string.Format("Database '{0}' does not exist on server {1}.", match.Groups[1].Value, ServerInstance));
                }
                database = match.Groups[1].Value;
                return 0;
            }
            if ((match = Regex.Match(sqlCommand, @"^\s*exec\s+sp_subscription_cleanup\s+" + literal + @"\s*,\s*" + literal + @"\s*,\s*" + literal + @"\s*$", RegexOptions.IgnoreCase)).Success)
            {
                string[] values = Enumerable.Range(1, 3).Select(i => match.Groups[i].Value.Replace("''", "'")).ToArray();
                List<DataRow> rows = ServerState.Rows(state, "MSreplication_subscriptions", "Server", ServerInstance, "Database", database,
                                                      "publisher", values[0], "publisher_db", values[1], "publication", values[2]);
                rows.ForEach(row => row.Delete());
                ServerState.Save(state);
                return rows.Count;
            }
            if (Regex.IsMatch(sqlCommand, @"^\s*go\s*$", RegexOptions.IgnoreCase))
            {
                return 0;
            }
            // The real ServerConnection passes any statement text to the server. This stub
            // understands only the use, sp_subscription_cleanup and go forms above and throws for
            // anything else.
            throw new InvalidOperationException(string.Format("The stand-in does not run this statement: {0}", sqlCommand));
        }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    using Microsoft.SqlServer.Management.Common;

    public class SmoException : Exception
    {
        public SmoException(string message, Exception innerException) : base(message, innerException) {}
    }

    /// <summary>A server, read from the state file through its connection.</summary>
    public class Server
    {
        public Server(ServerConnection serverConnection)
        {
            ConnectionContext = serverConnection;
        }

        public ServerConnection ConnectionContext { get; }

        public string NetName => Property("NetName");

        public string InstanceName => Property("InstanceName");

        private string Property(string column)
        {
            DataSet state;
            try
            {
                state = ConnectionContext.OpenState();
            }
            catch (Exception ex)
            {
                throw new SmoException(string.Format("Failed to connect to server {0}.", ConnectionContext.ServerInstance), ex);
            }
            return ServerState.Rows(state, "Server", "Name", ConnectionContext.ServerInstance)[0][column] as string;
        }
    }
}

namespace Microsoft.SqlServer.Replication
{
    using Microsoft.SqlServer.Management.Common;

    public enum SubscriptionResultOption
    {
        AllSubscriptions,
    }

    // Field types of scManagedReplication that nothing calls.
    public class ReplicationServer {}
    public class ReplicationDatabase {}
    public class DistributionPublisher {}
    public class PublisherMonitor {}
    public class TransArticle {}
    public class SnapshotGenerationAgent {}

    /// <summary>A transactional publication Name in database DatabaseName of the connected server.</summary>
    public class TransPublication
    {
        public string Name { get; set; }

        public string DatabaseName { get; set; }

        public ServerConnection ConnectionContext { get; set; }

        public bool IsExistingObject
        {
            get
            {
                return ServerState.Rows(ConnectionContext.OpenState(), "Publication", "Server", ConnectionContext.ServerInstance,
                                        "Database", DatabaseName, "Name", Name).Count > 0;
            }
        }

        /// <summary>One TransSubscription for each subscription of this publication.</summary>
        public ArrayList EnumSubscriptions()
        {
            ArrayList subscriptions = new ArrayList();
            foreach (DataRow row in ServerState.Rows(ConnectionContext.OpenState(), "Subscription", "Server", ConnectionContext.ServerInstance,
                                                     "publisher_db", DatabaseName, "publication", Name))
            {
                subscriptions.Add(new TransSubscription
                {
                    ConnectionContext = ConnectionContext,
                    DatabaseName = DatabaseName,
                    PublicationName = Name,
                    SubscriberName = row["subscriber"] as string,
                    SubscriptionDBName = row["subscriber_db"] as string,
                });
            }
            return subscriptions;
        }
    }

    /// <summary>A push subscription, as the publisher records it.</summary>
    public class TransSubscription
    {
        public ServerConnection ConnectionContext { get; set; }

        public string SubscriberName { get; set; }

        public string PublicationName { get; set; }

        public string SubscriptionDBName { get; set; }

        public string DatabaseName { get; set; }

        public bool IsExistingObject => Rows(ConnectionContext.OpenState()).Count > 0;

        public void Remove()
        {
            DataSet state = ConnectionContext.OpenState();
            Rows(state).ForEach(row => row.Delete());
            ServerState.Save(state);
        }

        private List<DataRow> Rows(DataSet state)
        {
            return ServerState.Rows(state, "Subscription", "Server", ConnectionContext.ServerInstance, "publisher_db", DatabaseName,
                                    "publication", PublicationName, "subscriber", SubscriberName, "subscriber_db", SubscriptionDBName);
        }
    }

    /// <summary>A distribution database of the connected server.</summary>
    public class DistributionDatabase
    {
        private readonly string name;
        private readonly ServerConnection connection;

        public DistributionDatabase(string name, ServerConnection connectionContext)
        {
            this.name = name;
            connection = connectionContext;
        }

        /// <summary>Whether the database exists on the server.</summary>
        public bool LoadProperties()
        {
            return ServerState.Rows(connection.OpenState(), "Database", "Server", connection.ServerInstance, "Name", name).Count > 0;
        }
    }

    /// <summary>The monitor of one publication, read through its distribution database.</summary>
    public class PublicationMonitor
    {
        private readonly string name;
        private readonly string distributionDBName;
        private readonly string publisherName;
        private readonly string publicationDBName;
        private readonly ServerConnection connection;

        public PublicationMonitor(string name, string distributionDBName, string publisherName, string publicationDBName, ServerConnection connectionContext)
        {
            this.name = name;
            this.distributionDBName = distributionDBName;
            this.publisherName = publisherName;
            this.publicationDBName = publicationDBName;
            connection = connectionContext;
        }

        /// <summary>
        /// True when the distribution database exists, publisherName is the server's NetName or
        /// NetName\InstanceName, and the publication exists.
        /// </summary>
        public bool LoadProperties()
        {
            DataSet state = connection.OpenState();
            DataRow server = ServerState.Rows(state, "Server", "Name", connection.ServerInstance)[0];
            string netName = server["NetName"] as string;
            string instanceName = server["InstanceName"] as string;
            bool publisherMatches = ServerState.Same(publisherName, netName)
                                    || (!string.IsNullOrEmpty(instanceName) && ServerState.Same(publisherName, netName + "\\" + instanceName));
            return publisherMatches
                   && ServerState.Rows(state, "Database", "Server", connection.ServerInstance, "Name", distributionDBName).Count > 0
                   && ServerState.Rows(state, "Publication", "Server", connection.ServerInstance, "Database", publicationDBName, "Name", name).Count > 0;
        }

        /// <summary>One table with a row for each subscription of the publication.</summary>
        public DataSet EnumSubscriptions2(SubscriptionResultOption subscriptionResultOption)
        {
            // The subscriptionResultOption argument is ignored here, so every subscription of the
            // publication is returned. RMO uses this option to choose which subscriptions to list.
            DataSet state = connection.OpenState();
            DataTable subscriptions = state.Tables["Subscription"].Clone();
            foreach (DataRow row in ServerState.Rows(state, "Subscription", "Server", connection.ServerInstance,
                                                     "publisher_db", publicationDBName, "publication", name))
            {
                subscriptions.ImportRow(row);
            }
            subscriptions.Columns.Remove("Server");
            DataSet result = new DataSet();
            result.Tables.Add(subscriptions);
            return result;
        }
    }
}
