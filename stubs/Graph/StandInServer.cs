// Stand-in for Microsoft Graph (external connections endpoints), used only for local runs and tests.
// Run: dotnet run --project stubs/Graph -- --urls http://127.0.0.1:5080 --users users.json
// In-process: using var graph = StandInServer.Start(); then point GraphApiEndpoint at graph.Url + "/beta".
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;

namespace GraphStandIn;

public sealed class StandInServer : IDisposable
{
    public WebApplication App { get; }
    public GraphState State { get; }
    /// <summary>Where it listens, e.g. http://127.0.0.1:41234 (without a version).</summary>
    public string Url { get; }

    StandInServer(WebApplication app)
    {
        App = app;
        State = app.Services.GetRequiredService<GraphState>();
        Url = app.Urls.First().TrimEnd('/');
    }

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Starts it on url (port 0 picks a free one) with the directory from usersFile (a JSON list; may be null).</summary>
    public static StandInServer Start(string url = "http://127.0.0.1:0", string usersFile = null)
    {
        var app = Build(usersFile == null ? ["--urls", url] : ["--urls", url, "--users", usersFile]);
        app.StartAsync().GetAwaiter().GetResult();
        return new StandInServer(app);
    }

    /// <summary>Builds the app from command-line arguments (--urls, --users FILE).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var usersFile = builder.Configuration["users"];
        var users = usersFile == null ? [] : JsonNode.Parse(File.ReadAllText(usersFile), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })
            .AsArray().OfType<JsonObject>().ToList();
        var state = new GraphState(users);
        builder.Services.AddSingleton(state);
        var app = builder.Build();
        var api = new GraphApi(state);
        app.Run(async ctx =>
        {
            if (state.TryTakeFault(out var fault))
            {
                ctx.Response.StatusCode = fault.Status;
                if (fault.RetryAfter != null) ctx.Response.Headers.RetryAfter = fault.RetryAfter;
                await ctx.Response.WriteAsJsonAsync(new JsonObject { ["error"] = new JsonObject { ["code"] = fault.Status == 429 ? "TooManyRequests" : "ServiceUnavailable", ["message"] = "Fault injected by the test." } });
                return;
            }
            Reply reply;
            try
            {
                var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
                var body = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
                var host = $"{ctx.Request.Scheme}://{ctx.Request.Host}";
                reply = api.Handle(ctx.Request.Method, ctx.Features.Get<IHttpRequestFeature>().RawTarget, body, ctx.Request.Headers["Prefer"], host);
            }
            catch (JsonException e)
            {
                reply = new(400, new JsonObject { ["error"] = new JsonObject { ["code"] = "BadRequest", ["message"] = "Invalid JSON: " + e.Message } });
            }
            ctx.Response.StatusCode = reply.Status;
            if (reply.Location != null) ctx.Response.Headers.Location = reply.Location;
            if (reply.Body != null) await ctx.Response.WriteAsJsonAsync(reply.Body);
        });
        return app;
    }

    public void Dispose()
    {
        App.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)App).Dispose();
    }
}
