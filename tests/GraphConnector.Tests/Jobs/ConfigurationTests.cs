// The dashboard, saving a configuration and log masking, through the host.
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using GraphConnector.Models;
using MFiles.VAF.AppTasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GraphConnector.Tests.Jobs
{
    [Collection("Jobs")]
    public class ConfigurationTests
    {
        private readonly GraphFixture graph;

        public ConfigurationTests(GraphFixture graph) => this.graph = graph;

        /// <summary>Each state shows its name and the commands it allows, next to the asynchronous operations
        /// and logging panels.</summary>
        [Theory]
        [InlineData(ConnectionState.Draft, "Draft", "Create0")]
        [InlineData(ConnectionState.ErrorInCreation, "Error In Creation", "Create0")]
        [InlineData(ConnectionState.CreatingConnection, "Creating Connection", "")]
        [InlineData(ConnectionState.ConnectionCreated, "Connection Created", "RegisterSchema0 Delete0")]
        [InlineData(ConnectionState.RegisteringSchema, "Registering Schema (may take ~10 minutes)", "RegisterSchema0 Delete0")]
        [InlineData(ConnectionState.ErrorInSchemaRegistration, "Error In Schema Registration", "RegisterSchema0 Delete0")]
        [InlineData(ConnectionState.Active, "Active", "SyncAcls0 SyncData0 PurgeData0 Delete0")]
        [InlineData(ConnectionState.ErrorInDeletion, "Error In Deletion", "Delete0")]
        [InlineData(ConnectionState.Deleted, "Deleted", "")]
        public void Dashboard_shows_the_commands_of_each_state(ConnectionState state, string text, string commands)
        {
            using var h = new JobHost(graph);
            h.State = state;

            var html = h.Host.DashboardHtml();

            Assert.Equal(commands, string.Join(" ", JobHost.Commands(html)));
            Assert.Contains($"State: {text}", html);
            Assert.Contains("<h2>Asynchronous Operations</h2>", html);
            Assert.Contains($"Logging is enabled. Log file: {h.LogDir}/graphconnector.log", html);
        }

        /// <summary>An invalid connection shows its errors and no commands, and saving it is
        /// refused with its "Error in Connection (i)" messages.</summary>
        [Fact]
        public void Invalid_connection_shows_its_errors_and_cannot_be_saved()
        {
            void Invalid(JObject c)
            {
                c["Connection1"]["Id"] = "x";
                c["Connection1"]["AdditionalSearchConditions"] = new JArray();
            }
            using var h = new JobHost(graph, Invalid);

            var html = h.Host.DashboardHtml();
            var errors = h.Save(Invalid);

            Assert.Empty(JobHost.Commands(html));
            Assert.Contains("Connection configuration contains the following errors:", html);
            Assert.Contains("<li>Please configure at least one search condition for Vault documents.</li>", html);
            Assert.Equal(2, errors.Count);
            Assert.All(errors, e => Assert.Contains("Error in Connection (1): ", e));
            Assert.Contains(errors, e => e.Contains("The ID of Vault documents is not correctly configured."));
            Assert.Contains(errors, e => e.Contains("Please configure at least one search condition for Vault documents."));
        }

        /// <summary>Before creation the details and properties can change; once created, the ID, name,
        /// description and object type are locked and the conditions can't be emptied; once the schema is registered
        /// the properties are locked too.</summary>
        [Fact]
        public void Saving_a_configuration_respects_the_locks_of_each_state()
        {
            using var h = new JobHost(graph);
            JArray Properties(params int[] ids) => new JArray(ids.Select(id => new JObject { ["PropertyDef"] = id }));
            Assert.Empty(h.Save(c =>
            {
                c["Connection1"]["Name"] = "Renamed before creation";
                c["Connection1"]["SimpleProperties"] = Properties(1021);
            }));
            Assert.Empty(h.Save(null));

            h.State = ConnectionState.ConnectionCreated;
            foreach (var (member, value) in new (string, JToken)[] { ("Name", "Renamed"), ("Description", "Other"), ("ObjectType", 1) })
                Assert.Equal(new[] { "Connection MFilesDocs already exists and cannot be changed!" }, h.Save(c => c["Connection1"][member] = value));
            Assert.Contains("Error in Connection (1): Please configure at least one search condition",
                Assert.Single(h.Save(c => c["Connection1"]["AdditionalSearchConditions"] = new JArray())));
            Assert.Empty(h.Save(c => c["Connection1"]["SimpleProperties"] = Properties(1020)));

            h.State = ConnectionState.Active;
            Assert.Equal(new[] { "Properties cannot be added or removed because schema for connection MFilesDocs is already registered!" },
                h.Save(c => c["Connection1"]["SimpleProperties"] = Properties(1020, 1021)));
            Assert.Equal(new[] { "Properties cannot be modified because schema for connection MFilesDocs is already registered!" },
                h.Save(c => c["Connection1"]["SimpleProperties"] = Properties(1021)));
            Assert.NotEmpty(h.Save(c => c["Connection1"]["Id"] = "RenamedDocs"));
        }

        /// <summary>Changed search conditions queue DeleteNonMatchingAdditionalSearchItems, which removes the items
        /// that no longer match and then syncs: of Project = Alpha (0-1, 0-5), only 0-5 has more than five pages.</summary>
        [Fact]
        public void Changed_conditions_remove_the_items_that_no_longer_match()
        {
            using var h = new JobHost(graph);
            h.ActivateAndSync();

            Assert.Empty(h.Save(c => c["Connection1"]["AdditionalSearchConditions"] =
                new JArray(new JObject { ["propertyDef"] = 1021, ["conditionType"] = "GreaterThan", ["value"] = 5 })));
            var outcome = h.Host.RunTasks().Single();
            h.WaitFor(() => h.ItemIds.SequenceEqual(new[] { "0-5" }), 3);

            Assert.Equal(("DeleteNonMatchingAdditionalSearchItems", TaskProcessingJobResult.Complete, "Deleted and synced data based on newly configured search conditions"),
                (outcome.TaskType, outcome.Result, outcome.Details));
            Assert.Equal(new[] { "0-5" }, h.ItemIds);
        }

        /// <summary>An identity in a log message ("Added as member" of the group sync, at Debug) is masked by the
        /// sensitivity level and flags, in the connection's own log file.</summary>
        [Theory]
        [InlineData("Medium", "HIDE_USER_EMAILS", JobHost.Bob)]
        [InlineData("Medium", "HIDE_USER_ENTRA_IDS", "********-****-****-****-************")]
        [InlineData("Low", null, "********-****-****-****-************")]
        public void Log_masks_identities_by_level_and_flags(string level, string flag, string shownId)
        {
            using var h = new JobHost(graph, c =>
            {
                c["LoggingConfiguration"]["SensitivityLevel"] = level;
                c["LoggingConfiguration"]["SensitivityFlags"] = flag == null ? new JArray() : new JArray(flag);
            });

            h.Run("Create0");

            var log = h.Log(JobHost.Id);
            Assert.Contains($"Added as member User {shownId}", log);
            Assert.Contains("Added as member ExternalGroup 101", log);
            if (shownId != JobHost.Bob) Assert.DoesNotContain(JobHost.Bob, log);
            Assert.DoesNotContain("Added as member", h.Log("default"));
        }

        /// <summary>Log masking in a new process: the application and its libraries loaded afresh, so that no flag has been
        /// touched before. The first masked identity of the run honours the configured flag too.</summary>
        [Fact]
        public void Log_masks_the_first_identity_of_a_new_process()
        {
            var fresh = new FreshLoad().LoadFromAssemblyPath(typeof(ConfigurationTests).Assembly.Location)
                .GetType(typeof(ConfigurationTests).FullName).GetMethod(nameof(FirstRunLog), BindingFlags.NonPublic | BindingFlags.Static);

            var log = (string)fresh.Invoke(null, null);

            Assert.Contains("Added as member User ********-****-****-****-************", log);
            Assert.DoesNotMatch("Added as member User [0-9a-f]{8}-", log);
        }

        private static string FirstRunLog()
        {
            using var graph = new GraphFixture();
            using var h = new JobHost(graph, c =>
            {
                c["LoggingConfiguration"]["SensitivityLevel"] = "Medium";
                c["LoggingConfiguration"]["SensitivityFlags"] = new JArray("HIDE_USER_ENTRA_IDS");
            });
            h.Run("Create0");
            return h.Log(JobHost.Id);
        }

        /// <summary>Loads the assemblies of the test's folder anew, except the test framework's.</summary>
        private sealed class FreshLoad : AssemblyLoadContext
        {
            protected override Assembly Load(AssemblyName name)
            {
                var path = Path.Combine(System.AppContext.BaseDirectory, name.Name + ".dll");
                return File.Exists(path) && !name.Name.StartsWith("xunit") ? LoadFromAssemblyPath(path) : null;
            }
        }
    }
}
