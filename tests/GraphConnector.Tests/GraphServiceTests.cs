// GraphService against the in-process Microsoft Graph stand-in (stubs/Graph), through the real Graph SDK.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using GraphConnector.Services;
using GraphStandIn;
using Microsoft.Graph;
using ExternalConnectionState = Microsoft.Graph.Models.ExternalConnectors.ConnectionState;
using Microsoft.Graph.Models.ExternalConnectors;
using Microsoft.Graph.Models.ODataErrors;
using Xunit;
using static GraphConnector.Tests.GraphStandInFixture;

namespace GraphConnector.Tests
{
    public class GraphServiceTests : IClassFixture<GraphStandInFixture>
    {
        private readonly GraphStandInFixture graph;
        /// <summary>
        /// xUnit makes a new class instance for each test, so each test gets its own GraphService,
        /// built on settings that point at the fixture's endpoint.
        /// </summary>
        private readonly GraphService service;

        public GraphServiceTests(GraphStandInFixture graph)
        {
            this.graph = graph;
            service = graph.CreateGraphService();
        }

        /// <summary>
        /// A null label gives an empty label list, not a null one. Every property built here is a
        /// retrievable string.
        /// </summary>
        private static Property Prop(string name, Label? label = null, bool searchable = false, bool refinable = false) => new Property
        {
            Name = name, Type = PropertyType.String, IsSearchable = searchable, IsRefinable = refinable, IsRetrievable = true,
            Labels = label == null ? new List<Label?>() : new List<Label?> { label },
        };

        private static Schema SchemaOf(params Property[] properties) => new Schema { BaseType = "microsoft.graph.externalItem", Properties = properties.ToList() };

        /// <summary>
        /// The ACL grants the fixture's one user and denies everyone. The title is stored under
        /// "title", and the content is "Text of " plus the title; later assertions compare against
        /// both.
        /// </summary>
        private static ExternalItem Item(string id, string title) => new ExternalItem
        {
            Id = id,
            Acl = new List<Acl>
            {
                new Acl { Type = AclType.User, Value = UserId, AccessType = AccessType.Grant },
                new Acl { Type = AclType.Everyone, Value = "everyone", AccessType = AccessType.Deny },
            },
            Properties = new Properties { AdditionalData = new Dictionary<string, object> { ["title"] = title } },
            Content = new ExternalItemContent { Type = ExternalItemContentType.Text, Value = "Text of " + title },
        };

        private async Task<string> CreateConnectionAsync()
        {
            // The ID is "c" plus the first 20 hex digits of a new GUID, 21 characters in all. It
            // differs on each call, so connections never collide in the shared state.
            var id = "c" + Guid.NewGuid().ToString("N").Substring(0, 20);
            await service.CreateConnectionAsync(id, "Name of " + id, "Description of " + id);
            return id;
        }

        private async Task<string> ReadyConnectionAsync()
        {
            var id = await CreateConnectionAsync();
            graph.State.InProgressReads = 0; // done at the first poll, without GraphService's 5-second wait
            // Registers a single searchable, title-labelled property and waits for the operation.
            // Afterwards the connection is ready, so items can be upserted into it.
            await service.WaitForOperationToCompleteAsync(id, await service.RegisterSchemaAsync(id, SchemaOf(Prop("title", Label.Title, searchable: true))));
            return id;
        }

        [Fact]
        public async Task Connection_is_created_read_listed_and_deleted()
        {
            var id = await CreateConnectionAsync();
            var read = await service.GetConnectionAsync(id);
            Assert.Equal((ExternalConnectionState.Draft, "Name of " + id, "Description of " + id), (read.State, read.Name, read.Description));
            Assert.Equal("0", read.AdditionalData["ingestedItemsCount"].ToString());
            Assert.Contains((await service.GetConnectionsAsync()).Value, c => c.Id == id);
            // With no schema registered yet, an upsert is refused with status 409 instead of being
            // stored.
            var refused = await Assert.ThrowsAsync<ODataError>(() => service.UpsertItemAsync(id, Item("doc", "No schema yet")));
            Assert.Equal(409, refused.ResponseStatusCode);

            Assert.True(await service.DeleteConnectionAsync(id));
            Assert.False(graph.State.Connections.ContainsKey(id));
            // After deletion, reading the connection throws an ODataError whose code is
            // ItemNotFound.
            Assert.Equal("ItemNotFound", (await Assert.ThrowsAsync<ODataError>(() => service.GetConnectionAsync(id))).Error.Code);
        }

