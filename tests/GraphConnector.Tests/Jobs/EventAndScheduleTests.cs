// Vault events and the recurring schedules, run through the host.
using System;
using System.Collections.Generic;
using System.Linq;
using MFiles.VAF.AppTasks;
using MFiles.VAF.MultiserverMode;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GraphConnector.Tests.Jobs
{
    [Collection("Jobs")]
    public class EventAndScheduleTests
    {
        private readonly GraphFixture graph;

        public EventAndScheduleTests(GraphFixture graph) => this.graph = graph;

        private static void AddDocument(Vault vault, int id, string project, params string[] files) =>
            vault.AddObject(0, id).AddVersion(vault, new Dictionary<int, object> { [0] = "Doc " + id, [1020] = project },
                files.ToDictionary(f => f, f => "Text of " + f), DateTime.UtcNow, 2);

        /// <summary>After a full sync of the earlier state, a new matching single-file document is
        /// upserted once the batch window closes, while a document that stops matching in its latest version
        /// (example 0-2), a deleted one and a destroyed one are removed; a multi-file document is passed over.</summary>
        [Fact]
        public void Check_in_delete_and_destroy_events_update_the_items()
        {
            using var h = new JobHost(graph, vault: v => v.FindObject(0, 2).Versions.RemoveAt(1));
            h.ActivateAndSync();
            Assert.Equal(new[] { "0-1", "0-2", "0-5" }, h.ItemIds);

            AddDocument(h.Vault, 6, "Alpha", "Minutes.txt");
            AddDocument(h.Vault, 7, "Alpha", "Drawing.txt", "Drawing notes.txt");
            var design = h.Vault.FindObject(0, 2);
            design.AddVersion(h.Vault, new Dictionary<int, object> { [0] = "Design notes", [1020] = "Beta" },
                new Dictionary<string, string> { ["Design notes.md"] = "Beta design." }, DateTime.UtcNow, 1);
            h.Host.CheckIn(0, 6);
            h.Host.CheckIn(0, 7);
            h.Host.CheckIn(0, 2);
            h.Host.Delete(0, 1);
            h.Host.Destroy(0, 5);
            var outcomes = h.Host.RunTasks();

            Assert.Equal(new[] { "DeleteItem Complete: Deleted object 0-1-2 from Graph.", "DeleteItem Complete: Deleted object 0-2-2 from Graph.",
                    "DeleteItem Complete: Deleted object 0-5-1 from Graph.", "SyncItem Complete: Updated object 0-6-1 in connection MFilesDocs." },
                outcomes.Select(o => $"{o.TaskType} {o.Result}: {o.Details}").OrderBy(s => s));
            h.WaitFor(() => h.ItemIds.SequenceEqual(new[] { "0-6" }));
            Assert.Equal(new[] { "0-6" }, h.ItemIds);
            Assert.Equal("Text of Minutes.txt", h.Connection.Items["0-6"].ContentValue);
            Assert.Contains("Upsert collection started (window: 1s) - First itemId 0-6", h.Log(JobHost.Id));

            // A document checked in and deleted while an earlier delete window is open stays deleted.
            h.Host.Delete(0, 6);
            h.Host.RunTasks();
            AddDocument(h.Vault, 8, "Alpha", "Agenda.txt");
            h.Host.CheckIn(0, 8);
            h.Host.RunTasks();
            h.Host.Delete(0, 8);
            h.Host.RunTasks();
            h.WaitFor(() => !h.ItemIds.Any());
            Assert.Empty(h.ItemIds);
        }

        /// <summary>A configured frequency (quick sync and the ACL sync nested in AclSync) queues its task when
        /// its interval passes; run-now queues a scheduled task at once.</summary>
        [Fact]
        public void Scheduled_syncs_run_on_their_frequency_or_at_once()
        {
            var everySecond = new JObject { ["Interval"] = new JObject { ["Interval"] = "00:00:01" } };
            using var h = new JobHost(graph, c =>
            {
                c["QuickSync"] = everySecond.DeepClone();
                c["AclSync"]["SyncFrequency"] = everySecond.DeepClone();
            });
            h.ActivateAndSync(sync: false);

            var outcomes = h.Host.Wait(TimeSpan.FromSeconds(1.5));

            Assert.Contains(outcomes, o => o.TaskType == "QuickSyncAll" && o.Details == "Quick data sync completed without errors for all connections.");
            Assert.Contains(outcomes, o => o.TaskType == "AclSync" && o.QueueId.EndsWith("ScheduledQueue") && o.Result == TaskProcessingJobResult.Complete);
            Assert.Equal(new[] { "0-1", "0-5" }, h.ItemIds);
            Assert.NotNull(SharedSettingsHelper.Get<DateTime?>(h.Vault, "GraphConnector.VaultApplication", JobHost.Id + ".QuickSyncTimestampUtc"));

            h.Host.RunNow("FullSyncAll");
            Assert.Contains("FullSyncAll Complete: Full data sync completed successfully for all connections.",
                h.Host.RunTasks().Select(o => $"{o.TaskType} {o.Result}: {o.Details}"));
            Assert.Empty(h.Save(null)); // stops the one-second timers
        }
    }
}
