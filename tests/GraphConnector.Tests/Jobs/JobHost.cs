// Shared by the job tests: the Graph stand-in with the example directory, and the
// framework host over the example vault and configuration, running a licensed VaultApplication.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GraphConnector.Models;
using GraphStandIn;
using MFiles.VAF.AppTasks;
using MFiles.VAF.Extensions;
using MFiles.VAF.Hosting;
using MFiles.VAF.MultiserverMode;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GraphConnector.Tests.Jobs
{
    /// <summary>The application as the jobs run it: licensed.</summary>
    public class Licensed : VaultApplication
    {
        public override bool IsLicensed => true;
    }

    /// <summary>One Graph stand-in for all job tests, with the example directory; each host resets it.</summary>
    public sealed class GraphFixture : IDisposable
    {
        public StandInServer Server { get; } = StandInServer.Start("http://127.0.0.1:0", JobHost.ExampleFile("users.json"));
        public void Dispose() => Server.Dispose();
    }

    [CollectionDefinition("Jobs")]
    public class JobsCollection : ICollectionFixture<GraphFixture> { }

    public sealed class JobHost : IDisposable
    {
        public const string Id = "MFilesDocs";
        public const string Alice = "0c6f8a1e-5b7d-4c39-9a2e-6f1d3b8c7a01", Bob = "1d7a9b2f-6c8e-4d4a-8b3f-7a2e4c9d8b02", Carol = "2e8bac30-7d9f-4e5b-9c40-8b3f5dae9c03";
        private const string SettingsNamespace = "GraphConnector.VaultApplication";
        private static readonly string ExampleDir = FindExampleDir();

        /// <summary>Resets the stand-in and, unless start is false, hosts the application over the (edited) example vault and configuration.</summary>
        public JobHost(GraphFixture graph, Action<JObject> config = null, Action<Vault> vault = null, VaultApplicationBase application = null, bool start = true)
        {
            Graph = graph.Server;
            Graph.State.Reset();
            Graph.State.InProgressReads = 0;
            LogDir = Directory.CreateTempSubdirectory("graphconnector-jobs-").FullName;
            if (!start) return;
            var v = Vault.Load(ExampleFile("vault.json"));
            vault?.Invoke(v);
            Host = new VaultApplicationHost(application ?? new Licensed(), v, Config(config));
        }

        public StandInServer Graph { get; }
        public VaultApplicationHost Host { get; }
        public Vault Vault => Host.Vault;
        public string LogDir { get; }

        /// <summary>The connection in the stand-in, or null.</summary>
        public StoredConnection Connection => Graph.State.Connections.TryGetValue(Id, out var c) ? c : null;
        public string[] ItemIds => Connection?.Items.Keys.OrderBy(k => k).ToArray() ?? Array.Empty<string>();

        public ConnectionState State
        {
            get => SharedSettingsHelper.Get<ConnectionState>(Vault, SettingsNamespace, Id + ".ConnectionState");
            set => SharedSettingsHelper.Set<object>(Vault, SettingsNamespace, Id + ".ConnectionState", value);
        }

        public static string ExampleFile(string name) => Path.Combine(ExampleDir, name);

        /// <summary>example/config.json pointed at the stand-in and this test's log folder, then edited.</summary>
        public string Config(Action<JObject> edit = null)
        {
            var json = JObject.Parse(File.ReadAllText(ExampleFile("config.json")));
            json["ApplicationSettings"]["graphApiEndpoint"] = Graph.Url + "/beta";
            json["LoggingConfiguration"]["LogFile"] = Path.Combine(LogDir, "graphconnector.log");
            edit?.Invoke(json);
            return json.ToString();
        }

        /// <summary>The configuration written to a file, for the example program.</summary>
        public string ConfigFile(Action<JObject> edit = null)
        {
            var path = Path.Combine(LogDir, "config.json");
            File.WriteAllText(path, Config(edit));
            return path;
        }

        /// <summary>Runs a dashboard command, which must be accepted, and then its tasks.</summary>
        public List<TaskOutcome> Run(string commandId)
        {
            var (succeeded, message) = Host.RunCommand(commandId);
            Assert.True(succeeded, message);
            return Host.RunTasks();
        }

        /// <summary>Activate Connection, then Sync Data: the connection is Active and holds the matching objects.</summary>
        public void ActivateAndSync(bool sync = true)
        {
            Run("Create0");
            Assert.Equal(ConnectionState.Active, State);
            if (sync) Assert.All(Run("SyncData0"), o => Assert.Equal(TaskProcessingJobResult.Complete, o.Result));
        }

        /// <summary>Saves a configuration; returns the reasons it was refused (none when applied).</summary>
        public List<string> Save(Action<JObject> edit) => Host.SaveConfiguration(Config(edit));

        /// <summary>The command IDs that the dashboard offers.</summary>
        public static string[] Commands(string html) =>
            Regex.Matches(html, "data-domain-command-id=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToArray();

        /// <summary>Waits for the event batch windows to close (up to a few seconds) until the check holds.</summary>
        public void WaitFor(Func<bool> check, int seconds = 5)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            Host.Wait(TimeSpan.FromSeconds(1.5));
            while (!check() && DateTime.UtcNow < until) Host.Wait(TimeSpan.FromMilliseconds(200));
        }

        /// <summary>The text of a log file in this test's folder, e.g. Log("MFilesDocs") for graphconnector_MFilesDocs.log.</summary>
        public string Log(string instance)
        {
            NLog.LogManager.Flush();
            var path = Path.Combine(LogDir, $"graphconnector_{instance}.log");
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new StreamReader(stream).ReadToEnd();
        }

        public void Dispose()
        {
            NLog.LogManager.Configuration = null;
            try { Directory.Delete(LogDir, true); } catch (IOException) { }
        }

        private static string FindExampleDir()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "GraphConnector.sln")))
                    return Path.Combine(dir.FullName, "example");
            throw new InvalidOperationException("No GraphConnector.sln above " + AppContext.BaseDirectory);
        }
    }
}
