/*
 * Wraps SQL Server replication management (SMO and RMO) for transactional replication, for callers
 * that pass raw UTF-16 string pointers and int pointers for results. It can remove a subscription,
 * clean up subscription metadata on a server, list a publication's subscribers, copy
 * per-subscription monitor status into a caller's array, and test two server logins. Each public
 * method follows the same path: copy the pointer strings into managed strings, open a
 * ServerConnection with Windows or SQL authentication, do the work, and disconnect in a finally
 * block. Failures are caught and turned into a text message built by BuildExceptionString plus a
 * negative code; success returns null and a zero code. Most methods store their connection in the
 * shared publisherConn and slaveServerConn fields, so each call replaces the connection left by
 * the previous one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace pelsaDexManaged
{
    /// <summary>
    /// Names of databases, publications and the distribution database are kept as instance fields.
    /// Every publication name is formed as a database name followed by "Trans".
    /// </summary>
    public class scManagedReplication : IDisposable
    {
        private int DBSERVERNAME_LENGTH = 255;
        /// <summary>
        /// Left unset by its declaration; the constructor sets it to DBSERVERNAME_LENGTH + 1, which
        /// is 256.
        /// </summary>
        private int MAX_SERVER_NAME_LENGTH;
        private int MAX_DSN_LENGTH = 50 + 1;
        private int MAX_PWD_LENGTH = 50 + 1;
        private int MAX_UID_LENGTH = 50 + 1;
        /// <summary>
        /// Appended to a database name to form the publication name, for example "sccore" + "Trans"
        /// gives "sccoreTrans".
        /// </summary>
        private string PUBLICATION_NAME_POSTFIX = "Trans";
        private string PUBLICATION_DB_NAME_G2 = "sccore";
        /// <summary>
        /// Set only in the constructor, to "sccoreTrans". GetSubscriptionStatus passes it as the
        /// publication name to PublicationMonitor, with PUBLICATION_DB_NAME_G2 as the publication
        /// database.
        /// </summary>
        private string PUBLICATION_DB_NAME;
        /// <summary>
        /// Assigned to TransSubscription.SubscriptionDBName when DeleteSubscription looks up a
        /// subscription.
        /// </summary>
        private string SUBSCRIPTION_DB_NAME = "sccore";
        private string SCHEMAOWNER = "dbo";
        /// <summary>
        /// GetSubscriptionStatus tries OLD_DISTRIBUTIONDATABASENAME first and uses this name only
        /// when that database cannot be loaded.
        /// </summary>
        private string DISTRIBUTIONDATABASENAME = "SCDistribution";
        private string OLD_DISTRIBUTIONDATABASENAME = "distribution";

        /// <summary>
        /// DeleteSubscription, CleanupSubscription, GetSubscriptionList and
        /// TestReplicationConnection each assign a new connection here and disconnect it in their
        /// finally block, but the reference stays set after the call returns.
        /// </summary>
        private Microsoft.SqlServer.Management.Common.ServerConnection publisherConn = null;
        /// <summary>
        /// CleanupSubscription and TestReplicationConnection disconnect this field in their finally
        /// block whenever it is non-null. If a call fails before assigning it, the connection left
        /// by an earlier call is the one that gets disconnected.
        /// </summary>
        private Microsoft.SqlServer.Management.Common.ServerConnection slaveServerConn = null;
        Microsoft.SqlServer.Replication.ReplicationServer distributor = null;
        Microsoft.SqlServer.Replication.ReplicationDatabase publicationDb = null;
        /// <summary>
        /// Assigned by GetSubscriptionList and left pointing at the last publication it looked up.
        /// </summary>
        Microsoft.SqlServer.Replication.TransPublication publication = null;
        Microsoft.SqlServer.Replication.TransSubscription subscription = null;
        /// <summary>
        /// GetSubscriptionStatus uses this field while probing for a distribution database and sets
        /// it back to null once a database loads.
        /// </summary>
        Microsoft.SqlServer.Replication.DistributionDatabase distributionDB = null;
        Microsoft.SqlServer.Replication.DistributionPublisher publisher = null;
        Microsoft.SqlServer.Replication.PublisherMonitor publisherMonitor = null;
        Microsoft.SqlServer.Replication.TransArticle article = null;
        Microsoft.SqlServer.Replication.SnapshotGenerationAgent agent = null;

        /// <summary>
        /// Builds one string from the prefix, the exception's message and every nested
        /// inner-exception message, joined with no separator. Example: prefix "P: ", outer message
        /// "A", inner "B" and its inner "C" give "P: ABC".
        /// </summary>
        private string BuildExceptionString(Exception ex, string msgStr)
        {
            Exception ie;
            string exceptionMessageString = null;
            ie = null;
            exceptionMessageString = msgStr;
            exceptionMessageString = exceptionMessageString + ex.Message;
            ie = ex.InnerException;
            if (ie != null)
            {
                exceptionMessageString = exceptionMessageString + ie.Message;
                // Walks the InnerException chain until it ends, so every level is included no
                // matter how deeply the exceptions are nested.
                while (!ReferenceEquals(ie.InnerException, null))
                {
                    exceptionMessageString = exceptionMessageString + ie.InnerException.Message;
                    ie = ie.InnerException;
                }
            }
            return exceptionMessageString;
        }


        /// <summary>
        /// Same logic as the Exception overload. Overload resolution selects it for arguments whose
        /// static type is SmoException, which is the case in every SMO catch block below.
        /// </summary>
        private string BuildExceptionString(Microsoft.SqlServer.Management.Smo.SmoException ex, string msgStr)
        {
            Exception ie;
            string exceptionMessageString = null;
            ie = null;
            exceptionMessageString = msgStr;
            exceptionMessageString = exceptionMessageString + ex.Message;
            ie = ex.InnerException;
            if (ie != null)
            {
                exceptionMessageString = exceptionMessageString + ie.Message;
                while (!ReferenceEquals(ie.InnerException, null))
                {
                    exceptionMessageString = exceptionMessageString + ie.InnerException.Message;
                    ie = ie.InnerException;
                }
            }
            return exceptionMessageString;
        }


        /// <summary>
        /// Assigns again the values set by the field initializers, then derives the values that
        /// depend on other fields.
        /// </summary>
        public scManagedReplication()
        {
            // 255 + 1 gives 256.
            MAX_SERVER_NAME_LENGTH = DBSERVERNAME_LENGTH + 1;
            MAX_DSN_LENGTH = 50 + 1;
            MAX_PWD_LENGTH = 50 + 1;
            MAX_UID_LENGTH = 50 + 1;
            PUBLICATION_NAME_POSTFIX = "Trans";
            PUBLICATION_DB_NAME_G2 = "sccore";
            // "sccore" + "Trans" gives "sccoreTrans". This has to happen here because one field
            // initializer cannot read another instance field.
            PUBLICATION_DB_NAME = PUBLICATION_DB_NAME_G2 + PUBLICATION_NAME_POSTFIX;
            SUBSCRIPTION_DB_NAME = "sccore";
            SCHEMAOWNER = "dbo";
            OLD_DISTRIBUTIONDATABASENAME = "distribution";
            DISTRIBUTIONDATABASENAME = "SCDistribution";

            // All connection and replication object fields start as null, so the null checks in
            // the finally blocks skip anything that was never created.
            publisherConn = null;
            distributor = null;
            publicationDb = null;
            publication = null;
            subscription = null;
            distributionDB = null;
            publisher = null;
            publisherMonitor = null;
            article = null;
            agent = null;

        }

        private void ReleaseResources()
        {
            if (PUBLICATION_NAME_POSTFIX != null)
            {
            }

            if (PUBLICATION_DB_NAME_G2 != null)
            {
            }

            if (SUBSCRIPTION_DB_NAME != null)
            {
            }

            if (SCHEMAOWNER != null)
            {
            }

            if (DISTRIBUTIONDATABASENAME != null)
            {
            }

            if (OLD_DISTRIBUTIONDATABASENAME != null)
            {
            }

        }


        // TRANSACTIONAL - Subscribe
        public unsafe string DeleteSubscription([MarshalAs(UnmanagedType.U1)] bool bUseWindowsAuthenticationMaster, char* szDatabaseUIDMaster, char* szDatabasePWDMaster, char* pwzDBName, char* szMasterServerName, char* szSubscriptionName, int* error)
        {
            string messagePrefix = null;
            string szPubName;
            string szDatabaseUIDMaster_str;
            string szDatabasePWDMaster_str;
            string m_pwzDBName;
            string m_szMasterServerName;
            string m_szSubscriptionName;
            string exceptionMessageString;
            Microsoft.SqlServer.Replication.TransSubscription subscription;
            szPubName = null;
            m_pwzDBName = null;
            m_szMasterServerName = null;
            m_szSubscriptionName = null;
            szDatabaseUIDMaster_str = null;
            szDatabasePWDMaster_str = null;
            exceptionMessageString = null;
            subscription = null;
            int newlineIndex;

            // Copies each null-terminated UTF-16 pointer into a managed string. A null pointer
            // gives an empty string rather than an exception.
            szDatabaseUIDMaster_str = new string(szDatabaseUIDMaster);
            szDatabasePWDMaster_str = new string(szDatabasePWDMaster);
            m_pwzDBName = new string(pwzDBName);
            m_szMasterServerName = new string(szMasterServerName);
            m_szSubscriptionName = new string(szSubscriptionName);
            // The publication name comes from the database name, for example "sales" becomes
            // "salesTrans".
            szPubName = m_pwzDBName + PUBLICATION_NAME_POSTFIX;
            exceptionMessageString = null;
            subscription = null;

            *error = 0;
            try
            {
                // Removes the newline only when the first newline is the last character: "SRV1\n"
                // becomes "SRV1", while "A\nB\n" is left unchanged because its first newline is at
                // index 1 and not at index 3. An empty name also passes the check (-1 == -1), and
                // Substring(0, -1) then throws, which returns error -2.
                newlineIndex = m_szSubscriptionName.IndexOf("\n");
                if (newlineIndex == (m_szSubscriptionName.Length - 1))
                {
                    m_szSubscriptionName = m_szSubscriptionName.Substring(0, (m_szSubscriptionName.Length - 1));
                }

                // Opens the connection to the publisher, named by szMasterServerName. The caller's
                // credentials are applied only when Windows authentication is off.
                publisherConn = new Microsoft.SqlServer.Management.Common.ServerConnection(m_szMasterServerName);

                if (null == publisherConn)
                {
                    throw new Exception(string.Format("Could not create ServerConnection object"));
                }

                if (bUseWindowsAuthenticationMaster == true)
                {
                    publisherConn.LoginSecure = true;
                }
                else
                {
                    publisherConn.LoginSecure = false;
                    publisherConn.Login = szDatabaseUIDMaster_str;
                    publisherConn.Password = szDatabasePWDMaster_str;
                }

                // Connecting explicitly makes a login failure throw here, inside the try, so it is
                // reported through the catch blocks below.
                if (!publisherConn.IsOpen)
                {
                    publisherConn.Connect();
                }

                // Look up the subscription.
                subscription = new Microsoft.SqlServer.Replication.TransSubscription();
                if (null == subscription)
                {
                    throw new Exception(string.Format("Could not create TransSubscription object"));
                }

                // These properties identify the subscription: the subscriber is the
                // szSubscriptionName argument, the subscriber database is fixed to "sccore", and
                // the publication lives in pwzDBName.
                subscription.ConnectionContext = publisherConn;
                subscription.SubscriberName = m_szSubscriptionName;
                subscription.PublicationName = szPubName;
                subscription.SubscriptionDBName = SUBSCRIPTION_DB_NAME;
                subscription.DatabaseName = m_pwzDBName;

                // IsExistingObject queries the publisher. Remove is called only for a subscription
                // that exists; a missing one is turned into an exception, so the caller gets error
                // -2 and the message.
                if (subscription.IsExistingObject)
                {
                    subscription.Remove();
                }
                else
                {
                    throw new Exception(string.Format("The subscription to {0} does not exist on {1} - m_szMasterServerName = {2} - m_szSubscriptionName = {3} - m_szPublicationName = {4} - SUBSCRIPTION_DB_NAME = {5} - m_szDBName = {6}", szPubName, m_szSubscriptionName, m_szMasterServerName, m_szSubscriptionName, szPubName, SUBSCRIPTION_DB_NAME, m_pwzDBName));
                }
            }
            catch (Microsoft.SqlServer.Management.Smo.SmoException smoEx)
            {
                messagePrefix = "SMO Exception from pelsaDexManaged::scManagedReplication::DeleteSubscription() : ";
                // SmoException is caught before the general handler, so SMO failures give -1 and
                // anything else gives -2. On success the code stays 0 and the method returns null.
                exceptionMessageString = BuildExceptionString(smoEx, messagePrefix);
                *error = -1;
            }
            catch (System.Exception ex)
            {
                messagePrefix = "General Exception from pelsaDexManaged::scManagedReplication::DeleteSubscription() : ";
                exceptionMessageString = BuildExceptionString(ex, messagePrefix);
                *error = -2;
            }
            finally
            {
                // Disconnect.
                if (publisherConn != null)
                {
                    // Runs on both success and failure, so the connection is closed even when
                    // Remove throws.
                    publisherConn.Disconnect();
                }
            }

            // Null means success; otherwise this is the text built by BuildExceptionString and
            // *error is negative.
            return (exceptionMessageString);
        } // end create -  DeleteSubscription

        /// <summary>
        /// Connects to the server named by szSubscriptionName to read its network and instance
        /// name. It then logs in to the server named by szMasterServerName with the caller's
        /// credentials and, in sccore, runs sp_subscription_cleanup with that name as publisher,
        /// pwzDBName as publication database and pwzDBName + "Trans" as publication. Returns null
        /// with *error 0 on success, or a message with -1 for SMO failures and -2 for others.
        /// </summary>
        public unsafe string CleanupSubscription([MarshalAs(UnmanagedType.U1)] bool bUseWindowsAuthenticationMaster, char* szDatabaseUIDMaster, char* szDatabasePWDMaster, char* pwzDBName, char* szMasterServerName, char* szSubscriptionName, int* error)
        {
            string publisher_str;
            string szPubName;
            string szDatabaseUIDMaster_str;
            string szDatabasePWDMaster_str;
            string m_pwzDBName;
            string m_szMasterServerName;
            string m_szSubscriptionName;
            string exceptionMessageString;
            string messagePrefix = null;

            publisher_str = "";
            szPubName = null;
            exceptionMessageString = null;

            Microsoft.SqlServer.Management.Smo.Server m_srv;
            Microsoft.SqlServer.Management.Smo.Server srv;

            string TSQLstring;

            szDatabaseUIDMaster_str = new string(szDatabaseUIDMaster);
            szDatabasePWDMaster_str = new string(szDatabasePWDMaster);
            m_pwzDBName = new string(pwzDBName);
            m_szMasterServerName = new string(szMasterServerName);
            m_szSubscriptionName = new string(szSubscriptionName);
            szPubName = m_pwzDBName + PUBLICATION_NAME_POSTFIX;

            publisher_str = "";
            exceptionMessageString = null;


            *error = 0;
            try
            {
                // This connection is opened to the publisher only to read its canonical server
                // name. No login is set, so it uses ServerConnection's default authentication.
                publisherConn = new Microsoft.SqlServer.Management.Common.ServerConnection(m_szSubscriptionName);
              
               
                if (null == publisherConn)
                {
                    throw new Exception(string.Format("Could not create Master Server Connection object"));
                }

                m_srv = new Microsoft.SqlServer.Management.Smo.Server(publisherConn);
                if (null == m_srv)
                {
                    throw new Exception(string.Format("Could not create Server object"));
                }
                // Build correct server name
                publisher_str = m_srv.NetName;
                //Check if a default instance then no \ otherwise add \ instanceName to the server name
                if (!string.IsNullOrEmpty(m_srv.InstanceName))
                {
                    publisher_str = publisher_str + "\\";
                    publisher_str = publisher_str + m_srv.InstanceName;
                }

                // The second connection is made to the server named by szMasterServerName, and
                // only this connection uses the caller's login choice.
                slaveServerConn = new Microsoft.SqlServer.Management.Common.ServerConnection(m_szMasterServerName);
                if (null == slaveServerConn)
                {
                    throw new Exception(string.Format("Could not create Slave Server Connection object"));
                }

                if (bUseWindowsAuthenticationMaster == true)
                {
                    slaveServerConn.LoginSecure = true;
                }
                else
                {
                    slaveServerConn.LoginSecure = false;
                    slaveServerConn.Login = szDatabaseUIDMaster_str;
                    slaveServerConn.Password = szDatabasePWDMaster_str;
                }

                if (!slaveServerConn.IsOpen)
                {
                    slaveServerConn.Connect();
                }

                // Statements below go through srv.ConnectionContext, the same ServerConnection
                // that was just opened.
                srv = new Microsoft.SqlServer.Management.Smo.Server(slaveServerConn);
                if (null == srv)
                {
                    throw new Exception(string.Format("Could not create Slave Server object"));
                }

                // Switches the session to sccore, so the cleanup procedure that follows runs in
                // that database on the same connection.
                TSQLstring = "use sccore";
                srv.ConnectionContext.ExecuteNonQuery(TSQLstring);

                // Single quotes in the publisher, database and publication names are doubled so
                // each stays one T-SQL string literal, for example O'Neil becomes 'O''Neil'.
                TSQLstring = "exec sp_subscription_cleanup '" + publisher_str.Replace("'", "''") + "', '" + m_pwzDBName.Replace("'", "''") + "', '" + szPubName.Replace("'", "''") + "'";
                srv.ConnectionContext.ExecuteNonQuery(TSQLstring);

                TSQLstring = "go";
                srv.ConnectionContext.ExecuteNonQuery(TSQLstring);

            }
            catch (Microsoft.SqlServer.Management.Smo.SmoException smoEx)
            {
                messagePrefix = "SMO Exception from pelsaDexManaged::scManagedReplication::CleanupSubscription() : ";
                exceptionMessageString = BuildExceptionString(smoEx, messagePrefix);
                *error = -1;
            }
            catch (System.Exception ex)
            {
                messagePrefix = "General Exception from pelsaDexManaged::scManagedReplication::CleanupSubscription() : ";
                exceptionMessageString = BuildExceptionString(ex, messagePrefix);
                *error = -2;
            }
            finally
            {
                // Disconnect.
                if (slaveServerConn != null)
                {
                    // Both connections are closed in the finally block, the second one first,
                    // whether or not the statements succeeded.
                    slaveServerConn.Disconnect();
                }
                if (publisherConn != null)
                {
                    publisherConn.Disconnect();
                }
            }

            return (exceptionMessageString);
        }  // end create -  CleanupSubscription


        // This function returns a null terminated delimted string containing all subscribers to a publication

        public unsafe string GetSubscriptionList([MarshalAs(UnmanagedType.U1)] bool bUseWindowsAuthentication, char* szDatabaseUID, char* szDatabasePWD, char* szMasterServerName, char* pwzDBName, int* pBufferLength, int* nListCount)
        {
            string messagePrefix = null;
            string szDatabaseUID_str;
            string szDatabasePWD_str;
            string szMasterServerName_str;
            string szPubName;
            string m_pwzDBName;
            string subscriber_str = null;
            string TotstrCleaned = null;
            System.IDisposable disposable = null;
            System.Collections.IEnumerator subscriptionEnumerator = null;
            Microsoft.SqlServer.Replication.TransSubscription transSubscription;

            szDatabaseUID_str = new string(szDatabaseUID);
            szDatabasePWD_str = new string(szDatabasePWD);
            szMasterServerName_str = new string(szMasterServerName);
            m_pwzDBName = new string(pwzDBName);
            szPubName = m_pwzDBName + PUBLICATION_NAME_POSTFIX;


            subscriber_str = null;
            TotstrCleaned = null;
            messagePrefix = null;
            transSubscription = null;
            *nListCount = 0;
            try
            {
                // The caller's credentials are applied to this connection only when Windows
                // authentication is off.
                publisherConn = new Microsoft.SqlServer.Management.Common.ServerConnection(szMasterServerName_str);
                if (null == publisherConn)
                {
                    throw new Exception(string.Format("Could not create ServerConnection object"));
                }

                if (bUseWindowsAuthentication == true)
                {
                    publisherConn.LoginSecure = true;
                }
                else
                {
                    publisherConn.LoginSecure = false;
                    publisherConn.Login = szDatabaseUID_str;
                    publisherConn.Password = szDatabasePWD_str;
                }

                publisherConn.Connect();
                
                // Register publication.
                publication = new Microsoft.SqlServer.Replication.TransPublication();
                if (null == publication)
                {
                    throw new Exception(string.Format("Could not create TransPublication object"));
                }

                // Only the publication name comes from pwzDBName. The publication is always looked
                // up in the "sccore" database.
                publication.Name = szPubName;
                publication.DatabaseName = PUBLICATION_DB_NAME_G2;
                publication.ConnectionContext = publisherConn;


                // When the publication does not exist, no enumeration happens and the count stays
                // 0. The check below then reports it with the same "no subscriptions" message used
                // for an empty publication.
                if (publication.IsExistingObject)
                {
                    // Enumerate all subscribers
                    subscriptionEnumerator = publication.EnumSubscriptions().GetEnumerator();
                    try
                    {
                        while (subscriptionEnumerator.MoveNext())
                        {
                            transSubscription = (Microsoft.SqlServer.Replication.TransSubscription)subscriptionEnumerator.Current;
                            subscriber_str = transSubscription.SubscriberName;
                            // Each backslash is doubled, so a subscriber named HOST\INST is
                            // returned as HOST\\INST.
                            subscriber_str = subscriber_str.Replace("\\", "\\\\");

                            // TotstrCleaned starts as null, and string concatenation treats null
                            // as empty. Subscribers "A" and "B\C" therefore give "A\nB\\C\n";
                            // every entry, including the last, ends with a newline.
                            TotstrCleaned += subscriber_str;
                            TotstrCleaned += "\n";
                            *nListCount = *nListCount + 1;
                        } // end while
                    }
                    finally
                    {
                        disposable = subscriptionEnumerator as System.IDisposable;
                        if (disposable != null)
                            disposable.Dispose();
                    }

                } // end if -  publication.IsExistingObject



                // if no subscribers - raise exceprion to indicate this
                if (*nListCount == 0)
                {
                    // Because this is thrown inside the try, an empty or missing publication
                    // returns error text and sets both counts to -2.
                    throw new System.Exception(string.Format("GetSubscriptionList(): There are no subscriptions in the publication '{0}' on {1}.", szPubName, szMasterServerName_str));
                }


            } // end try
            catch (Microsoft.SqlServer.Management.Smo.SmoException smoEx)
            {
                messagePrefix = "SMO Exception from pelsaDexManaged::scManagedReplication::GetSubscriptionList() : ";
                // On failure the returned string holds the error text instead of the list, so
                // callers have to check the sign of *nListCount before splitting the result on
                // newlines.
                TotstrCleaned = this.BuildExceptionString(smoEx, messagePrefix);

                *pBufferLength = -1;
                *nListCount = -1;
            }
            catch (System.Exception ex)
            {
                messagePrefix = "General Exception from pelsaDexManaged::scManagedReplication::GetSubscriptionList() : ";
                TotstrCleaned = this.BuildExceptionString(ex, messagePrefix);

                *pBufferLength = -2;
                *nListCount = -2;
            }
            finally
            {
                // Disconnect.
                if (publisherConn != null)
                {
                    publisherConn.Disconnect();
                }
            }
            return (TotstrCleaned);
        } // end create -  GetSubscriptionList

        // this function returns the status of all synchronization from a subscriber to
        // subscriber/publisher

        public unsafe string GetSubscriptionStatus([MarshalAs(UnmanagedType.U1)] bool bUseWindowsAuthenticationMaster, char* szDatabaseUIDMaster, char* szDatabasePWDMaster, char* szMasterServerName, char* szSlaveServerName, ref SSubscriptionStatusRecord2[] statusrecord, int* elemcount, int* errorvalue)
        {
            // This local hides the publisherConn field, so this method never changes the shared
            // connection.
            Microsoft.SqlServer.Management.Common.ServerConnection publisherConn;
            string messagePrefix = null;
            string szDatabaseUIDMaster_str;
            string szDatabasePWDMaster_str;
            string szMasterServerName_str;
            string szSlaveServerName_str;

            string distDBName = "";
            string publisherServerName;
            Microsoft.SqlServer.Management.Smo.Server m_srv;
            Microsoft.SqlServer.Replication.PublicationMonitor publicationMonitor = null;
            System.Collections.IEnumerator rowEnumerator = null;
            System.Collections.IEnumerator tableEnumerator;
            System.Data.DataSet data;
            System.Data.DataRow row;
            System.Data.DataTable table;
            string exceptionMessageString = null;
			
			
            int i;
            System.IDisposable tableDisposable = null;
            System.IDisposable rowDisposable = null;
            string slave_str;

            szDatabaseUIDMaster_str = new string(szDatabaseUIDMaster);
            szDatabasePWDMaster_str = new string(szDatabasePWDMaster);
            szMasterServerName_str = new string(szMasterServerName);
            szSlaveServerName_str = new string(szSlaveServerName);
            messagePrefix = null;
            publisherServerName = "";
            publisherConn = null;
            publicationMonitor = null;
            m_srv = null;


            int compareResult;
            *errorvalue = 0;
            try
            {
                // Input is checked before any connection is opened, so bad arguments fail fast and
                // return -3.
                if (string.IsNullOrEmpty(szMasterServerName_str))
                {
                    throw new Exception(string.Format("Master Server name is empty !"));
                }

                // statusrecord must hold at least *elemcount entries. Storing into a slot past its
                // end throws, which returns -3.
                if (*elemcount <= 0)
                {
                    throw new System.Exception(string.Format("Elemcount cannot be equal or less than 0."));
                }
                // A slave name is accepted only with *elemcount equal to 1. For example, 2 with
                // "SRV2" throws here.
                if (*elemcount > 1 && !string.IsNullOrEmpty(szSlaveServerName_str))
                {
                    throw new System.Exception(string.Format("Elemcount cannot be greater than 1 and slave server name is not null ({0})", szMasterServerName_str));
                }

                publisherConn = new Microsoft.SqlServer.Management.Common.ServerConnection(szMasterServerName_str);
                if (null == publisherConn)
                {
                    throw new Exception(string.Format("Could not create Server Connection object"));
                }
                if (bUseWindowsAuthenticationMaster == true)
                {
                    publisherConn.LoginSecure = true;
                }
                else
                {
                    publisherConn.LoginSecure = false;
                    publisherConn.Login = szDatabaseUIDMaster_str;
                    publisherConn.Password = szDatabasePWDMaster_str;
                }

                // Unlike DeleteSubscription, this connects without first checking IsOpen; the
                // connection was just created.
                publisherConn.Connect();


                m_srv = new Microsoft.SqlServer.Management.Smo.Server(publisherConn);
                if (null == m_srv)
                {
                    throw new Exception(string.Format("Could not create Server object"));
                }

                // Built the same way as in CleanupSubscription ("HOST" or "HOST\INST"); this value
                // is passed to PublicationMonitor as the publisher name.
                publisherServerName = m_srv.NetName;

                if (!string.IsNullOrEmpty(m_srv.InstanceName))
                {
                    publisherServerName = publisherServerName + "\\";
                    publisherServerName = publisherServerName + m_srv.InstanceName;
                }


                // check if distribution is old 
                distributionDB = new Microsoft.SqlServer.Replication.DistributionDatabase(OLD_DISTRIBUTIONDATABASENAME, publisherConn);
                if (null == distributionDB)
                {
                    throw new Exception(string.Format("Could not create DistributionDatabase object(%s)", OLD_DISTRIBUTIONDATABASENAME));
                }
                // set value to distributionDB
                if (distributionDB.LoadProperties())
                {
                    // LoadProperties returns true only when the database exists. "distribution" is
                    // tried first and "SCDistribution" second, and only the name of the one that
                    // loads is kept.
                    distDBName = OLD_DISTRIBUTIONDATABASENAME;
                    distributionDB = null;
                }
                else
                {
                    // check if distribution is new
                    distributionDB = new Microsoft.SqlServer.Replication.DistributionDatabase(DISTRIBUTIONDATABASENAME, publisherConn);
                    if (null == distributionDB)
                    {
                        throw new Exception(string.Format("Could not create DistributionDatabase object (%s)", DISTRIBUTIONDATABASENAME));
                    }
                    // set value to distributionDB
                    if (distributionDB.LoadProperties())
                    {
                        distDBName = DISTRIBUTIONDATABASENAME;
                        distributionDB = null;
                    }
                    else
                    {
                        // Thrown when neither database loads. It is caught by the
                        // ApplicationException handler, so the caller gets -1 and not -3.
                        throw new System.ApplicationException(string.Format("The distribution database '{0}' or '{1}' does not exist.", OLD_DISTRIBUTIONDATABASENAME, DISTRIBUTIONDATABASENAME));
                    }
                }


                // The arguments are, in order, the publication name "sccoreTrans", the
                // distribution database found above, the publisher name, the publication database
                // "sccore" and the open connection. The || stops at the null check before calling
                // LoadProperties.
                publicationMonitor = new Microsoft.SqlServer.Replication.PublicationMonitor(PUBLICATION_DB_NAME, distDBName, publisherServerName, PUBLICATION_DB_NAME_G2, publisherConn);
                if ((null == publicationMonitor) || ((publicationMonitor.LoadProperties() == false)))
                {
                    throw new Exception(string.Format("The Publisher Name '{0}' was not defined correctly or the publication does not exist.", szMasterServerName_str));
                }

                // Returns a DataSet of subscription status rows. The columns are read below by
                // position 0 to 29; column 4 is not read.
                data = publicationMonitor.EnumSubscriptions2(Microsoft.SqlServer.Replication.SubscriptionResultOption.AllSubscriptions);
                i = 0;
                // Tables and rows are walked with explicit enumerators, each disposed in its own
                // finally, the same steps nested foreach loops perform.
                tableEnumerator = data.Tables.GetEnumerator();
                try
                {
                    while (tableEnumerator.MoveNext())
                    {
                        table = (System.Data.DataTable)tableEnumerator.Current;
                        rowEnumerator = table.Rows.GetEnumerator();
                        try
                        {
                            while (rowEnumerator.MoveNext())
                            {
                                row = (System.Data.DataRow)rowEnumerator.Current;


                                // When a single record is requested for a named slave, any row
                                // whose subscriber does not match that name (case-insensitive) is
                                // skipped without advancing i. The matching row then fills slot 0.
                                if (*elemcount == 1 && !string.IsNullOrEmpty(szSlaveServerName_str))
                                {
                                    // The subscriber column has to hold a string. A DBNull here
                                    // fails the cast, which returns -3.
                                    slave_str = (string)row[2];
                                    compareResult = string.Compare(szSlaveServerName_str, slave_str, true);   // ignore case sensitivity
                                    if (compareResult != 0)
                                    {
                                        continue;   // skip this element
                                    }
                                }

                                // Once i reaches *elemcount, rows that the filter above keeps are
                                // still counted but no longer stored. That makes i end up as the
                                // count of those rows (every row when no slave is named), which the
                                // check after the loops compares against. Example: elemcount 3
                                // with 5 rows fills slots 0..2 and leaves i = 5.
                                if (i >= *elemcount)
                                {
                                    i++;
                                    continue;   // skip this element
                                }


                                // Each cast unboxes the column value, so the stored type has to
                                // match exactly (int, string, float, DateTime, byte[]). Any other
                                // type throws and returns -3, even when earlier slots are already
                                // filled.
                                statusrecord[i].status = (int)row[0];
                                statusrecord[i].warning = (int)row[1];
                                statusrecord[i].subscriber = (string)row[2];
                                statusrecord[i].subscriber_db = (string)row[3];
                                statusrecord[i].publication = (string)row[5]; // publication
                                statusrecord[i].publication_type = (int)row[6];
                                statusrecord[i].subtype = (int)row[7];

                                // Only latency and last_distsync are checked for DBNull. When the
                                // column is null, that field of the record keeps whatever value
                                // the caller's array already held.
                                if (row[8] != null && row[8] != DBNull.Value)
                                {                                  
                                    statusrecord[i].latency = (int)row[8];  // timespan
                                }

                                statusrecord[i].latencythreshold = (int)row[9];

                                // The columns at indexes 10, 11, 16 to 22, 25, 28 and 29 are read
                                // only when publication_type is 2. For other types those fields of
                                // the record are left unchanged.
                                if (statusrecord[i].publication_type == 2)
                                {
                                    statusrecord[i].agentnotrunning = (int)row[10];
                                    statusrecord[i].agentnotrunningthreshold = (int)row[11];
                                }
                                statusrecord[i].timetoexpiration = (int)row[12];
                                statusrecord[i].expirationthreshold = (int)row[13];
                                if (row[14] != null && row[14] != DBNull.Value)
                                {
                                    statusrecord[i].last_distsync = (DateTime)row[14];
                                }

                                statusrecord[i].distribution_agentname = ((string)row[15]);

                                if (statusrecord[i].publication_type == 2)
                                {
                                    statusrecord[i].mergeagentname = (string)row[16];
                                    statusrecord[i].mergesubscriptionfriendlyname = (string)row[17];
                                    statusrecord[i].mergeagentlocation = (string)row[18];
                                    statusrecord[i].mergeconnectiontype = (int)row[19];
                                    statusrecord[i].mergePerformance = (int)row[20];
                                    // Unboxing needs column 21 to hold a single-precision float; a
                                    // double would fail the cast.
                                    statusrecord[i].mergerunspeed = (float)row[21];
                                    statusrecord[i].mergerunduration = (int)row[22];
                                }

                                statusrecord[i].monitorranking = (int)row[23];

                                // distributionagentjobid
                                statusrecord[i].distributionagentjobid = (byte[])row[24];

                                if (statusrecord[i].publication_type == 2)
                                {
                                    // mergeagentjobid
                                    statusrecord[i].mergeagentjobid = (byte[])row[25];
                                }

                                statusrecord[i].distributionagentid = (int)row[26];
                                statusrecord[i].distributionagentprofileid = (int)row[27];

                                if (statusrecord[i].publication_type == 2)
                                {
                                    statusrecord[i].mergeagentid = (int)row[28];
                                    statusrecord[i].mergeagentprofileid = (int)row[29];
                                }
                                // Counts a stored row. Together with the i++ on the skip path
                                // above, i ends up as the number of rows that passed the slave
                                // filter.
                                i++;
                            } // end while
                        }
                        finally
                        {
                            rowDisposable = rowEnumerator as System.IDisposable;
                            if (rowDisposable != null)
                                rowDisposable.Dispose();
                        }
                    } // end while
                }
                finally
                {
                    tableDisposable = tableEnumerator as System.IDisposable;
                    if (tableDisposable != null)
                        tableDisposable.Dispose();
                }


                // A count mismatch is reported only once. The first mismatch writes the real count
                // to *elemcount, sets Module1.countMismatchReported and throws (errorvalue -3). Later
                // mismatches only update the count. A matching count clears the flag, so the next
                // mismatch is reported again.
                if (i != *elemcount)
                {
                    // the case that there is discrepancy between the no. of replications in DB and actuall no. subscriptions
                    if (Module1.countMismatchReported == false)
                    {
                        // Keeps the requested count for the message before *elemcount is
                        // overwritten. Example: 3 requested and 5 found gives the message "(3) ...
                        // (5)", *elemcount 5, *errorvalue -3, and slots 0 to 2 still filled. With
                        // a slave name that matches no row, i is 0 and 1 was requested, so this
                        // path is taken too.
                        int returnElemCount = *elemcount;
                        *elemcount = i; // allow to return number of objects in the gui
                        Module1.countMismatchReported = true;
                        // This System.Exception is caught by the general handler, so the first
                        // mismatch returns -3 and the message, while the data already copied into
                        // statusrecord stays there.
                        throw new System.Exception(string.Format("No. of registered replication(s) in FenreVo DB ({0}) does not match the actual count af Subscriptions ({1}) to the Publication: 'sccoreTrans'", returnElemCount, i));
                    }
                    else
                    {
                        *elemcount = i;
                    }
                }
                else
                {
                    // A matching count re-arms the one-time mismatch report for later calls, and
                    // because Module1.countMismatchReported is a static field this affects calls
                    // from every instance.
                    Module1.countMismatchReported = false;
                    *elemcount = i; // allow to return number of objects in the gui
                }
            } // end try
            catch (System.ApplicationException applicationEx)
            {
                // ApplicationException is caught before the general Exception handler, which would
                // otherwise also match it, so a missing distribution database gets its own code,
                // -1.
                messagePrefix = "Application Exception from pelsaDexManaged::scManagedReplication::GetSubscriptionStatus() : ";
                exceptionMessageString = BuildExceptionString(applicationEx, messagePrefix);
                *errorvalue = -1;
            }
            catch (Microsoft.SqlServer.Management.Smo.SmoException smoEx)
            {
                messagePrefix = "SMO Exception from pelsaDexManaged::scManagedReplication::GetSubscriptionStatus() : ";
                exceptionMessageString = BuildExceptionString(smoEx, messagePrefix);
                *errorvalue = -2;
            }
            catch (Exception ex)
            {
                messagePrefix = "General Exception from pelsaDexManaged::scManagedReplication::GetSubscriptionStatus() : ";
                exceptionMessageString = BuildExceptionString(ex, messagePrefix);
                *errorvalue = -3;
            }
            finally
            {
                // Disconnect.
                if (publisherConn != null)
                {
                    // Closes the local connection; the shared publisherConn field is not touched
                    // by this method.
                    publisherConn.Disconnect();
                }
            }

            // Null means success, and *elemcount then holds the number of rows counted.
            return (exceptionMessageString);
        }  // end create -  GetSubscriptionStatus

        /// <summary>
        /// Null or empty input returns null, never an empty buffer. Otherwise the text is copied
        /// into a buffer from Module1.AllocateNativeBuffer, and the temporary HGlobal copy is freed
        /// before returning.
        /// </summary>
        public unsafe char* ConvertToUnmanagedString(string msg)
        {
            char* returnsz;
            char* szAux;
            ulong size;
            IntPtr pMsg;


            returnsz = null;
            szAux = null;

            if (string.IsNullOrEmpty(msg))
            {
                return null;
            }


            // StringToHGlobalUni makes a null-terminated UTF-16 copy of msg in unmanaged memory,
            // which serves as the source for the copy into the returned buffer.
            pMsg = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(msg);
            szAux = (char*)pMsg.ToPointer();

            // Size in bytes: two per character plus the terminator, then doubled. Example: "abc"
            // gives 3*2+2 = 8, then 16. Values above long.MaxValue are clamped to the maximum
            // instead of overflowing when doubled.
            size = ((Module1.wcslen(szAux) * 2) + 2);
            if (size <= long.MaxValue)
            {
                size = size * 2;
            }
            else
            {
                size = ulong.MaxValue;
            }
            // The buffer returned to the caller comes from Module1.AllocateNativeBuffer and is
            // separate from the HGlobal copy.
            returnsz = (char*)Module1.AllocateNativeBuffer((uint)size);

            Module1.wcscpy_s(returnsz, (Module1.wcslen(szAux) * 2), szAux);

            // The temporary copy is freed only after the copy into returnsz has finished, so the
            // returned pointer does not refer to freed memory.
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pMsg);

            return returnsz;
        }


        /////////////////////////////////////////////////////////////////////////////
        //
        // TestReplicationConnection
        //
        public unsafe string TestReplicationConnection([MarshalAs(UnmanagedType.U1)] bool bUseWindowsAuthenticationMaster, char* szDatabaseUIDMaster, char* szDatabasePWDMaster, char* szMasterServerName, [MarshalAs(UnmanagedType.U1)] bool bUseWindowsAuthenticationSlave, char* szSlaveServerName, char* szSlaveServerLogon, char* szSlaveServerPassword, int* errorvalue)
        {
            string messagePrefix = null;
            string szDatabaseUIDMaster_str = null;
            string szDatabasePWDMaster_str = null;
            string szMasterServerName_str = null;
            string szSlaveServerName_str = null;
            string szSlaveServerLogon_str = null;
            string szSlaveServerPassword_str = null;
            string exceptionMessageString = null;


            szSlaveServerName_str = null;
            szSlaveServerLogon_str = null;
            szSlaveServerPassword_str = null;

            // A null pointer gives an empty string, which is then used as the server name or login
            // for that connection.
            szDatabaseUIDMaster_str = new string(szDatabaseUIDMaster);
            szDatabasePWDMaster_str = new string(szDatabasePWDMaster);
            szMasterServerName_str = new string(szMasterServerName);
            szSlaveServerName_str = new string(szSlaveServerName);
            szSlaveServerLogon_str = new string(szSlaveServerLogon);
            szSlaveServerPassword_str = new string(szSlaveServerPassword);

            messagePrefix = null;

            *errorvalue = 0;
            try
            {
                // Each connection uses its own Windows or SQL authentication choice.
                publisherConn = new Microsoft.SqlServer.Management.Common.ServerConnection(szMasterServerName_str);
                if (null == publisherConn)
                {
                    throw new Exception(string.Format("Could not create Master Server Connection object"));
                }

                if (bUseWindowsAuthenticationMaster == true)
                {
                    publisherConn.LoginSecure = true;
                }
                else
                {
                    publisherConn.LoginSecure = false;
                    publisherConn.Login = szDatabaseUIDMaster_str;
                    publisherConn.Password = szDatabasePWDMaster_str;
                }

                // The master connection is opened first. If it fails, the slave connection is
                // never attempted, and the message describes the master failure.
                publisherConn.Connect();

                slaveServerConn = new Microsoft.SqlServer.Management.Common.ServerConnection(szSlaveServerName_str);
                if (null == slaveServerConn)
                {
                    throw new Exception(string.Format("Could not create Slave Server Connection object"));
                }

                if (bUseWindowsAuthenticationSlave == true)
                {
                    slaveServerConn.LoginSecure = true;
                }
                else
                {
                    slaveServerConn.LoginSecure = false;
                    slaveServerConn.Login = szSlaveServerLogon_str;
                    slaveServerConn.Password = szSlaveServerPassword_str;
                }

                // Success here means both servers accepted their logins; no statements are run on
                // either connection.
                slaveServerConn.Connect();
            }
            catch (Microsoft.SqlServer.Management.Smo.SmoException smoEx)
            {
                // -1 for SMO failures, -2 otherwise. A null return with 0 means both connected.
                messagePrefix = "SMO Exception from pelsaDexManaged::scManagedReplication::TestReplicationConnection() : ";
                exceptionMessageString = BuildExceptionString(smoEx, messagePrefix);
                *errorvalue = -1;
            }
            catch (System.Exception ex)
            {
                messagePrefix = "General Exception from pelsaDexManaged::scManagedReplication::TestReplicationConnection() : ";
                exceptionMessageString = BuildExceptionString(ex, messagePrefix);
                *errorvalue = -2;
            }
            finally
            {
                // Disconnect.
                if (slaveServerConn != null)
                {
                    // Both connections are closed whether or not the test succeeded; the slave
                    // connection is closed first.
                    slaveServerConn.Disconnect();
                }
                if (publisherConn != null)
                {
                    publisherConn.Disconnect();
                }
            }

            return (exceptionMessageString);
        }

        #region IDisposable Members

        /// <summary>
        /// Follows the standard dispose pattern: disposing is true when called from Dispose(), and
        /// managed cleanup runs only in that case.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ReleaseResources();
            }
        }


        /// <summary>
        /// SuppressFinalize is called after Dispose(true), so the garbage collector will not run a
        /// finalizer for this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

    }
}
