/*
 * Holds one subscription's status values as public mutable fields with no logic or validation, so
 * whoever fills an instance sets every value and any unset field keeps its type's default.
 */
using System;


public class SSubscriptionStatusRecord2
{
	public int status;

	public int warning;

	public string subscriber;

	public string subscriber_db;

	public string publisher_db;

	public string publication;

	public int publication_type;

	public int subtype;

	public int latency;

	public int latencythreshold;

	public int agentnotrunning;

	public int agentnotrunningthreshold;

	public int timetoexpiration;

	public int expirationthreshold;

	/// <summary>
	/// Left unset, this holds DateTime's default value rather than null.
	/// </summary>
	public DateTime last_distsync;

	public string distribution_agentname;

	public string mergeagentname;

	public string mergesubscriptionfriendlyname;

	public string mergeagentlocation;

	public int mergeconnectiontype;

	public int mergePerformance;

	public float mergerunspeed;

	public int mergerunduration;

	public int monitorranking;

	/// <summary>
	/// Both job id arrays stay null until assigned, and the class never copies them or checks their
	/// length.
	/// </summary>
	public byte[] distributionagentjobid;

	public byte[] mergeagentjobid;

	public int distributionagentid;

	public int distributionagentprofileid;

	public int mergeagentid;

	public int mergeagentprofileid;
}