        [Fact]
        public async Task Schema_registration_is_polled_until_it_completes_or_fails()
        {
            graph.State.InProgressReads = 1; // the first poll answers "inprogress", as Graph does
            // Each schema has exactly one fault. The first repeats a name that differs only in
            // case. The second has a property that is both searchable and refinable. The third
            // puts the title label on two properties. Reason is the text expected inside the
            // failure message.
            var broken = new (Schema Schema, string Reason)[]
            {
                (SchemaOf(Prop("title"), Prop("Title")), "used more than once"),
                (SchemaOf(Prop("title", searchable: true, refinable: true)), "both searchable and refinable"),
                (SchemaOf(Prop("title", Label.Title), Prop("name", Label.Title)), "label 'title'"),
            };
            var ok = await CreateConnectionAsync();
            // Before any registration, reading the schema yields null rather than an error.
            Assert.Null(await service.GetSchemaAsync(ok));
            // The waits are started but not awaited, so all four operations are polled together.
            // The valid registration is waits[0], and broken[i] is waits[i + 1].
            var waits = new List<Task> { service.WaitForOperationToCompleteAsync(ok, await service.RegisterSchemaAsync(ok, SchemaOf(Prop("title", Label.Title, searchable: true), Prop("author", refinable: true)))) };
            foreach (var (schema, _) in broken)
            {
                var id = await CreateConnectionAsync();
                waits.Add(service.WaitForOperationToCompleteAsync(id, await service.RegisterSchemaAsync(id, schema)));
            }

            await waits[0];
            // The properties come back in the order they were registered.
            Assert.Equal(new[] { "title", "author" }, (await service.GetSchemaAsync(ok)).Properties.Select(p => p.Name));
            Assert.Equal(ExternalConnectionState.Ready, (await service.GetConnectionAsync(ok)).State);
            for (var i = 0; i < broken.Length; i++)
                Assert.Contains(broken[i].Reason, (await Assert.ThrowsAsync<ServiceException>(() => waits[i + 1])).Message);
        }

        [Fact]
        public async Task Items_are_upserted_replaced_given_activities_and_deleted_one_at_a_time()
        {
            var id = await ReadyConnectionAsync();
            await service.UpsertItemAsync(id, Item("doc1", "First"));
            // A second upsert with the same ID replaces the first item. Only one item remains,
            // holding the second title and content.
            await service.UpsertItemAsync(id, Item("doc1", "Second"));
            var stored = Assert.Single(graph.State.Connections[id].Items.Values);
            Assert.Equal(("doc1", "Second", "Text of Second"), (stored.Id, stored.Properties["title"].GetValue<string>(), stored.ContentValue));
            // The stored ACL entries keep the order of the ACL list given in Item, with the type
            // and access written in lowercase.
            Assert.Equal(new[] { new AclEntry("user", UserId, "grant"), new AclEntry("everyone", "everyone", "deny") }, stored.Acl);
            // Two upserts of one ID count as a single ingested item.
            Assert.Equal("1", (await service.GetConnectionAsync(id)).AdditionalData["ingestedItemsCount"].ToString());

            var activity = new ExternalActivity { Type = ExternalActivityType.Modified, StartDateTime = DateTimeOffset.UtcNow, PerformedBy = new Identity { Id = UserId, Type = IdentityType.User } };
            await service.PostItemActivityAsync(id, Item("doc1", "Second"), activity);
            Assert.Equal("doc1", Assert.Single(graph.State.Connections[id].Activities).ItemId);

            await service.DeleteItemAsync(id, "doc1");
            Assert.Empty(graph.State.Connections[id].Items);
            // Deleting an item that is already gone throws ItemNotFound instead of passing
            // silently.
            Assert.Equal("ItemNotFound", (await Assert.ThrowsAsync<ODataError>(() => service.DeleteItemAsync(id, "doc1"))).Error.Code);
        }

