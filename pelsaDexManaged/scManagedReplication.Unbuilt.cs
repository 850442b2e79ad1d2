/*
 * Exposes SQL Server replication tasks to native callers. The tasks are removing a subscription,
 * running subscription cleanup, listing a publication's subscribers and reading subscription
 * monitor rows, and each uses the SMO and RMO management objects. Each public method turns its
 * NUL-terminated wide-character arguments into strings, opens its own connection, does its one
 * task and disconnects in a finally block. On failure a method returns an error message built by
 * BuildExceptionString and writes a negative code through a pointer; on success the delete,
 * cleanup and status methods return null. The connection and RMO fields are overwritten by every
 * call rather than kept between calls, and the static mismatch flag is shared by all instances.
 * ConvertToUnmanagedString copies a returned message into unmanaged memory that it does not free.
 */
using System;
using Microsoft.SqlServer.Management.Common;
using System.Runtime.InteropServices;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Replication;
using System.Data;

namespace pelsaDexManaged
{
	public class scManagedReplication : IDisposable
	{
		/// <summary>
		/// Shared by every instance in the process: GetSubscriptionStatus sets it when it throws a
		/// count-mismatch error and clears it when the counts match, so a run of mismatching calls
		/// raises that error only once.
		/// </summary>
		private static bool countMismatchReported;

		/// <summary>
		/// Set to 255 in the constructor; MAX_SERVER_NAME_LENGTH becomes 256, and the DSN, password
		/// and user-id sizes become 51 each.
		/// </summary>
		private int DBSERVERNAME_LENGTH;

		private int MAX_SERVER_NAME_LENGTH;

		private int MAX_DSN_LENGTH;

		private int MAX_PWD_LENGTH;

		private int MAX_UID_LENGTH;

		/// <summary>
		/// Appended to a database name to form a publication name, e.g. "sccore" gives
		/// "sccoreTrans".
		/// </summary>
		private string PUBLICATION_NAME_POSTFIX;

		/// <summary>
		/// The database in which GetSubscriptionList and the publication monitor look up the
		/// publication, whatever database name the caller passes.
		/// </summary>
		private string PUBLICATION_DB_NAME_G2;

		private string PUBLICATION_DB_NAME;

		/// <summary>
		/// Subscriber-side database that DeleteSubscription targets.
		/// </summary>
		private string SUBSCRIPTION_DB_NAME;

		private string SCHEMAOWNER;

		/// <summary>
		/// Tried second; GetSubscriptionStatus first probes OLD_DISTRIBUTIONDATABASENAME and uses
		/// this name only if that database cannot be loaded.
		/// </summary>
		private string DISTRIBUTIONDATABASENAME;

		private string OLD_DISTRIBUTIONDATABASENAME;

		/// <summary>
		/// Reassigned by DeleteSubscription, CleanupSubscription and GetSubscriptionList, and
		/// disconnected in each of their finally blocks.
		/// </summary>
		private ServerConnection publisherConn;

		/// <summary>
		/// Reassigned by CleanupSubscription, which uses it to run the cleanup procedure.
		/// </summary>
		private ServerConnection slaveServerConn;

		private ReplicationServer distributor;

		private ReplicationDatabase publicationDb;

		private TransPublication publication;

		private TransSubscription subscription;

		private DistributionDatabase distributionDB;

		private DistributionPublisher publisher;

		private PublisherMonitor publisherMonitor;

		private TransArticle article;

		private SnapshotGenerationAgent agent;

		/// <summary>
		/// Joins the prefix, the exception message and the messages of every nested inner exception,
		/// with no separators.
		/// </summary>
		private string BuildExceptionString(Exception ex, string msgStr)
		{
			string exceptionMessageString = null;
			Exception innerEx = null;
			exceptionMessageString = msgStr;
			exceptionMessageString = exceptionMessageString + ex.Message;
			innerEx = ex.InnerException;
			// Walks the InnerException chain to its end, e.g. prefix "P: " with messages "A",
			// inner "B" and innermost "C" gives "P: ABC".
			if (innerEx != null)
			{
				exceptionMessageString = exceptionMessageString + innerEx.Message;
				while (object.ReferenceEquals(innerEx.InnerException, null) != true)
				{
					exceptionMessageString = exceptionMessageString + innerEx.InnerException.Message;
					innerEx = innerEx.InnerException;
				}
			}
			return exceptionMessageString;
		}

