// Starts the Microsoft Graph stand-in (stubs/Graph) in-process on a free loopback port, with a one-user directory.
using System;
using System.IO;
using GraphConnector.Configuration;
using GraphConnector.Services;
using GraphStandIn;

namespace GraphConnector.Tests
{
    public sealed class GraphStandInFixture : IDisposable
    {
        public const string UserId = "5b1f7c7e-1d2a-4c3b-9e8f-0a1b2c3d4e5f", UserPrincipalName = "alice@contoso.test", UserMail = "alice.smith@contoso.test";
        private readonly string usersFile = Path.GetTempFileName();

        public GraphStandInFixture()
        {
            File.WriteAllText(usersFile, $"[{{\"id\":\"{UserId}\",\"userPrincipalName\":\"{UserPrincipalName}\",\"mail\":\"{UserMail}\"}}]");
            Server = StandInServer.Start("http://127.0.0.1:0", usersFile);
        }

        public StandInServer Server { get; }
        /// <summary>What reached "Graph": connections with their schema, items, groups and activities.</summary>
        public GraphState State => Server.State;
        /// <summary>The value for ApplicationSettings.GraphApiEndpoint.</summary>
        public string Endpoint => Server.Url + "/beta";

        /// <summary>Settings that point at the stand-in (placeholder sign-in values; no token is asked for).</summary>
        public AppConfiguration CreateConfiguration() => new AppConfiguration
        {
            ApplicationSettings = new ApplicationSettings { TenantId = "tenant", ClientId = "client", ClientSecret = "secret", GraphApiEndpoint = Endpoint },
        };

        public GraphService CreateGraphService() => new GraphService(new FixedConfigurationProvider(CreateConfiguration()));

        public void Dispose()
        {
            Server.Dispose();
            File.Delete(usersFile);
        }

        private sealed class FixedConfigurationProvider(AppConfiguration configuration) : IConfigurationProvider
        {
            public AppConfiguration GetCurrentConfig() => configuration;
        }
    }
}