        [Fact]
        public async Task Items_are_upserted_and_deleted_in_batches_of_twenty()
        {
            var id = await ReadyConnectionAsync();
            // There are 25 IDs, more than twenty, so the items cannot all fit in one batch of
            // twenty.
            var ids = Enumerable.Range(1, 25).Select(i => "doc" + i).ToList();
            var upserted = await (await service.UpsertItemsBatchAsync(id, ids.Select(i => Item(i, "Title " + i)))).GetResponsesStatusCodesAsync();
            Assert.Equal(25, upserted.Values.Count(s => s == HttpStatusCode.OK));
            Assert.Equal("Title doc25", graph.State.Connections[id].Items["doc25"].Properties["title"].GetValue<string>());

            // Appending "missing" gives 26 deletions. The 25 existing items answer 204 and the
            // unknown one answers 404.
            var deleted = await (await service.DeleteItemsBatchAsync(id, ids.Append("missing"))).GetResponsesStatusCodesAsync();
            Assert.Equal(25, deleted.Values.Count(s => s == HttpStatusCode.NoContent));
            Assert.Equal(HttpStatusCode.NotFound, Assert.Single(deleted.Values, s => s != HttpStatusCode.NoContent));
            Assert.Empty(graph.State.Connections[id].Items);
        }

        [Fact]
        public async Task Groups_and_members_are_added_and_removed()
        {
            var id = await CreateConnectionAsync();
            await service.CreateGroupAsync(id, new ExternalGroup { Id = "readers", DisplayName = "Readers" });
            Assert.Equal("Readers", (await service.GetGroupAsync(id, "readers")).DisplayName);

            Assert.Equal(UserId, (await service.AddGroupMemberAsync(id, "readers", new Identity { Id = UserId, Type = IdentityType.User })).Id);
            // A second add of the same member returns null instead of throwing.
            Assert.Null(await service.AddGroupMemberAsync(id, "readers", new Identity { Id = UserId, Type = IdentityType.User })); // NameAlreadyExists
            Assert.Equal("user", Assert.Single(graph.State.Connections[id].Groups["readers"].Members.Values)["type"].GetValue<string>());

            await service.RemoveGroupMemberAsync(id, "readers", UserId);
            Assert.Empty(graph.State.Connections[id].Groups["readers"].Members);
            // Removing a member that is absent throws ItemNotFound. Removing an absent group, by
            // contrast, returns false.
            Assert.Equal("ItemNotFound", (await Assert.ThrowsAsync<ODataError>(() => service.RemoveGroupMemberAsync(id, "readers", UserId))).Error.Code);
            Assert.True(await service.RemoveGroupAsync(id, "readers"));
            Assert.Empty(graph.State.Connections[id].Groups);
        }

        /// <summary>
        /// Each of the three keys is looked up in the fixture's one-user directory and must resolve
        /// to that same user.
        /// </summary>
        [Theory]
        [InlineData(UserId)]
        [InlineData(UserPrincipalName)]
        [InlineData(UserMail)]
        public async Task User_is_found_by_id_principal_name_or_mail(string key)
        {
            // The result is compared on both the ID and the principal name, so a lookup by mail
            // must also return the user's principal name.
            var user = await service.GetUserAsync(key);
            Assert.Equal((UserId, UserPrincipalName), (user.Id, user.UserPrincipalName));
        }

        [Fact]
        public async Task Not_found_answers_become_null_or_false()
        {
            // Each missing-resource answer is turned into null or false instead of an exception.
            // This covers a connection without a schema, an unknown group, a group on an unknown
            // connection, an unknown connection and an unknown user.
            var id = await CreateConnectionAsync();
            Assert.Null(await service.GetSchemaAsync(id));
            Assert.Null(await service.GetGroupAsync(id, "nogroup"));
            Assert.Null(await service.GetGroupAsync("noconnection", "nogroup"));
            Assert.False(await service.RemoveGroupAsync(id, "nogroup"));
            Assert.False(await service.DeleteConnectionAsync("noconnection"));
            Assert.Null(await service.GetUserAsync("nobody@contoso.test"));
        }
    }
}