		/// <summary>
		/// Same concatenation as the Exception overload; the SMO catch blocks pass an SmoException,
		/// so overload resolution picks this one.
		/// </summary>
		private string BuildExceptionString(SmoException ex, string msgStr)
		{
			string exceptionMessageString = null;
			Exception innerEx = null;
			exceptionMessageString = msgStr;
			exceptionMessageString = exceptionMessageString + ex.Message;
			innerEx = ex.InnerException;
			if (innerEx != null)
			{
				exceptionMessageString = exceptionMessageString + innerEx.Message;
				while (object.ReferenceEquals(innerEx.InnerException, null) != true)
				{
					exceptionMessageString = exceptionMessageString + innerEx.InnerException.Message;
					innerEx = innerEx.InnerException;
				}
			}
			return exceptionMessageString;
		}

		public scManagedReplication()
		{
			DBSERVERNAME_LENGTH = 255;
			MAX_SERVER_NAME_LENGTH = DBSERVERNAME_LENGTH + 1;
			MAX_DSN_LENGTH = 50 + 1;
			MAX_PWD_LENGTH = 50 + 1;
			MAX_UID_LENGTH = 50 + 1;
			PUBLICATION_NAME_POSTFIX = "Trans";
			PUBLICATION_DB_NAME_G2 = "sccore";
			// Evaluates to "sccoreTrans", the publication name passed to the publication monitor.
			PUBLICATION_DB_NAME = PUBLICATION_DB_NAME_G2 + PUBLICATION_NAME_POSTFIX;
			SUBSCRIPTION_DB_NAME = "sccore";
			SCHEMAOWNER = "dbo";
			OLD_DISTRIBUTIONDATABASENAME = "distribution";
			DISTRIBUTIONDATABASENAME = "SCDistribution";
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
		}

