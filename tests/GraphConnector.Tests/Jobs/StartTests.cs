// Tests through the example program (the start), as an administrator runs it.
using System.IO;
using System.Linq;
using GraphConnector.Example;
using MFilesAPI;
using Xunit;

namespace GraphConnector.Tests.Jobs
{
    /// <summary>
    /// These tests build a JobHost with start set to false, so no host runs in the test itself.
    /// Program.Run hosts the application from vault.json and a configuration file written into the
    /// test's log folder.
    /// </summary>
    [Collection("Jobs")]
    public class StartTests
    {
        /// <summary>
        /// This is the prefix of each output line reporting a task from the on-demand queue. It is
        /// followed by the task type, the result and the details.
        /// </summary>
        private const string OnDemand = "task: GraphConnector.VaultApplication.OnDemandQueue ";
        private readonly GraphFixture graph;

        public StartTests(GraphFixture graph) => this.graph = graph;

        /// <summary>
        /// The arguments are the vault path and the configuration path, followed by actions such as
        /// "command:Create0", "checkin:0-1", "run:QuickSyncAll" and "dashboard". The exit code must
        /// be 0 even when the application refuses the commands.
        /// </summary>
        private static string Run(JobHost h, VaultApplication application, params string[] actions)
        {
            var output = new StringWriter();
            var args = new[] { JobHost.ExampleFile("vault.json"), h.ConfigFile() }.Concat(actions).ToArray();
            Assert.Equal(0, Program.Run(application, args, output));
            return output.ToString();
        }

        /// <summary>
        /// This takes the text from "&lt;html&gt;" up to, but not including, "&lt;/html&gt;". If
        /// the output has no "&lt;html&gt;", Substring throws.
        /// </summary>
        private static string Html(string output) =>
            output.Substring(output.IndexOf("<html>"), output.IndexOf("</html>") - output.IndexOf("<html>"));

        /// <summary>The plain application starts and loads its configuration, but without a licence
        /// its commands refuse, its tasks and events do nothing and the dashboard shows the overview only.</summary>
        [Fact]
        public void Unlicensed_application_starts_and_refuses_every_job()
        {
            using var h = new JobHost(graph, start: false);

            var output = Run(h, new VaultApplication(), "command:Create0", "command:SyncData0", "checkin:0-1", "run:QuickSyncAll", "dashboard");

            // ApplicationConfiguration is static, so after Program.Run returns it still holds the
            // loaded endpoint.
            Assert.Equal(h.Graph.Url + "/beta", VaultApplication.ApplicationConfiguration.ApplicationSettings.GraphApiEndpoint);
            Assert.Contains("Patched default FileTarget", h.Log("default"));
            // The two error lines come from the two refused commands. The check-in produces
            // neither an error nor a task line.
            Assert.Equal(2, output.Split('\n').Count(l => l.Trim() == "error: You need a valid license to perform this action!"));
            // The only task line is the scheduled QuickSyncAll, which runs but reports Skipped.
            Assert.Equal(new[] { "task: GraphConnector.VaultApplication.ScheduledQueue QuickSyncAll Skipped:" },
                output.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("task:")));
            var dashboard = Html(output);
            Assert.Contains("<h2>GraphConnector</h2>", dashboard);
            // Without a licence, the dashboard has neither the Connections section nor the
            // Asynchronous Operations section.
            Assert.DoesNotContain("Connections", dashboard);
            Assert.DoesNotContain("Asynchronous Operations", dashboard);
            Assert.Empty(h.Graph.State.Connections);
        }

        /// <summary>Activate Connection queues its task, which creates the connection, syncs the
        /// vault's groups with their members mapped to Graph users and the admin group "0", then registers the schema.</summary>
        [Fact]
        public void Activate_connection_creates_it_with_groups_and_schema()
        {
            using var h = new JobHost(graph, start: false);

            var output = Run(h, new Licensed(), "command:Create0", "dashboard");

            Assert.Contains("message: Creation will start shortly. Check logs for details.", output);
            Assert.Contains(OnDemand + "OnDemandCreate Complete: Connection creation completed successfully.", output);
            Assert.Contains(OnDemand + "OnDemandRegisterSchema Complete: Schema registration completed successfully.", output);
            var connection = h.Connection;
            Assert.Equal(("Vault documents", "Project Alpha documents of the sample vault", "ready"), (connection.Name, connection.Description, connection.State));
            // Member IDs of one Graph group are sorted so the comparisons do not depend on
            // insertion order.
            string[] Members(string group) => connection.Groups[group].Members.Keys.OrderBy(k => k).ToArray();
            Assert.Equal(new[] { JobHost.Bob, JobHost.Carol }, Members("101"));
            // Group 102 contains JobHost.Alice and the group 101 itself. The nested group is
            // recorded with type externalGroup.
            Assert.Equal(new[] { JobHost.Alice, "101" }, Members("102"));
            Assert.Equal("externalGroup", (string)connection.Groups["102"].Members["101"]["type"]);
            // The admin group "0" holds the Graph user of the vault's full-control administrator,
            // and that user is JobHost.Alice.
            Assert.Equal(new[] { JobHost.Alice }, Members("0"));
            Assert.Equal("MFilesAdminGroup", (string)connection.Groups["0"].Body["displayName"]);
            Assert.Empty(connection.Items);
            var dashboard = Html(output);
            Assert.Contains(">Active</div>", dashboard);
            Assert.Contains("<td>Connection Creation</td><td>GraphConnector.VaultApplication.OnDemandQueue</td><td>Complete (just now)</td><td>Connection creation completed successfully.</td>", dashboard);

            // A full-control administrator who holds another role as well is still in the admin group.
            using var other = new JobHost(graph, vault: v => v.UserAccounts.Single(u => u.ID == 1).VaultRoles |= MFUserAccountVaultRole.MFUserAccountVaultRoleVaultRestrictedAdmin);
            // The |= adds the restricted admin role to vault user 1 while keeping the full-control
            // role that user already had.
            other.Run("Create0");
            Assert.Equal(new[] { JobHost.Alice }, other.Connection.Groups["0"].Members.Keys);
        }
    }
}
