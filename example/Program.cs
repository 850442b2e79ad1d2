// Does the native side's part (pelsaDexUnManaged::CSCReplication): passes wide strings and int
// pointers to Module1's entry points and prints what they return.
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Command-line driver that maps a verb and its arguments onto one Module1 entry point, prints the
/// returned wide string (or null) and the count or error written back. Each argument is copied into
/// an unmanaged wide string, and count and code go in as int pointers. A missing or empty login
/// selects Windows authentication. A bad verb or argument count prints Usage and exits with 2.
/// </summary>
internal static unsafe class Program
{
    private const string Usage = "usage: list <publisher> <db> | delete <publisher> <db> <subscriber> | cleanup <subscriber-server> <db> <publisher-server> | status <publisher> <count> [<subscriber>] | test <master> <slave> [<login> <password> [<slave-login> <slave-password>]]; a trailing <login> <password> means SQL authentication";

    private static char* Wide(string text)
    {
        return (char*)Marshal.StringToHGlobalUni(text);
    }

    private static string Text(char* text)
    {
        return text == null ? "null" : "\"" + new string(text) + "\"";
    }

    private static int Main(string[] args)
    {
        pelsaDexUnManaged.CSCReplication replication = default;
        int n = args.Length;
        // A login and password at args[at] and args[at + 1] mean SQL authentication; none, or an
        // empty login, Windows authentication.
        bool Windows(int at) => n < at + 2 || args[at] == "";
        // An index past the end gives an empty wide string, so the entry points always get a
        // non-null pointer, even in the login and password slots under Windows authentication.
        char* Arg(int at) => Wide(at < n ? args[at] : "");
        int count = 0, code = 0;
        switch (n > 0 ? args[0] : "")
        {
            // For example, list PUB sccore sa secret has n = 5, so Windows(3) is false and args[3]
            // and args[4] are the login. The publisher and database follow them.
            case "list" when n == 3 || n == 5:
                int length = 0;
                Console.WriteLine("returned: " + Text(Module1.GetSubscriptionListNative(&replication, Windows(3), Arg(3), Arg(4), Arg(1), Arg(2), &length, &count)));
                Console.WriteLine("count: " + count);
                return 0;
            case "delete" when n == 4 || n == 6:
                // The order passed is database, publisher, subscriber, so args[2] goes ahead of
                // args[1].
                Console.WriteLine("returned: " + Text(Module1.DeleteSubscriptionNative(&replication, Windows(4), Arg(4), Arg(5), Arg(2), Arg(1), Arg(3), &code)));
                Console.WriteLine("error: " + code);
                return 0;
            case "cleanup" when n == 4 || n == 6:
                Console.WriteLine("returned: " + Text(Module1.CleanupSubscriptionNative(&replication, Windows(4), Arg(4), Arg(5), Arg(2), Arg(1), Arg(3), &code)));
                Console.WriteLine("error: " + code);
                return 0;
            case "status" when n >= 3 && n <= 6 && int.TryParse(args[2], out count):
                // An odd number of arguments after the count starts with the subscriber.
                int login = n % 2 == 0 ? 4 : 3;
                // A negative count would make stackalloc throw, so the buffer size is clamped to
                // zero while count itself is still passed in.
                int capacity = Math.Max(count, 0);
                _statusRecord* records = stackalloc _statusRecord[capacity];
                // status PUB 2 SUB1 has n = 4: login is 4, Windows(4) is true and args[3] is the
                // subscriber. status PUB 2 sa secret has n = 5: login is 3 and the subscriber is
                // empty.
                Console.WriteLine("returned: " + Text(Module1.GetSubscriptionStatusNative(&replication, Windows(login), Arg(login), Arg(login + 1), Arg(1), Wide(login == 4 ? args[3] : ""), records, &count, &code)));
                Console.WriteLine("count: " + count + ", error: " + code);
                // The count written back can exceed the buffer, so reading stops at capacity.
                for (int i = 0; code == 0 && i < Math.Min(count, capacity); i++)
                {
                    Console.WriteLine("{0}: status {1}, warning {2}, latency {3}", new string(records[i].subscriber), records[i].status, records[i].warning, records[i].latency);
                }
                return 0;
            // The master login sits at 3 and 4 and the slave login at 5 and 6, and each pair picks
            // its own authentication.
            case "test" when n == 3 || n == 5 || n == 7:
                Console.WriteLine("returned: " + Text(Module1.TestReplicationConnectionNative(&replication, Windows(3), Arg(3), Arg(4), Arg(1), Windows(5), Arg(2), Arg(5), Arg(6), &code)));
                Console.WriteLine("error: " + code);
                return 0;
            default:
                Console.WriteLine(Usage);
                return 2;
        }
    }
}