		/// <summary>
		/// Connects to the master server and removes the subscription identified by subscriber
		/// name, publication &lt;db&gt;Trans, subscriber database sccore and publication database
		/// &lt;db&gt;. It returns null with *error 0 on success; SMO failures give a message with
		/// *error -1, and any other failure gives *error -2, including a subscription that is not
		/// found.
		/// </summary>
		public unsafe string DeleteSubscription([MarshalAs(UnmanagedType.U1)] bool bUseWindowsAuthenticationMaster, char* szDatabaseUIDMaster, char* szDatabasePWDMaster, char* pwzDBName, char* szMasterServerName, char* szSubscriptionName, int* error)
		{
			string szDatabaseUIDMaster_str = null;
			szDatabaseUIDMaster_str = new string(szDatabaseUIDMaster);
			string szDatabasePWDMaster_str = null;
			szDatabasePWDMaster_str = new string(szDatabasePWDMaster);
			string m_pwzDBName = null;
			m_pwzDBName = new string(pwzDBName);
			string m_szMasterServerName = null;
			m_szMasterServerName = new string(szMasterServerName);
			string m_szSubscriptionName = null;
			m_szSubscriptionName = new string(szSubscriptionName);
			string szPubName = null;
			szPubName = m_pwzDBName + PUBLICATION_NAME_POSTFIX;
			string result = null;
			string messagePrefix = null;
			TransSubscription transSubscription = null;
			*error = 0;
			try
			{
				// GetSubscriptionList ends each name with "\n"; a newline is removed only if its
				// first occurrence is the last character, so "SRV1\n" becomes "SRV1" while
				// "A\nB\n" is kept as it is.
				int newlineIndex = m_szSubscriptionName.IndexOf("\n");
				int length = m_szSubscriptionName.Length;
				if (newlineIndex == length - 1)
				{
					m_szSubscriptionName = m_szSubscriptionName.Substring(0, length - 1);
				}
				publisherConn = new ServerConnection(m_szMasterServerName);
				if (publisherConn == null)
				{
					throw new Exception(string.Format("Could not create ServerConnection object"));
				}
				// Windows authentication ignores the UID and password strings; otherwise they
				// become the SQL login.
				if (bUseWindowsAuthenticationMaster)
				{
					publisherConn.LoginSecure = true;
				}
				else
				{
					publisherConn.LoginSecure = false;
					publisherConn.Login = szDatabaseUIDMaster_str;
					publisherConn.Password = szDatabasePWDMaster_str;
				}
				if (!publisherConn.IsOpen)
				{
					publisherConn.Connect();
				}
				transSubscription = new TransSubscription();
				if (transSubscription == null)
				{
					throw new Exception(string.Format("Could not create TransSubscription object"));
				}
				transSubscription.ConnectionContext = publisherConn;
				transSubscription.SubscriberName = m_szSubscriptionName;
				transSubscription.PublicationName = szPubName;
				transSubscription.SubscriptionDBName = SUBSCRIPTION_DB_NAME;
				transSubscription.DatabaseName = m_pwzDBName;
				// IsExistingObject loads the subscription from the server. If it is absent, a
				// general exception carrying every identifying name is thrown, which the caller
				// sees with *error -2.
				if (transSubscription.IsExistingObject)
				{
					transSubscription.Remove();
				}
				else
				{
					throw new Exception(string.Format("The subscription to {0} does not exist on {1} - m_szMasterServerName = {2} - m_szSubscriptionName = {3} - m_szPublicationName = {4} - SUBSCRIPTION_DB_NAME = {5} - m_szDBName = {6}", szPubName, m_szSubscriptionName, m_szMasterServerName, m_szSubscriptionName, szPubName, SUBSCRIPTION_DB_NAME, m_pwzDBName));
				}
			}
			catch (SmoException smoEx)
			{
				messagePrefix = "SMO Exception from pelsaDexManaged::scManagedReplication::DeleteSubscription() : ";
				result = BuildExceptionString(smoEx, messagePrefix);
				*error = -1;
			}
			catch (Exception ex)
			{
				messagePrefix = "General Exception from pelsaDexManaged::scManagedReplication::DeleteSubscription() : ";
				result = BuildExceptionString(ex, messagePrefix);
				*error = -2;
			}
			finally
			{
				// Runs on every path, so the connection is closed after success and after both
				// failure codes.
				if (publisherConn != null)
				{
					publisherConn.Disconnect();
				}
			}
			return result;
		}

