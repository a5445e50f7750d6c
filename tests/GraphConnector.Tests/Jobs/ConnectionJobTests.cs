// The dashboard commands and the ingested items count, run through the host.
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using GraphConnector.Models;
using MFiles.VAF.AppTasks;
using MFiles.VAF.MultiserverMode;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GraphConnector.Tests.Jobs
{
    /// <summary>
    /// Being in the Jobs collection shares one GraphFixture with the other job test classes, and
    /// xUnit runs the tests of a collection one at a time. That matters because every JobHost
    /// resets the shared server state when it is built.
    /// </summary>
    [Collection("Jobs")]
    public class ConnectionJobTests
    {
        /// <summary>
        /// This is the one server instance from the collection fixture. Each JobHost built on it
        /// clears its connections and queued faults first.
        /// </summary>
        private readonly GraphFixture graph;

        public ConnectionJobTests(GraphFixture graph) => this.graph = graph;

        /// <summary>
        /// The assertion passes when at least one outcome matches the task type, the result and the
        /// details exactly. Because details are compared with ==, a null expectation only matches
        /// tasks that report no details, as the ingested items refresh does.
        /// </summary>
        private static void Outcome(List<TaskOutcome> outcomes, string taskType, TaskProcessingJobResult result, string details) =>
            Assert.Contains(outcomes, o => o.TaskType == taskType && o.Result == result && o.Details == details);

        /// <summary>
        /// The ACL entries of one item are turned into text such as "grant user:&lt;id&gt;" and
        /// sorted. This makes the assertions independent of the order sent, and puts every "deny"
        /// entry before every "grant" entry.
        /// </summary>
        private static string[] Acl(JobHost h, string itemId) =>
            h.Connection.Items[itemId].Acl.Select(a => a.ToString()).OrderBy(a => a).ToArray();

        /// <summary>
        /// This builds one entry of a custom schema. IsRetrievable and IsQueryable are always true
        /// here. A null label gives an empty Labels array, so the property carries no semantic
        /// label.
        /// </summary>
        private static JObject SchemaProperty(int propertyDef, string label, bool searchable) => new JObject
        {
            ["PropertyDef"] = propertyDef, ["IsSearchable"] = searchable, ["IsRetrievable"] = true, ["IsQueryable"] = true,
            ["Labels"] = label == null ? new JArray() : new JArray(label)
        };

        /// <summary>
        /// Turning off UseSchemaDefaults makes the connection use the Properties list instead of
        /// the simple property IDs.
        /// </summary>
        private static void CustomSchema(JObject c, JArray properties)
        {
            c["Connection1"]["UseSchemaDefaults"] = false;
            // The clone leaves the caller's array unattached. This lets a test edit the same array
            // and pass it to a later Save, as the re-registration test does.
            c["Connection1"]["Properties"] = properties.DeepClone();
        }

        /// <summary>With the connection created, Register Schema sends the configured properties plus filename,
        /// extension, url and icon url, waits for Graph's operation and ends Active.</summary>
        [Fact]
        public async Task Register_schema_sends_the_configured_properties_and_waits_for_graph()
        {
            // Property 0 is labelled Title, 1020 is labelled CreatedBy, and 1021 has no label and
            // is not searchable. Property 1021 still appears in the schema names but adds no
            // label.
            var properties = new JArray(SchemaProperty(0, "Title", true), SchemaProperty(1020, "CreatedBy", true), SchemaProperty(1021, null, false));
            using var h = new JobHost(graph, c => CustomSchema(c, properties));
            // The connection is created directly over HTTP and the stored state is set to
            // ConnectionCreated. This lets RegisterSchema0 run on its own, without Create0.
            using (var http = new HttpClient())
                (await http.PostAsync(h.Graph.Url + "/beta/external/connections", new StringContent(
                    "{\"id\":\"MFilesDocs\",\"name\":\"Vault documents\"}", Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
            h.State = ConnectionState.ConnectionCreated;

            Outcome(h.Run("RegisterSchema0"), "OnDemandRegisterSchema", TaskProcessingJobResult.Complete, "Schema registration completed successfully.");

            Assert.Equal(ConnectionState.Active, h.State);
            // The single Graph operation is the schema registration. Its completed status shows
            // the task waited for Graph to finish rather than returning as soon as it submitted.
            Assert.Equal("completed", Assert.Single(h.Connection.Operations.Values).Status);
            var schema = h.Connection.Schema["properties"].AsArray();
            // The four fixed entries come first, followed by the configured properties in
            // configuration order. Each configured entry uses the name derived for its property
            // definition.
            Assert.Equal(new[] { "filename", "fileextension", "url", "iconurl", "Nameortitle", "Project", "Pages" }, schema.Select(p => (string)p["name"]));
            // Labels are flattened across all entries. The result is the four fixed labels, then
            // title and createdBy; property 1021 adds nothing because its label array is empty.
            Assert.Equal(new[] { "fileName", "fileExtension", "url", "iconUrl", "title", "createdBy" }, schema.SelectMany(p => p["labels"]?.AsArray() ?? new()).Select(l => (string)l));
        }

        /// <summary>Register Schema after a failure: a schema that Graph rejects leaves ErrorInSchemaRegistration, with Register
        /// Schema offered and the properties still editable; the corrected schema then registers.</summary>
        [Fact]
        public void Register_schema_again_after_graph_rejected_it()
        {
            // The third property carries CreatedBy as well. With that label on two properties, the
            // registration fails in this run.
            var properties = new JArray(SchemaProperty(0, "Title", true), SchemaProperty(1020, "CreatedBy", true), SchemaProperty(1021, "CreatedBy", false));
            using var h = new JobHost(graph, c => CustomSchema(c, properties));

            // Create0 runs the schema registration after creating the connection, so the failure
            // is reported from the OnDemandRegisterSchema task.
            Outcome(h.Run("Create0"), "OnDemandRegisterSchema", TaskProcessingJobResult.Failed, "Error registering schema.");
            Assert.Equal(ConnectionState.ErrorInSchemaRegistration, h.State);
            Assert.Null(h.Connection.Schema);
            // In ErrorInSchemaRegistration the dashboard offers only these two commands.
            Assert.Equal(new[] { "RegisterSchema0", "Delete0" }, JobHost.Commands(h.Host.DashboardHtml()));

            // Clearing the duplicate label removes the conflict. An empty list from Save means the
            // configuration was accepted.
            properties[2]["Labels"] = new JArray();
            Assert.Empty(h.Save(c => CustomSchema(c, properties)));
            Outcome(h.Run("RegisterSchema0"), "OnDemandRegisterSchema", TaskProcessingJobResult.Complete, "Schema registration completed successfully.");
            Assert.Equal(ConnectionState.Active, h.State);
            Assert.NotNull(h.Connection.Schema);
        }

        /// <summary>Matching objects become items with text content, a per-user ACL (deny for users that can't
        /// see, the vault admin granted when configured), properties and activities; deleted and non-matching ones don't.</summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Sync_data_sends_matching_objects_as_items(bool syncAdmins)
        {
            // The flag only changes the first entry on item 0-1, which becomes grant when admins
            // are synced and deny otherwise.
            using var h = new JobHost(graph, c => c["AclSync"]["SyncMFilesAdminsToGraphAcl"] = syncAdmins);

            h.ActivateAndSync();

            // Only objects 0-1 and 0-5 of the example vault become items.
            Assert.Equal(new[] { "0-1", "0-5" }, h.ItemIds);
            var budget = h.Connection.Items["0-1"];
            Assert.Equal("Budget for project Alpha: travel, licences, hardware and training.", budget.ContentValue);
            // The tuple checks five properties in one assertion. The filename property is the
            // title without its extension, which is stored separately as "txt".
            Assert.Equal(("Budget 2026", "Alpha", 4, "Budget 2026", "txt"),
                ((string)budget.Properties["Nameortitle"], (string)budget.Properties["Project"], (int)budget.Properties["Pages"],
                 (string)budget.Properties["filename"], (string)budget.Properties["fileextension"]));
            // The url ends with the object's type and ID, which are 0 and 1 here.
            Assert.EndsWith("/object/0/1", (string)budget.Properties["url"]);
            Assert.NotEmpty(budget.Body["activities"].AsArray());
            Assert.Equal(new[] { $"{(syncAdmins ? "grant" : "deny")} user:{JobHost.Alice}", $"grant user:{JobHost.Bob}", $"grant user:{JobHost.Carol}" }, Acl(h, "0-1"));
            Assert.Equal(new[] { $"deny user:{JobHost.Carol}", $"grant user:{JobHost.Alice}", $"grant user:{JobHost.Bob}" }, Acl(h, "0-5"));
            // A full sync stores its time in shared settings under the connection ID plus
            // ".FullSyncTimestampUtc".
            Assert.NotNull(SharedSettingsHelper.Get<System.DateTime?>(h.Vault, "GraphConnector.VaultApplication", JobHost.Id + ".FullSyncTimestampUtc"));

            // A later sync reports the versions since the last one, also those older than a version whose modifier
            // (dave) has no Graph user.
            foreach (var modifiedBy in new[] { 2, 4 })
                h.Vault.FindObject(0, 1).AddVersion(h.Vault, new Dictionary<int, object> { [0] = "Budget 2026", [1020] = "Alpha" },
                    new Dictionary<string, string> { ["Budget 2026.txt"] = "Budget." }, System.DateTime.UtcNow, modifiedBy);
            // The second sync sees the two versions added above. The assertion only requires that
            // one activity is attributed to JobHost.Bob.
            h.Run("SyncData0");
            Assert.Contains(h.Connection.Items["0-1"].Body["activities"].AsArray(), a => (string)a["performedBy"]["id"] == JobHost.Bob);
        }

        /// <summary>Sync ACLs updates the permissions of the matching items of every Active connection and
        /// passes over connections that are not Active.</summary>
        [Fact]
        public void Sync_acls_updates_item_permissions()
        {
            // Connection2 copies every setting of Connection1 except Id and Name. It is never
            // activated, so the ACL sync has to skip it; the check at the end shows Graph still
            // holds only MFilesDocs.
            using var h = new JobHost(graph, c => c["Connection2"] = new JObject(c["Connection1"].Children<JProperty>()) { ["Id"] = "OtherDocs", ["Name"] = "Other" });
            h.ActivateAndSync();
            // After sync, visibility of 0-5 is narrowed to vault user 1. The assertion below
            // expects only JobHost.Alice to keep a grant, with the other two users now denied.
            h.Vault.FindObject(0, 5).VisibleTo = new List<int> { 1 };

            Outcome(h.Run("SyncAcls0"), "AclSync", TaskProcessingJobResult.Complete, "ACL sync completed successfully for all connections.");

            Assert.Equal(new[] { $"deny user:{JobHost.Bob}", $"deny user:{JobHost.Carol}", $"grant user:{JobHost.Alice}" }, Acl(h, "0-5"));
            Assert.Equal(new[] { JobHost.Id }, h.Graph.State.Connections.Keys);
        }

        /// <summary>Purge Data removes the items and keeps the connection; Delete All deletes the connection.</summary>
        [Fact]
        public void Purge_then_delete_all()
        {
            using var h = new JobHost(graph);
            h.ActivateAndSync();

            // Purge empties the items but leaves the connection in Graph and its state Active.
            Outcome(h.Run("PurgeData0"), "OnDemandPurgeData", TaskProcessingJobResult.Complete, "Purge completed successfully.");
            Assert.Empty(h.Connection.Items);
            Assert.Equal(ConnectionState.Active, h.State);

            // Delete0 removes the connection from the server, so Connection returns null, and the
            // stored state becomes Deleted.
            Outcome(h.Run("Delete0"), "OnDemandDestroy", TaskProcessingJobResult.Complete, "Destroy completed successfully.");
            Assert.Null(h.Connection);
            Assert.Equal(ConnectionState.Deleted, h.State);
        }

        /// <summary>The refresh stores Graph's ingested items count, which the dashboard shows as Synced Items.</summary>
        [Fact]
        public void Refresh_ingested_items_count_shows_on_the_dashboard()
        {
            using var h = new JobHost(graph);
            h.ActivateAndSync();
            // Before any refresh, the Synced Items cell shows "-".
            Assert.Contains(">Active</div></td><td>-</td><td>Never</td><td>1 minute ago</td>", h.Host.DashboardHtml());

            // RunNow queues the scheduled task at once. RunTasks then runs it, and this task
            // reports null details.
            h.Host.RunNow("RefreshIngestedItemsCount");
            Outcome(h.Host.RunTasks(), "RefreshIngestedItemsCount", TaskProcessingJobResult.Complete, null);

            // The dashboard shows the count the server reports, which equals the number of stored
            // items.
            Assert.Contains($">Active</div></td><td>{h.Connection.Items.Count}</td>", h.Host.DashboardHtml());
            // The value is stored as a long under the connection ID plus ".IngestedItemsCount".
            // Here it is 2, for items 0-1 and 0-5.
            Assert.Equal(2L, SharedSettingsHelper.Get<long?>(h.Vault, "GraphConnector.VaultApplication", JobHost.Id + ".IngestedItemsCount"));
        }

        /// <summary>With batch mode off, sync, a check-in event (sent at once, without a batch window) and purge
        /// give the same items through single calls.</summary>
        [Fact]
        public void Batch_mode_off_gives_the_same_results_through_single_calls()
        {
            // Turning off UseGraphApiBatchMode makes sync, events and purge call Graph one item at
            // a time.
            using var h = new JobHost(graph, c => c["ApplicationSettings"]["UseGraphApiBatchMode"] = false);
            h.ActivateAndSync();
            Assert.Equal(new[] { "0-1", "0-5" }, h.ItemIds);
            // The ACL is the same as in the batch-mode sync test.
            Assert.Equal(new[] { $"deny user:{JobHost.Carol}", $"grant user:{JobHost.Alice}", $"grant user:{JobHost.Bob}" }, Acl(h, "0-5"));

            // The new second version of 0-4 sets the project to Alpha, so the object starts
            // matching. The task details name it as 0-4-2, that is type, ID and version.
            h.Vault.FindObject(0, 4).AddVersion(h.Vault, new Dictionary<int, object> { [0] = "Gamma offer", [1020] = "Alpha" },
                new Dictionary<string, string> { ["Gamma offer.pdf"] = "Offer, now for Alpha." }, System.DateTime.UtcNow, 2);
            h.Host.CheckIn(0, 4);
            Outcome(h.Host.RunTasks(), "SyncItem", TaskProcessingJobResult.Complete, "Updated object 0-4-2 in connection MFilesDocs.");
            // The item appears right after RunTasks without WaitFor, because no batch window
            // delays the upsert.
            Assert.Equal(new[] { "0-1", "0-4", "0-5" }, h.ItemIds);

            Outcome(h.Run("PurgeData0"), "OnDemandPurgeData", TaskProcessingJobResult.Complete, "Purge completed successfully.");
            Assert.Empty(h.Connection.Items);
            // The mode is confirmed from the connection's own log file,
            // graphconnector_MFilesDocs.log.
            Assert.Contains("Using individual processing mode (batch processing disabled in configuration).", h.Log(JobHost.Id));
        }
    }
}
