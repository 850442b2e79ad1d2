/*
 * Drives Module1's entry points the way the unmanaged caller does, against an XML state file that
 * each test writes anew, and checks the returned text and out-values. A test first builds the
 * state with WriteState from Row and Subscription strings. It then calls a helper that pins the
 * CSCReplication field and the argument strings and copies back the returned wide string with its
 * count or error. Success is a null return with 0. Failures return text whose prefix names the
 * exception kind, with the codes -1, -2 or -3 the tests expect. The Delete and Cleanup tests also
 * reread the file to see which rows remain.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

// The tests share SQLSERVER_STANDIN and Module1.countMismatchReported.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace pelsaDexManaged.Tests
{
    /// <summary>
    /// Calls Module1's entry points as the native side does, on a state file that each test writes:
    /// the publisher PUB (NetName PUBHOST, instance SQL1, login sa) and the subscribers SUB1 and SUB2.
    /// </summary>
    public unsafe class ReplicationTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own temporary file.
        /// GetTempFileName creates it empty until WriteState fills it.
        /// </summary>
        private readonly string stateFile = Path.GetTempFileName();
        private pelsaDexUnManaged.CSCReplication native;

        public ReplicationTests()
        {
            Environment.SetEnvironmentVariable("SQLSERVER_STANDIN", stateFile);
        }

        public void Dispose()
        {
            File.Delete(stateFile);
        }

        /// <summary>
        /// Values come in pairs of element name and text. A null value leaves the element out, so
        /// that column reads back as empty. For example, Row("Server", "Name", "SUB2", "NetName",
        /// "SUB2") gives a Server element holding Name and NetName only.
        /// </summary>
        private static string Row(string table, params string[] columnsAndValues)
        {
            XElement row = new XElement(table);
            for (int i = 0; i < columnsAndValues.Length; i += 2)
            {
                if (columnsAndValues[i + 1] != null)
                {
                    row.Add(new XElement(columnsAndValues[i], columnsAndValues[i + 1]));
                }
            }
            return row.ToString();
        }

        /// <summary>A subscription row; one without latency has never synchronized, so it has no last_distsync either.</summary>
        private static string Subscription(string subscriber, int status, int warning, int? latency)
        {
            // Columns not listed here, such as the merge ones, are left out of the row. Server is
            // PUB, so every subscription belongs to the publisher.
            return Row("Subscription", "status", status.ToString(), "warning", warning.ToString(), "subscriber", subscriber,
                       "subscriber_db", "sccore", "publisher_db", "sccore", "publication", "sccoreTrans", "publication_type", "0",
                       "subtype", "0", "latency", latency?.ToString(), "latencythreshold", "30", "timetoexpiration", "100",
                       "expirationthreshold", "80", "last_distsync", latency == null ? null : "2026-12-01T10:00:00", "distribution_agentname", "agent-" + subscriber,
                       "monitorranking", "1", "distributionagentjobid", "AAAAAAAAAAAAAAAAAAAAAA==", "distributionagentid", "1",
                       "distributionagentprofileid", "1", "Server", "PUB");
        }

        /// <summary>Writes the servers, the publisher's databases (sccore and those given) and the rows given.</summary>
        private void WriteState(string[] publisherDatabases, params string[] rows)
        {
            // PUB is named PUBHOST\SQL1 by network name and instance and takes the login
            // sa/secret. SUB1 has the login sub/pw and the database sccore. SUB2 has no login at
            // all.
            string servers = Row("Server", "Name", "PUB", "NetName", "PUBHOST", "InstanceName", "SQL1", "Login", "sa", "Password", "secret")
                             + Row("Server", "Name", "SUB1", "NetName", "SUB1", "Login", "sub", "Password", "pw")
                             + Row("Server", "Name", "SUB2", "NetName", "SUB2")
                             + Row("Database", "Server", "SUB1", "Name", "sccore")
                             + Row("Publication", "Server", "PUB", "Database", "sccore", "Name", "sccoreTrans");
            // sccore is always added last. For example, WriteTwoSubscriptions("distribution")
            // gives PUB the databases distribution and sccore.
            foreach (string database in publisherDatabases.Append("sccore"))
            {
                servers += Row("Database", "Server", "PUB", "Name", database);
            }
            // The root element matches the DataSet name that the state loader gives, and each
            // child element becomes a row of the table it is named after.
            File.WriteAllText(stateFile, "<SqlServers>" + servers + string.Concat(rows) + "</SqlServers>");
        }

        private void WriteTwoSubscriptions(params string[] publisherDatabases)
        {
            WriteState(publisherDatabases, Subscription("SUB1", 1, 0, 5), Subscription("SUB2", 3, 2, 7));
        }

        /// <summary>
        /// Unlike the example program, a null return stays null, so tests can assert success with
        /// Assert.Null.
        /// </summary>
        private static string Text(char* text)
        {
            return text == null ? null : new string(text);
        }

        private string GetList(out int count)
        {
            int length = 0, listCount = 0;
            // The entry points take a pointer to the replication object, and native is a field of
            // a heap object, so it must be pinned for the call. Fixed strings give pointers to
            // their null-terminated characters.
            fixed (pelsaDexUnManaged.CSCReplication* instance = &native)
            fixed (char* uid = "sa", pwd = "secret", server = "PUB", db = "sccore")
            {
                // false selects SQL authentication with sa/secret, the login the state file gives
                // PUB.
                string text = Text(Module1.GetSubscriptionListNative(instance, false, uid, pwd, server, db, &length, &listCount));
                count = listCount;
                return text;
            }
        }

        /// <summary>
        /// Both entry points take this shape, so the method groups convert to it and Delete and
        /// Cleanup can share one helper.
        /// </summary>
        private delegate char* SubscriptionEntryPoint(pelsaDexUnManaged.CSCReplication* instance, bool windows, char* uid, char* pwd, char* db, char* server, char* name, int* error);

        /// <summary>Calls DeleteSubscriptionNative or CleanupSubscriptionNative with a SQL login on server.</summary>
        private string ChangeSubscription(SubscriptionEntryPoint entryPoint, string login, string password, string server, string name, out int error)
        {
            int code = 0;
            fixed (pelsaDexUnManaged.CSCReplication* instance = &native)
            fixed (char* uid = login, pwd = password, db = "sccore", serverName = server, subscription = name)
            {
                string text = Text(entryPoint(instance, false, uid, pwd, db, serverName, subscription, &code));
                error = code;
                return text;
            }
        }

        /// <summary>
        /// The publisher PUB is called with its own login, and name is the subscriber to delete.
        /// </summary>
        private string Delete(string subscriber, out int error) => ChangeSubscription(Module1.DeleteSubscriptionNative, "sa", "secret", "PUB", subscriber, out error);

        /// <summary>
        /// This runs on the subscriber SUB1 with its login sub/pw, and name is the publisher server
        /// whose records are cleaned up.
        /// </summary>
        private string Cleanup(string publisher, out int error) => ChangeSubscription(Module1.CleanupSubscriptionNative, "sub", "pw", "SUB1", publisher, out error);

        /// <summary>
        /// elemcount goes in through the same pointer that returns the count, and records may be
        /// null.
        /// </summary>
        private string GetStatus(string slave, int elemcount, _statusRecord* records, out int count, out int error)
        {
            int countValue = elemcount, code = 0;
            fixed (pelsaDexUnManaged.CSCReplication* instance = &native)
            fixed (char* uid = "sa", pwd = "secret", server = "PUB", slaveName = slave)
            {
                string text = Text(Module1.GetSubscriptionStatusNative(instance, false, uid, pwd, server, slaveName, records, &countValue, &code));
                count = countValue;
                error = code;
                return text;
            }
        }

        /// <summary>
        /// The master PUB uses sa/secret and the slave SUB1 uses sub with the password given, each
        /// under SQL authentication.
        /// </summary>
        private string TestConnection(string slavePassword, out int error)
        {
            int code = 0;
            fixed (pelsaDexUnManaged.CSCReplication* instance = &native)
            fixed (char* uid = "sa", pwd = "secret", server = "PUB", slave = "SUB1", slaveUid = "sub", slavePwd = slavePassword)
            {
                string text = Text(Module1.TestReplicationConnectionNative(instance, false, uid, pwd, server, false, slave, slaveUid, slavePwd, &code));
                error = code;
                return text;
            }
        }

        // GetSubscriptionListNative

        [Fact]
        public void ListGivesEachSubscriberOnItsOwnLine()
        {
            WriteTwoSubscriptions();
            // Each subscriber is followed by a newline, the last one included.
            Assert.Equal("SUB1\nSUB2\n", GetList(out int count));
            Assert.Equal(2, count);
        }

        [Fact]
        public void ListOfPublicationWithoutSubscriptionsFails()
        {
            WriteState(new string[0]);
            string text = GetList(out int count);
            // On failure the count comes back as -2 and the message is returned as text.
            Assert.Equal(-2, count);
            Assert.Equal("General Exception from pelsaDexManaged::scManagedReplication::GetSubscriptionList() : "
                         + "GetSubscriptionList(): There are no subscriptions in the publication 'sccoreTrans' on PUB.", text);
        }

        // DeleteSubscriptionNative

        [Fact]
        public void DeleteRemovesOnlyThatSubscription()
        {
            WriteTwoSubscriptions();
            // The name carries a trailing newline, as a line of the list does, and the call still
            // succeeds and removes only the SUB1 row.
            Assert.Null(Delete("SUB1\n", out int error));
            Assert.Equal(0, error);
            Assert.Single(XDocument.Load(stateFile).Root.Elements("Subscription"));
            Assert.Equal("SUB2\n", GetList(out int count));
            Assert.Equal(1, count);
        }

        [Fact]
        public void DeleteOfMissingSubscriptionFails()
        {
            WriteTwoSubscriptions();
            string text = Delete("SUB3", out int error);
            // An unknown subscriber is a general exception with code -2.
            Assert.Equal(-2, error);
            Assert.StartsWith("General Exception from pelsaDexManaged::scManagedReplication::DeleteSubscription() : The subscription to sccoreTrans does not exist", text);
        }

        // CleanupSubscriptionNative

        [Fact]
        public void CleanupRemovesTheSubscriberRecordOfThatPublisher()
        {
            // The two records differ only in publisher. Cleanup through PUB is expected to remove
            // the one named PUBHOST\SQL1 and keep OTHER.
            WriteState(new string[0],
                       Row("MSreplication_subscriptions", "Server", "SUB1", "Database", "sccore", "publisher", "PUBHOST\\SQL1", "publisher_db", "sccore", "publication", "sccoreTrans"),
                       Row("MSreplication_subscriptions", "Server", "SUB1", "Database", "sccore", "publisher", "OTHER", "publisher_db", "sccore", "publication", "sccoreTrans"));
            Assert.Null(Cleanup("PUB", out int error));
            Assert.Equal(0, error);
            Assert.Equal(new[] { "OTHER" }, XDocument.Load(stateFile).Root.Elements("MSreplication_subscriptions").Select(row => (string)row.Element("publisher")));
        }

        [Fact]
        public void CleanupWithUnknownPublisherServerIsAnSmoError()
        {
            WriteState(new string[0]);
            // NOSERVER has no Server row, and the expected result is code -1 with an SMO Exception
            // prefix.
            string text = Cleanup("NOSERVER", out int error);
            Assert.Equal(-1, error);
            Assert.StartsWith("SMO Exception from pelsaDexManaged::scManagedReplication::CleanupSubscription() : ", text);
        }

        // GetSubscriptionStatusNative

        [Fact]
        public void StatusWritesEveryRecord()
        {
            WriteTwoSubscriptions("distribution");
            _statusRecord* records = stackalloc _statusRecord[2];
            // An empty slave asks for every subscriber. The database distribution is present
            // because WriteTwoSubscriptions was given it.
            Assert.Null(GetStatus("", 2, records, out int count, out int error));
            Assert.Equal(0, error);
            Assert.Equal(2, count);
            Assert.Equal(("SUB1", 1, 0, 5), (Text(records[0].subscriber), records[0].status, records[0].warning, records[0].latency));
            Assert.Equal(("SUB2", 3, 2, 7), (Text(records[1].subscriber), records[1].status, records[1].warning, records[1].latency));
        }

        [Fact]
        public void StatusForNamedSubscriberWritesThatSubscribersRecord()
        {
            WriteTwoSubscriptions("distribution");
            _statusRecord* records = stackalloc _statusRecord[1];
            // sub1 in lower case still finds SUB1, and the record keeps the name as stored.
            Assert.Null(GetStatus("sub1", 1, records, out int count, out int error));
            Assert.Equal(0, error);
            Assert.Equal(1, count);
            Assert.Equal(("SUB1", 1, 0, 5), (Text(records[0].subscriber), records[0].status, records[0].warning, records[0].latency));
        }

        [Fact]
        public void StatusOfNeverSynchronizedSubscriptionSucceeds()
        {
            // SCDistribution serves as the distribution database. With no latency in the row, the
            // record's latency is expected to be 0.
            WriteState(new[] { "SCDistribution" }, Subscription("SUB1", 1, 0, null));
            _statusRecord* records = stackalloc _statusRecord[1];
            Assert.Null(GetStatus("", 1, records, out int count, out int error));
            Assert.Equal((0, 1), (error, count));
            Assert.Equal(("SUB1", 0), (Text(records[0].subscriber), records[0].latency));
        }

        [Fact]
        public void StatusWithoutDistributionDatabaseIsAnApplicationError()
        {
            WriteTwoSubscriptions();
            _statusRecord* records = stackalloc _statusRecord[2];
            // Without either distribution database the error is -1, and the message names both.
            string text = GetStatus("", 2, records, out _, out int error);
            Assert.Equal(-1, error);
            Assert.Equal("Application Exception from pelsaDexManaged::scManagedReplication::GetSubscriptionStatus() : "
                         + "The distribution database 'distribution' or 'SCDistribution' does not exist.", text);
        }

        [Fact]
        public void StatusFailureInsideTheWrapperIsReported()
        {
            WriteTwoSubscriptions("distribution");
            // An element count of -1 with no buffer is expected to fail inside the unmanaged
            // wrapper with code -3.
            string text = GetStatus("", -1, null, out _, out int error);
            Assert.Equal(-3, error);
            Assert.StartsWith("General Exception from pelsaDexUnManaged::CSCReplication::GetSubscriptionStatus - Error: \n", text);
        }

        // TestReplicationConnectionNative

        [Fact]
        public void TestConnectsMasterAndSlaveWithTheirOwnLogins()
        {
            WriteState(new string[0]);
            Assert.Null(TestConnection("pw", out int error));
            Assert.Equal(0, error);
        }

        [Fact]
        public void TestWithWrongSlavePasswordFails()
        {
            WriteState(new string[0]);
            // A wrong slave password fails the slave's login with code -2, and the message names
            // the slave login sub.
            string text = TestConnection("wrong", out int error);
            Assert.Equal(-2, error);
            Assert.StartsWith("General Exception from pelsaDexManaged::scManagedReplication::TestReplicationConnection() : Login failed for user 'sub'", text);
        }
    }
}