		/// <summary>
		/// Opens a connection to szSubscriptionName, left at its default login settings, and reads
		/// that server's name as the publisher name. It then connects to szMasterServerName with
		/// the given credentials and runs sp_subscription_cleanup there in database sccore for
		/// database &lt;db&gt; and publication &lt;db&gt;Trans. The return value and *error codes
		/// follow the same scheme as DeleteSubscription.
		/// </summary>
		public unsafe string CleanupSubscription([MarshalAs(UnmanagedType.U1)] bool bUseWindowsAuthenticationMaster, char* szDatabaseUIDMaster, char* szDatabasePWDMaster, char* pwzDBName, char* szMasterServerName, char* szSubscriptionName, int* error)
		{
			string szDatabaseUIDMaster_str = null;
			szDatabaseUIDMaster_str = new string(szDatabaseUIDMaster);
			string szDatabasePWDMaster_str = null;
			szDatabasePWDMaster_str = new string(szDatabasePWDMaster);
			string m_pwzDBName = null;
			m_pwzDBName = new string(pwzDBName);
			string m_szMasterServerName = null;
			m_szMasterServerName = new string(szMasterServerName);
			string m_szSubscriptionName = null;
			m_szSubscriptionName = new string(szSubscriptionName);
			string szPubName = null;
			szPubName = m_pwzDBName + PUBLICATION_NAME_POSTFIX;
			string publisher_str = "";
			string result = null;
			Server server = null;
			string TSQLstring = null;
			string messagePrefix = null;
			Server slaveServer = null;
			*error = 0;
			try
			{
				publisherConn = new ServerConnection(m_szSubscriptionName);
				if (publisherConn == null)
				{
					throw new Exception(string.Format("Could not create Master Server Connection object"));
				}
				server = new Server(publisherConn);
				if (server == null)
				{
					throw new Exception(string.Format("Could not create Server object"));
				}
				// Forms NETNAME\INSTANCE, e.g. "HOST" with instance "SQL1" gives "HOST\SQL1"; a
				// default instance, whose InstanceName is empty, gives just "HOST".
				publisher_str = server.NetName;
				if (!string.IsNullOrEmpty(server.InstanceName))
				{
					publisher_str += "\\";
					publisher_str += server.InstanceName;
				}
				slaveServerConn = new ServerConnection(m_szMasterServerName);
				if (slaveServerConn == null)
				{
					throw new Exception(string.Format("Could not create Slave Server Connection object"));
				}
				if (bUseWindowsAuthenticationMaster)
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
				slaveServer = new Server(slaveServerConn);
				if (slaveServer == null)
				{
					throw new Exception(string.Format("Could not create Slave Server object"));
				}
				// Sent as its own batch on the same connection before the procedure call, so the
				// procedure runs with sccore as the current database.
				TSQLstring = "use sccore";
				slaveServer.ConnectionContext.ExecuteNonQuery(TSQLstring);
				// Single quotes in the server, database and publication names are doubled so each
				// name stays one string literal in the statement.
				TSQLstring = "exec sp_subscription_cleanup '" + (publisher_str ?? string.Empty).Replace("'", "''");
				// E.g. publisher HOST\SQL1 and database "sccore" give: exec
				// sp_subscription_cleanup 'HOST\SQL1', 'sccore', 'sccoreTrans'.
				TSQLstring += "', '" + m_pwzDBName.Replace("'", "''") + "', '" + szPubName.Replace("'", "''") + "'";
				slaveServer.ConnectionContext.ExecuteNonQuery(TSQLstring);
				TSQLstring = "go";
				slaveServer.ConnectionContext.ExecuteNonQuery(TSQLstring);
			}
			catch (SmoException smoEx)
			{
				messagePrefix = "SMO Exception from pelsaDexManaged::scManagedReplication::CleanupSubscription() : ";
				result = BuildExceptionString(smoEx, messagePrefix);
				*error = -1;
			}
			catch (Exception ex)
			{
				messagePrefix = "General Exception from pelsaDexManaged::scManagedReplication::CleanupSubscription() : ";
				result = BuildExceptionString(ex, messagePrefix);
				*error = -2;
			}
			finally
			{
				// Both connections are closed on every path, the master-side one first.
				if (slaveServerConn != null)
				{
					slaveServerConn.Disconnect();
				}
				if (publisherConn != null)
				{
					publisherConn.Disconnect();
				}
			}
			return result;
		}

