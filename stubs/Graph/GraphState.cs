// Stand-in for Microsoft Graph (external connections endpoints), used only for local runs and tests.
// The in-memory state it keeps; tests read it to see what reached "Graph".
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace GraphStandIn;

public sealed record AclEntry(string Type, string Value, string AccessType)
{
    public override string ToString() => $"{AccessType} {Type}:{Value}";
}

public sealed record StoredActivity(string ItemId, JsonObject Body);

public sealed class StoredItem
{
    public string Id { get; init; }
    public IReadOnlyList<AclEntry> Acl { get; init; }
    public JsonObject Properties { get; init; }
    public string ContentType { get; init; }
    public string ContentValue { get; init; }
    /// <summary>The item exactly as it was sent.</summary>
    public JsonObject Body { get; init; }
}

public sealed class StoredGroup
{
    internal readonly ConcurrentDictionary<string, JsonObject> members = new(StringComparer.OrdinalIgnoreCase);
    public string Id { get; init; }
    public JsonObject Body { get; init; }
    /// <summary>Members (identities with id and type) by id.</summary>
    public IReadOnlyDictionary<string, JsonObject> Members => members;
}

public sealed class SchemaOperation
{
    public string Id { get; init; }
    public JsonObject Schema { get; init; }
    /// <summary>Why Graph rejects the schema; null when it is valid.</summary>
    public string Error { get; init; }
    /// <summary>inprogress, completed or failed.</summary>
    public string Status { get; internal set; } = "inprogress";
    internal int Reads, InProgressReads;
}

public sealed class StoredConnection
{
    internal readonly ConcurrentDictionary<string, StoredItem> items = new();
    internal readonly ConcurrentDictionary<string, StoredGroup> groups = new(StringComparer.OrdinalIgnoreCase);
    internal readonly ConcurrentDictionary<string, SchemaOperation> operations = new();
    internal readonly ConcurrentQueue<StoredActivity> activities = new();
    public string Id { get; init; }
    public string Name { get; init; }
    public string Description { get; init; }
    /// <summary>The registered schema; null while none is.</summary>
    public JsonObject Schema { get; internal set; }
    public string State => Schema == null ? "draft" : "ready";
    public IReadOnlyDictionary<string, StoredItem> Items => items;
    public IReadOnlyDictionary<string, StoredGroup> Groups => groups;
    public IReadOnlyDictionary<string, SchemaOperation> Operations => operations;
    public IReadOnlyCollection<StoredActivity> Activities => activities;
}

public sealed class GraphState
{
    internal readonly ConcurrentDictionary<string, StoredConnection> connections = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentQueue<string> changes = new();

    public GraphState(IEnumerable<JsonObject> users) => Users = users.ToList();

    public IReadOnlyDictionary<string, StoredConnection> Connections => connections;
    /// <summary>The directory loaded from the users file (objects with id, userPrincipalName, mail).</summary>
    public IReadOnlyList<JsonObject> Users { get; }
    /// <summary>One line for each change applied, in order (the same lines go to the console).</summary>
    public IReadOnlyCollection<string> Changes => changes;
    /// <summary>How many reads of a new schema operation answer "inprogress" before it finishes. Graph-like
    /// default 1; 0 lets GraphService's poll (which waits 5 seconds between reads) finish at its first read.</summary>
    public int InProgressReads { get; set; } = 1;

    private readonly ConcurrentQueue<(int Status, string RetryAfter)> faults = new();

    /// <summary>Answers the next requests, whatever they ask, with this status (429 or 503) and Retry-After value
    /// (seconds or an HTTP date; null sends none), as Graph does when it throttles or is unavailable.</summary>
    public void FailNext(int status, string retryAfter = null, int times = 1)
    {
        for (var i = 0; i < times; i++) faults.Enqueue((status, retryAfter));
    }

    /// <summary>How many requests were answered with a fault from FailNext.</summary>
    public int FaultsServed => faultsServed;
    private int faultsServed;

    internal bool TryTakeFault(out (int Status, string RetryAfter) fault)
    {
        if (!faults.TryDequeue(out fault)) return false;
        Interlocked.Increment(ref faultsServed);
        return true;
    }

    /// <summary>Forgets all connections, logged changes and pending faults (the directory stays).</summary>
    public void Reset() { lock (this) { connections.Clear(); changes.Clear(); faults.Clear(); faultsServed = 0; } }

    public JsonObject FindUser(string key) => Users.FirstOrDefault(u => new[] { "id", "userPrincipalName", "mail" }
        .Any(k => u[k] is JsonValue v && v.TryGetValue<string>(out var s) && string.Equals(s, key, StringComparison.OrdinalIgnoreCase)));

    internal void Log(string line)
    {
        changes.Enqueue(line);
        Console.WriteLine("[graph] " + line);
    }
}
