namespace pelsaDexUnManaged {
    /// <summary>
    /// The native side's replication object, passed to every Module1 entry point. It carries no
    /// managed state, so the managed side sees it as an empty struct.
    /// </summary>
    public struct CSCReplication {}
}

/// <summary>
/// One native status record as GetSubscriptionStatusNative writes it: the subscriber name (a wide
/// string from AllocateNativeBuffer), then the status, warning and latency.
/// </summary>
public unsafe struct _statusRecord {
    public char* subscriber;
    public int status;
    public int warning;
    public int latency;
}