		/// <summary>
		/// Connects to the master server, opens publication &lt;db&gt;Trans in database sccore and
		/// returns its subscriber names, each followed by "\n", with the count in *nListCount.
		/// Having no subscriptions, or no such publication, is reported as an error. Failures set
		/// both *pBufferLength and *nListCount to -1 for SMO errors or -2 for others;
		/// *pBufferLength is written only on failure.
		/// </summary>
		public unsafe string GetSubscriptionList([MarshalAs(UnmanagedType.U1)] bool bUseWindowsAuthentication, char* szDatabaseUID, char* szDatabasePWD, char* szMasterServerName, char* pwzDBName, int* pBufferLength, int* nListCount)
		{
			string szMasterServerName_str = null;
			szMasterServerName_str = new string(szMasterServerName);
			string szDatabaseUID_str = null;
			szDatabaseUID_str = new string(szDatabaseUID);
			string szDatabasePWD_str = null;
			szDatabasePWD_str = new string(szDatabasePWD);
			string m_pwzDBName = null;
			m_pwzDBName = new string(pwzDBName);
			string szPubName = null;
			szPubName = m_pwzDBName + PUBLICATION_NAME_POSTFIX;
			string result = null;
			string messagePrefix = null;
			*nListCount = 0;
			try
			{
				publisherConn = new ServerConnection(szMasterServerName_str);
				if (publisherConn == null)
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
				// Connects without the IsOpen check that DeleteSubscription makes.
				publisherConn.Connect();
				publication = new TransPublication();
				if (publication == null)
				{
					throw new Exception(string.Format("Could not create TransPublication object"));
				}
				publication.Name = szPubName;
				publication.DatabaseName = PUBLICATION_DB_NAME_G2;
				publication.ConnectionContext = publisherConn;
				if (publication.IsExistingObject)
				{
					// E.g. subscribers HOST\SQL1 and HOST2 give "HOST\\SQL1\nHOST2\n" with
					// *nListCount 2.
					foreach (TransSubscription transSubscription in publication.EnumSubscriptions())
					{
						string subscriberName;
						subscriberName = transSubscription.SubscriberName;
						// Backslashes in instance names are doubled in the output.
						subscriberName = subscriberName.Replace("\\", "\\\\");
						result = result + subscriberName;
						result = result + "\n";
						*nListCount = *nListCount + 1;
					}
				}
				// Zero subscribers throws, so the caller gets a message naming the publication and
				// server, and -2 codes, instead of a null list.
				if (*nListCount == 0)
				{
					throw new Exception(string.Format("GetSubscriptionList(): There are no subscriptions in the publication '{0}' on {1}.", szPubName, szMasterServerName_str));
				}
			}
			catch (SmoException smoEx)
			{
				messagePrefix = "SMO Exception from pelsaDexManaged::scManagedReplication::GetSubscriptionList() : ";
				result = BuildExceptionString(smoEx, messagePrefix);
				*pBufferLength = -1;
				*nListCount = -1;
			}
			catch (Exception ex)
			{
				messagePrefix = "General Exception from pelsaDexManaged::scManagedReplication::GetSubscriptionList() : ";
				result = BuildExceptionString(ex, messagePrefix);
				*pBufferLength = -2;
				*nListCount = -2;
			}
			finally
			{
				if (publisherConn != null)
				{
					publisherConn.Disconnect();
				}
			}
			return result;
		}

