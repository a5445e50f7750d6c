// Stand-in for Microsoft Graph (external connections endpoints), used only for local runs and tests.
// Routes each request (also each request of a JSON batch) to a handler working on GraphState.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GraphStandIn;

public sealed record Reply(int Status, JsonNode Body = null, string Location = null);

public sealed class GraphApi(GraphState s)
{
    static Reply Error(int status, string code, string message) =>
        new(status, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });
    static Reply NotFound(string what) => Error(404, "ItemNotFound", $"{what} was not found.");
    static Reply Bad(string message) => Error(400, "BadRequest", message);
    static string Str(JsonNode n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : n?.ToJsonString();
    static bool Flag(JsonNode n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    static string Clip(string t, int n = 60) => t == null ? "null" : t.Length <= n ? t : t[..n] + "…";

    /// <summary>Handles one request. url is a path like "/beta/external/connections" (the version may be
    /// left out only inside a batch, where defaultVersion applies); host is like "http://127.0.0.1:5000".</summary>
    public Reply Handle(string method, string url, JsonNode body, string prefer, string host, string defaultVersion = null)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var abs) && abs.Scheme.StartsWith("http")) url = abs.PathAndQuery;
        var seg = url.Split('?')[0].Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        var version = defaultVersion;
        if (seg.Length > 0 && seg[0] is "beta" or "v1.0") { version = seg[0]; seg = seg[1..]; }
        if (version == null) return Bad("Invalid version: the path must start with /beta or /v1.0.");
        method = method?.ToUpperInvariant();
        lock (s) return Route(method, seg, body, prefer, host, version);
    }

    Reply Route(string method, string[] seg, JsonNode body, string prefer, string host, string version)
    {
        switch (method, seg)
        {
            case ("POST", ["$batch"]): return Batch(body, host, version);
            case ("GET", ["users", var key]):
                var user = s.FindUser(key);
                return user == null
                    ? Error(404, "Request_ResourceNotFound", $"Resource '{key}' does not exist or one of its queried reference-property objects are not present.")
                    : new(200, user.DeepClone());
            case ("GET", ["external", "connections"]):
                return new(200, new JsonObject { ["value"] = new JsonArray(s.connections.Values.OrderBy(c => c.Id).Select(c => (JsonNode)ConnectionJson(c, version)).ToArray()) });
            case ("POST", ["external", "connections"]): return CreateConnection(body as JsonObject, version);
            case (_, ["external", "connections", var cid, .. var rest]):
                return s.connections.TryGetValue(cid, out var c) ? OnConnection(method, c, rest, body, prefer, host, version) : NotFound($"Connection '{cid}'");
        }
        return Bad($"Unsupported request: {method} /{version}/{string.Join('/', seg)}");
    }

    Reply OnConnection(string method, StoredConnection c, string[] rest, JsonNode body, string prefer, string host, string version) => (method, rest) switch
    {
        ("GET", []) => new(200, ConnectionJson(c, version)),
        ("DELETE", []) => DeleteConnection(c),
        ("GET", ["schema"]) => c.Schema == null ? NotFound($"Schema of connection '{c.Id}'") : new(200, c.Schema.DeepClone()),
        ("POST" or "PATCH", ["schema"]) => RegisterSchema(c, body as JsonObject, prefer, host, version),
        ("GET", ["operations", var op]) => Operation(c, op),
        ("PUT", ["items", var id]) => PutItem(c, id, body as JsonObject),
        ("DELETE", ["items", var id]) => DeleteItem(c, id),
        ("POST", ["items", var id, "activities"]) => AddActivity(c, id, body as JsonObject),
        ("POST", ["groups"]) => CreateGroup(c, body as JsonObject),
        ("GET", ["groups", var g]) => c.groups.TryGetValue(g, out var group) ? new(200, group.Body.DeepClone()) : NotFound($"Group '{g}'"),
        ("DELETE", ["groups", var g]) => DeleteGroup(c, g),
        ("POST", ["groups", var g, "members"]) => AddMember(c, g, body as JsonObject),
        ("DELETE", ["groups", var g, "members", var m]) => RemoveMember(c, g, m),
        _ => Bad($"Unsupported request: {method} /{version}/external/connections/{c.Id}/{string.Join('/', rest)}"),
    };

    static JsonObject ConnectionJson(StoredConnection c, string version)
    {
        var json = new JsonObject { ["id"] = c.Id, ["name"] = c.Name, ["description"] = c.Description, ["state"] = c.State };
        if (version == "beta") json["ingestedItemsCount"] = c.Items.Count;
        return json;
    }

    Reply CreateConnection(JsonObject body, string version)
    {
        var id = Str(body?["id"]);
        if (id == null || !Regex.IsMatch(id, "^[A-Za-z0-9]{3,32}$")) return Bad($"The connection id '{id}' must be 3 to 32 letters or digits.");
        if (string.IsNullOrWhiteSpace(Str(body["name"]))) return Bad("The connection needs a name.");
        if (s.connections.ContainsKey(id)) return Error(409, "NameAlreadyExists", $"A connection with id '{id}' already exists.");
        var c = new StoredConnection { Id = id, Name = Str(body["name"]), Description = Str(body["description"]) };
        s.connections[id] = c;
        s.Log($"connection created {id} name=\"{c.Name}\"");
        return new(201, ConnectionJson(c, version));
    }

    Reply DeleteConnection(StoredConnection c)
    {
        s.connections.TryRemove(c.Id, out _);
        s.Log($"connection deleted {c.Id} (with {c.Items.Count} items, {c.Groups.Count} groups, schema {(c.Schema == null ? "none" : "registered")})");
        return new(204);
    }

    /// <summary>The Graph rule a schema breaks, or null.</summary>
    static string SchemaError(JsonObject schema)
    {
        if (schema?["properties"] is not JsonArray props || props.Count == 0) return "The schema has no properties.";
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in props.OfType<JsonObject>())
        {
            var name = Str(p["name"]);
            if (string.IsNullOrEmpty(name)) return "A property has no name.";
            if (!names.Add(name)) return $"The property name '{name}' is used more than once.";
            if (Flag(p["isSearchable"]) && Flag(p["isRefinable"])) return $"The property '{name}' cannot be both searchable and refinable.";
            foreach (var label in (p["labels"] as JsonArray ?? []).Select(Str))
                if (!labels.TryAdd(label, name)) return $"The label '{label}' is on both '{labels[label]}' and '{name}'.";
        }
        return null;
    }

    /// <summary>With "Prefer: respond-async" answers 202 and an operation to poll; without it, registers at once.</summary>
    Reply RegisterSchema(StoredConnection c, JsonObject schema, string prefer, string host, string version)
    {
        var op = new SchemaOperation { Id = Guid.NewGuid().ToString("N"), Schema = (JsonObject)schema?.DeepClone(), Error = SchemaError(schema), InProgressReads = s.InProgressReads };
        c.operations[op.Id] = op;
        if (prefer?.Contains("respond-async", StringComparison.OrdinalIgnoreCase) == true)
            return new(202, Location: $"{host}/{version}/external/connections/{Uri.EscapeDataString(c.Id)}/operations/{op.Id}");
        Finish(c, op);
        return op.Error == null ? new(200, c.Schema.DeepClone()) : Error(400, "InvalidRequest", op.Error);
    }

    void Finish(StoredConnection c, SchemaOperation op)
    {
        op.Status = op.Error == null ? "completed" : "failed";
        if (op.Error == null) c.Schema = op.Schema;
        var props = (op.Schema?["properties"] as JsonArray ?? []).Select(p => Str(p?["name"]));
        s.Log(op.Error == null ? $"schema registered {c.Id}: {string.Join(", ", props)}" : $"schema rejected {c.Id}: {op.Error}");
    }

    /// <summary>An operation answers inprogress for its first InProgressReads reads, then applies the schema (or fails).</summary>
    Reply Operation(StoredConnection c, string id)
    {
        if (!c.operations.TryGetValue(id, out var op)) return NotFound($"Operation '{id}'");
        // An operation here stays inprogress for a fixed number of status reads, taken from the
        // state's InProgressReads when the operation was created, and finishes on the read after
        // that. Graph, by contrast, finishes schema operations in its own time, however often they
        // are polled.
        if (op.Status == "inprogress" && op.Reads++ >= op.InProgressReads) Finish(c, op);
        var json = new JsonObject { ["id"] = op.Id, ["status"] = op.Status };
        if (op.Status == "failed") json["error"] = new JsonObject { ["code"] = "InvalidRequest", ["message"] = op.Error };
        return new(200, json);
    }

    Reply PutItem(StoredConnection c, string id, JsonObject body)
    {
        if (c.Schema == null) return Error(409, "InvalidRequest", $"Connection '{c.Id}' has no registered schema (state: {c.State}).");
        if (body == null) return Bad("The item has no body.");
        var props = body["properties"] as JsonObject ?? [];
        var known = (c.Schema["properties"] as JsonArray ?? []).Select(p => Str(p?["name"])).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unknown = props.Select(p => p.Key).Where(k => !k.Contains('@') && !known.Contains(k)).ToList();
        if (unknown.Count > 0) return Bad($"Properties not in the schema: {string.Join(", ", unknown)}.");
        var acl = (body["acl"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(a => new AclEntry(Str(a["type"]), Str(a["value"]), Str(a["accessType"]))).ToList();
        if (acl.Count == 0) return Bad("The item needs at least one acl entry.");
        var item = new StoredItem
        {
            Id = id, Acl = acl, Body = (JsonObject)body.DeepClone(), Properties = (JsonObject)props.DeepClone(),
            ContentType = Str(body["content"]?["type"]), ContentValue = Str(body["content"]?["value"]),
        };
        c.items[id] = item;
        s.Log($"item upserted {c.Id}/{id} acl=[{string.Join(", ", acl)}] properties={{{string.Join(", ", props.Select(p => $"{p.Key}={Clip(Str(p.Value))}"))}}} "
            + $"content={(item.ContentValue == null ? "none" : $"{item.ContentType} {item.ContentValue.Length} chars \"{Clip(item.ContentValue, 40)}\"")}");
        return new(200, body.DeepClone());
    }

    Reply DeleteItem(StoredConnection c, string id)
    {
        if (!c.items.TryRemove(id, out _)) return NotFound($"Item '{id}'");
        s.Log($"item deleted {c.Id}/{id}");
        return new(204);
    }

    Reply AddActivity(StoredConnection c, string id, JsonObject body)
    {
        if (!c.items.ContainsKey(id)) return NotFound($"Item '{id}'");
        if (body == null) return Bad("The activity has no body.");
        c.activities.Enqueue(new StoredActivity(id, (JsonObject)body.DeepClone()));
        s.Log($"activity {c.Id}/{id} type={Str(body["type"])} by={Str(body["performedBy"]?["id"])} at={Str(body["startDateTime"])}");
        return new(201, body.DeepClone());
    }

    Reply CreateGroup(StoredConnection c, JsonObject body)
    {
        var id = Str(body?["id"]);
        if (string.IsNullOrEmpty(id)) return Bad("The group needs an id.");
        if (c.groups.ContainsKey(id)) return Error(409, "NameAlreadyExists", $"Group '{id}' already exists.");
        c.groups[id] = new StoredGroup { Id = id, Body = (JsonObject)body.DeepClone() };
        s.Log($"group created {c.Id}/{id} name=\"{Str(body["displayName"])}\"");
        return new(201, body.DeepClone());
    }

    Reply DeleteGroup(StoredConnection c, string id)
    {
        if (!c.groups.TryRemove(id, out _)) return NotFound($"Group '{id}'");
        s.Log($"group deleted {c.Id}/{id}");
        return new(204);
    }

    Reply AddMember(StoredConnection c, string g, JsonObject body)
    {
        if (!c.groups.TryGetValue(g, out var group)) return NotFound($"Group '{g}'");
        var id = Str(body?["id"]);
        if (string.IsNullOrEmpty(id) || Str(body["type"]) is not ("user" or "group" or "externalGroup")) return Bad("A member needs an id and a type of user, group or externalGroup.");
        if (!group.members.TryAdd(id, (JsonObject)body.DeepClone())) return Error(409, "NameAlreadyExists", $"'{id}' is already a member of group '{g}'.");
        s.Log($"member added {c.Id}/{g} {Str(body["type"])}:{id}");
        return new(201, body.DeepClone());
    }

    Reply RemoveMember(StoredConnection c, string g, string id)
    {
        if (!c.groups.TryGetValue(g, out var group)) return NotFound($"Group '{g}'");
        if (!group.members.TryRemove(id, out _)) return NotFound($"Member '{id}' of group '{g}'");
        s.Log($"member removed {c.Id}/{g} {id}");
        return new(204);
    }

    /// <summary>JSON batching: each request goes through Route like a request of its own.</summary>
    Reply Batch(JsonNode body, string host, string version)
    {
        if (body?["requests"] is not JsonArray requests) return Bad("The batch has no requests.");
        if (requests.Count > 20) return Bad("A batch may hold at most 20 requests.");
        var responses = new JsonArray();
        foreach (var r in requests.OfType<JsonObject>())
        {
            var prefer = (r["headers"] as JsonObject)?.FirstOrDefault(h => h.Key.Equals("Prefer", StringComparison.OrdinalIgnoreCase)).Value;
            var url = Str(r["url"]) ?? "";
            var reply = url.Contains("$batch") ? Bad("Batches cannot be nested.")
                : Handle(Str(r["method"]), url, r["body"]?.DeepClone(), Str(prefer), host, version);
            var headers = new JsonObject();
            if (reply.Body != null) headers["Content-Type"] = "application/json";
            if (reply.Location != null) headers["Location"] = reply.Location;
            responses.Add(new JsonObject { ["id"] = Str(r["id"]), ["status"] = reply.Status, ["headers"] = headers, ["body"] = reply.Body });
        }
        return new(200, new JsonObject { ["responses"] = responses });
    }
}
