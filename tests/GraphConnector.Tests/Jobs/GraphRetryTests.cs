// Graph retries, through the activation as the host runs it.
using System;
using System.Diagnostics;
using GraphConnector.Models;
using MFiles.VAF.AppTasks;
using Xunit;

namespace GraphConnector.Tests.Jobs
{
    [Collection("Jobs")]
    public class GraphRetryTests
    {
        private readonly GraphFixture graph;

        public GraphRetryTests(GraphFixture graph) => this.graph = graph;

        [Fact]
        public void ThrottledAndUnavailableAnswersAreRetriedUpToTheRetryCount()
        {
            using (var job = new JobHost(graph))
            {
                // 429 waits for Retry-After in seconds (1 s), then as a date (up to 1 s); 503 backs off 2 s.
                job.Graph.State.FailNext(429, "1");
                job.Graph.State.FailNext(429, DateTime.UtcNow.AddSeconds(1).ToString("R"));
                job.Graph.State.FailNext(503);
                var watch = Stopwatch.StartNew();

                job.Run("Create0");

                Assert.Equal(3, job.Graph.State.FaultsServed);
                Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(2.9), $"took {watch.Elapsed}");
                Assert.Equal(ConnectionState.Active, job.State);
            }

            using (var job = new JobHost(graph))
            {
                // Five retries after the first answer: the sixth 429 fails the creation, and no seventh request is sent.
                job.Graph.State.FailNext(429, "0", 7);

                var outcome = Assert.Single(job.Run("Create0"));

                Assert.Equal(TaskProcessingJobResult.Failed, outcome.Result);
                Assert.Equal(6, job.Graph.State.FaultsServed);
                Assert.Equal(ConnectionState.ErrorInCreation, job.State);
                Assert.Null(job.Connection);
            }
        }
    }
}