		/// <summary>
		/// Fills statusrecord from the distributor's monitor rows for publication sccoreTrans.
		/// *elemcount is the array capacity on entry and the number of matching rows on exit.
		/// *errorvalue is -1 when neither distribution database exists, -2 for SMO errors and -3
		/// for other failures, including the count-mismatch error.
		/// </summary>
		public unsafe string GetSubscriptionStatus([MarshalAs(UnmanagedType.U1)] bool bUseWindowsAuthenticationMaster, char* szDatabaseUIDMaster, char* szDatabasePWDMaster, char* szMasterServerName, char* szSlaveServerName, ref SSubscriptionStatusRecord2[] statusrecord, int* elemcount, int* errorvalue)
		{
			string szDatabaseUIDMaster_str = null;
			szDatabaseUIDMaster_str = new string(szDatabaseUIDMaster);
			string szDatabasePWDMaster_str = null;
			szDatabasePWDMaster_str = new string(szDatabasePWDMaster);
			string szMasterServerName_str = null;
			szMasterServerName_str = new string(szMasterServerName);
			string publisherServerName = null;
			string szSlaveServerName_str = null;
			szSlaveServerName_str = new string(szSlaveServerName);
			string result = null;
			string distDBName = "";
			ServerConnection serverConnection = null;
			PublicationMonitor publicationMonitor = null;
			Server server = null;
			string messagePrefix = null;
			DataSet dataSet = null;
			int i = 0;
			*errorvalue = 0;
			try
			{
				// Preconditions: a master server name, a capacity of at least 1, and a slave-name
				// filter only when the capacity is exactly 1.
				if (string.IsNullOrEmpty(szMasterServerName_str))
				{
					throw new Exception(string.Format("Master Server name is empty !"));
				}
				if (*elemcount <= 0)
				{
					throw new Exception(string.Format("Elemcount cannot be equal or less than 0."));
				}
				if (*elemcount > 1 && !string.IsNullOrEmpty(szSlaveServerName_str))
				{
					throw new Exception(string.Format("Elemcount cannot be greater than 1 and slave server name is not null ({0})", szMasterServerName_str));
				}
				serverConnection = new ServerConnection(szMasterServerName_str);
				if (serverConnection == null)
				{
					throw new Exception(string.Format("Could not create Server Connection object"));
				}
				if (bUseWindowsAuthenticationMaster == true)
				{
					serverConnection.LoginSecure = true;
				}
				else
				{
					serverConnection.LoginSecure = false;
					serverConnection.Login = szDatabaseUIDMaster_str;
					serverConnection.Password = szDatabasePWDMaster_str;
				}
				serverConnection.Connect();
				server = new Server(serverConnection);
				if (server == null)
				{
					throw new Exception(string.Format("Could not create Server object"));
				}
				// Publisher name is built as NETNAME\INSTANCE, the same way as in
				// CleanupSubscription, because the monitor looks rows up by publisher name.
				publisherServerName = server.NetName;
				if (!string.IsNullOrEmpty(server.InstanceName))
				{
					publisherServerName += "\\";
					publisherServerName += server.InstanceName;
				}
				// LoadProperties returns false when the database cannot be loaded, which drives
				// the fallback to the second name. Only the chosen name is kept; the field is
				// reset to null once probing succeeds.
				distributionDB = new DistributionDatabase(OLD_DISTRIBUTIONDATABASENAME, serverConnection);
				if (distributionDB == null)
				{
					throw new Exception(string.Format("Could not create DistributionDatabase object(%s)", OLD_DISTRIBUTIONDATABASENAME));
				}
				if (distributionDB.LoadProperties())
				{
					distDBName = OLD_DISTRIBUTIONDATABASENAME;
					distributionDB = null;
				}
				else
				{
					distributionDB = new DistributionDatabase(DISTRIBUTIONDATABASENAME, serverConnection);
					if (distributionDB == null)
					{
						throw new Exception(string.Format("Could not create DistributionDatabase object (%s)", DISTRIBUTIONDATABASENAME));
					}
					if (distributionDB.LoadProperties())
					{
						distDBName = DISTRIBUTIONDATABASENAME;
						distributionDB = null;
					}
					else
					{
						// Thrown as ApplicationException so this case alone maps to *errorvalue
						// -1.
						throw new ApplicationException(string.Format("The distribution database '{0}' or '{1}' does not exist.", OLD_DISTRIBUTIONDATABASENAME, DISTRIBUTIONDATABASENAME));
					}
				}
				// Arguments in order: publication name sccoreTrans, the distribution database
				// found above, the publisher name and publication database sccore.
				publicationMonitor = new PublicationMonitor(PUBLICATION_DB_NAME, distDBName, publisherServerName, PUBLICATION_DB_NAME_G2, serverConnection);
				if (publicationMonitor == null || !publicationMonitor.LoadProperties())
				{
					throw new Exception(string.Format("The Publisher Name '{0}' was not defined correctly or the publication does not exist.", szMasterServerName_str));
				}
				// Rows from all tables in the result are read by column position, so the column
				// order returned by EnumSubscriptions2 must match the indexes below.
				dataSet = publicationMonitor.EnumSubscriptions2(SubscriptionResultOption.AllSubscriptions);
				i = 0;
				foreach (DataTable dataTable in dataSet.Tables)
				{
					foreach (DataRow dataRow in dataTable.Rows)
					{
						// The filter compares column 2, the subscriber, with the slave name
						// ignoring case, and applies only when capacity is 1 and a slave name was
						// given.
						if (*elemcount == 1)
						{
							if (!string.IsNullOrEmpty(szSlaveServerName_str))
							{
								string subscriberName = (string)dataRow[2];
								if (string.Compare(szSlaveServerName_str, subscriberName, true) != 0)
								{
									continue;
								}
							}
						}
						// Once the caller's capacity is reached, rows that the filter above keeps are
						// still counted but not written, so the final count shows how many such rows
						// really exist even though the array holds at most *elemcount entries.
						if (i >= *elemcount)
						{
							i++;
							continue;
						}
						// Column 4 is not read. Columns 10, 11, 16-22, 25, 28 and 29 are read only
						// when publication_type is 2; otherwise those fields keep what the caller
						// put there.
						statusrecord[i].status = (int)dataRow[0];
						statusrecord[i].warning = (int)dataRow[1];
						statusrecord[i].subscriber = (string)dataRow[2];
						statusrecord[i].subscriber_db = (string)dataRow[3];
						statusrecord[i].publication = (string)dataRow[5];
						statusrecord[i].publication_type = (int)dataRow[6];
						statusrecord[i].subtype = (int)dataRow[7];
						// Only latency and last_distsync are checked for DBNull; a DBNull in any
						// other cast column throws InvalidCastException and ends with *errorvalue
						// -3.
						if (dataRow[8] != null && dataRow[8] != DBNull.Value)
						{
							statusrecord[i].latency = (int)dataRow[8];
						}
						statusrecord[i].latencythreshold = (int)dataRow[9];
						if (statusrecord[i].publication_type == 2)
						{
							statusrecord[i].agentnotrunning = (int)dataRow[10];
							statusrecord[i].agentnotrunningthreshold = (int)dataRow[11];
						}
						statusrecord[i].timetoexpiration = (int)dataRow[12];
						statusrecord[i].expirationthreshold = (int)dataRow[13];
						if (dataRow[14] != null && dataRow[14] != DBNull.Value)
						{
							statusrecord[i].last_distsync = (DateTime)dataRow[14];
						}
						statusrecord[i].distribution_agentname = (string)dataRow[15];
						if (statusrecord[i].publication_type == 2)
						{
							statusrecord[i].mergeagentname = (string)dataRow[16];
							statusrecord[i].mergesubscriptionfriendlyname = (string)dataRow[17];
							statusrecord[i].mergeagentlocation = (string)dataRow[18];
							statusrecord[i].mergeconnectiontype = (int)dataRow[19];
							statusrecord[i].mergePerformance = (int)dataRow[20];
							statusrecord[i].mergerunspeed = (float)dataRow[21];
							statusrecord[i].mergerunduration = (int)dataRow[22];
						}
						statusrecord[i].monitorranking = (int)dataRow[23];
						statusrecord[i].distributionagentjobid = (byte[])dataRow[24];
						if (statusrecord[i].publication_type == 2)
						{
							statusrecord[i].mergeagentjobid = (byte[])dataRow[25];
						}
						statusrecord[i].distributionagentid = (int)dataRow[26];
						statusrecord[i].distributionagentprofileid = (int)dataRow[27];
						if (statusrecord[i].publication_type == 2)
						{
							statusrecord[i].mergeagentid = (int)dataRow[28];
							statusrecord[i].mergeagentprofileid = (int)dataRow[29];
						}
						i++;
					}
				}
				// E.g. capacity 3 with 2 matching rows: the first such call sets *elemcount to 2,
				// sets the flag and throws, giving *errorvalue -3. Later mismatching calls only
				// set *elemcount and return null, and a call whose counts match clears the flag.
				if (i != *elemcount)
				{
					if (!countMismatchReported)
					{
						int returnElemCount = *elemcount;
						*elemcount = i;
						countMismatchReported = true;
						throw new Exception(string.Format("No. of registered replication(s) in FenreVo DB ({0}) does not match the actual count af Subscriptions ({1}) to the Publication: 'sccoreTrans'", returnElemCount, i));
					}
					*elemcount = i;
				}
				else
				{
					countMismatchReported = false;
					*elemcount = i;
				}
			}
			catch (ApplicationException applicationEx)
			{
				messagePrefix = "Application Exception from pelsaDexManaged::scManagedReplication::GetSubscriptionStatus() : ";
				result = BuildExceptionString(applicationEx, messagePrefix);
				*errorvalue = -1;
			}
			catch (SmoException smoEx)
			{
				messagePrefix = "SMO Exception from pelsaDexManaged::scManagedReplication::GetSubscriptionStatus() : ";
				result = BuildExceptionString(smoEx, messagePrefix);
				*errorvalue = -2;
			}
			catch (Exception ex)
			{
				messagePrefix = "General Exception from pelsaDexManaged::scManagedReplication::GetSubscriptionStatus() : ";
				result = BuildExceptionString(ex, messagePrefix);
				*errorvalue = -3;
			}
			finally
			{
				if (serverConnection != null)
				{
					serverConnection.Disconnect();
				}
			}
			// Null unless a catch block stored an error message.
			return result;
		}

		/// <summary>
		/// Returns null for a null or empty message; otherwise returns a new HGlobal block holding
		/// the message and its terminating NUL.
		/// </summary>
		public unsafe char* ConvertToUnmanagedString(string msg)
		{
			char* ptr = null;
			uint bufferSize = 0u;
			char* result;
			if (string.IsNullOrEmpty(msg))
			{
				result = null;
			}
			else
			{
				// Temporary unmanaged copy, used only to measure the length and freed once it has
				// been copied.
				IntPtr pMsg = Marshal.StringToHGlobalUni(msg);
				char* uniString = (char*)pMsg.ToPointer();
				uint stringLength = 0u;
				while (uniString[stringLength] != '\0')
				{
					stringLength++;
				}
				// Bytes for the characters plus the terminator, e.g. "abc" gives 3*2+2 = 8; the
				// request is twice that, 16 bytes.
				bufferSize = stringLength * 2u + 2u;
				uint requestSize;
				// Doubling stays within uint range because bufferSize is at most int.MaxValue
				// here; larger sizes request uint.MaxValue instead.
				if (bufferSize <= int.MaxValue)
				{
					requestSize = bufferSize * 2u;
				}
				else
				{
					requestSize = uint.MaxValue;
				}
				ptr = (char*)Marshal.AllocHGlobal(new IntPtr(requestSize)).ToPointer();
				// Runs to stringLength inclusive so the terminating NUL is copied too, e.g. 4
				// chars for "abc".
				for (uint i = 0u; i <= stringLength; i++)
				{
					ptr[i] = uniString[i];
				}
				Marshal.FreeHGlobal(pMsg);
				result = ptr;
			}
			return result;
		}

		public unsafe string TestReplicationConnection([MarshalAs(UnmanagedType.U1)] bool bUseWindowsAuthenticationMaster, char* szDatabaseUIDMaster, char* szDatabasePWDMaster, char* szMasterServerName, [MarshalAs(UnmanagedType.U1)] bool bUseWindowsAuthenticationSlave, char* szSlaveServerName, char* szSlaveServerLogon, char* szSlaveServerPassword, int* errorvalue)
		{
			string szDatabaseUIDMaster_str = null;
			szDatabaseUIDMaster_str = new string(szDatabaseUIDMaster);
			string szDatabasePWDMaster_str = null;
			szDatabasePWDMaster_str = new string(szDatabasePWDMaster);
			string szMasterServerName_str = null;
			szMasterServerName_str = new string(szMasterServerName);
			string szSlaveServerName_str = null;
			szSlaveServerName_str = new string(szSlaveServerName);
			string szSlaveServerLogon_str = null;
			szSlaveServerLogon_str = new string(szSlaveServerName);
			string szSlaveServerPassword_str = null;
			szSlaveServerPassword_str = new string(szSlaveServerPassword);
			return null;
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				ReleaseResources();
			}
		}

		/// <summary>
		/// Usual IDisposable pattern: Dispose(true) then SuppressFinalize. The connections opened
		/// by the public methods are closed in their own finally blocks, not here.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
