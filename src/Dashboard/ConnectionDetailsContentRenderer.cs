/*
 * Builds the "Connections" dashboard panel from a sequence of ConnectionDetails. Render walks the
 * connections together with their positions and has CreateConnectionListItem turn each non-null
 * one into a list item. A connection with errors gets a red error list and no commands. Any other
 * connection gets its description, a status table from CreateConnectionTable, and command buttons
 * from GetConnectionCommands whose IDs end with the connection's position. The graphApiBetaVersion
 * flag is passed down only to decide whether the table shows a "Synced Items" column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GraphConnector.Helpers;
using GraphConnector.Models;
using MFiles.VAF;
using MFiles.VAF.Configuration.Domain.Dashboards;
using MFiles.VAF.Extensions;
using MFiles.VAF.Extensions.Dashboards;

namespace GraphConnector.Dashboard
{
    /// <summary>
    /// A renderer that provides dashboard content about
    /// various connection's configuration and status
    /// </summary>
    public class ConnectionDetailsContentRenderer : IConnectionDetailsContentRenderer
    {
        /// <summary>
        /// Renderers dashboard panel based on the connection details given in parameters
        /// </summary>
        /// <param name="connections">All the connection details</param>
        /// <param name="graphApiBetaVersion">Is Graph API in use Beta</param>
        /// <returns>Renderer dash board panel</returns>
        public DashboardPanelEx Render(IEnumerable<ConnectionDetails> connections, bool graphApiBetaVersion)
        {
            // This empty InnerContent is only a placeholder; it is replaced further down by a
            // collection holding just the connection list.
            var panel = new DashboardPanelEx
            {
                Title = "Connections",
                InnerContent = new DashboardContentCollection(),
            };

            // Add list of connections
            var list = new DashboardList();
            // A null input is treated as an empty array. Indexes are taken over the whole array,
            // null entries included, so a skipped null still uses up a position and each later
            // connection keeps its original position for its command IDs.
            foreach (var (connection, i) in (connections?.ToArray() ?? Array.Empty<ConnectionDetails>()).WithIndex())
            {
                // Null entries produce no list item at all.
                if (connection != null)
                {
                    // If Items is null the null-conditional call silently adds nothing, and the
                    // placeholder branch below also adds nothing.
                    list.Items?.Add(CreateConnectionListItem(graphApiBetaVersion, connection, i));
                }
            }

            // If no connections found, add default list item
            if (!(list.Items?.Any() ?? false))
            {
                // Reached both when every entry was null and when the input was empty, so the
                // panel always has at least one visible row when Items exists.
                list.Items?.Add(
                    new DashboardListItemEx
                    {
                        Title = "No connections configured.",
                    });
            }

            // Add connection list as the inner content
            panel.InnerContent = new DashboardContentCollection
            {
                list,
            };
            return panel;
        }

        /// <summary>
        /// Creates a rendered list item for a single given connection details
        /// </summary>
        private static DashboardListItemEx CreateConnectionListItem(bool graphApiBetaVersion, ConnectionDetails connection, int connectionIdx)
        {
            var item = new DashboardListItemEx
            {
                Title = connection?.Name.EscapeXmlForDashboard(),
                Commands = new List<DashboardCommand>(),
            };

            // Add commands for active connection
            item.Commands.AddRange(GetConnectionCommands(connection, connectionIdx) ?? new List<DashboardDomainCommandEx>());

            // If some connections or configurations are invalid,
            // display error message with all the possible errors.
            if (connection?.Errors?.Any() == true)
            {
                // The heading and every error are escaped separately, then wrapped in markup built
                // here, so only the span, br and list tags reach the dashboard unescaped.
                var line = "Connection configuration contains the following errors:";
                var listItems = connection.Errors.Select(e => $"<li>{e.EscapeXmlForDashboard()}</li>");
                var content = "<span style='color: #D64554'>" +
                              $"{line.EscapeXmlForDashboard()}<br/>" +
                              $"<ul>{string.Join("", listItems)}</ul>" +
                              "</span>";
                // This replaces the description and table entirely, so a connection with errors
                // shows neither its status nor its sync times.
                item.InnerContent = new DashboardContentCollection
                {
                    new DashboardCustomContent(content),
                };
            }
            else
            {
                // Otherwise render connection table
                item.InnerContent = new DashboardContentCollection
                {
                    new DashboardCustomContent($"<em>{connection?.Description.EscapeXmlForDashboard()}</em>"),
                    CreateConnectionTable(connection, graphApiBetaVersion),
                };
            }

            // Commands were added before this branch, but GetConnectionCommands yields none for a
            // connection with errors, so an error item carries no buttons.
            return item;
        }

        /// <summary>
        /// Renders a table that contains the following information about connection:
        /// <list type="bullet">
        ///     <item><description>Status</description></item>
        ///     <item><description>Last Quick Sync</description></item>
        ///     <item><description>Last Full Sync</description></item>
        /// </list>
        /// </summary>
        /// <param name="connection">The connection to render</param>
        /// <returns>The rendered table</returns>
        private static DashboardTable CreateConnectionTable(ConnectionDetails connection, bool graphApiBetaVersion)
        {
            var table = new DashboardTable();

            // A null connection gets a bare table with no headers or styles.
            if (connection == null)
                return table;

            table.Styles?.Add("margin", "16px 0px");

            // Add headers
            var headerRow = table.AddRow(DashboardTableRowType.Header);
            // Header cells and content cells are added under the same graphApiBetaVersion
            // condition and in the same order, so the columns line up. Change both rows together.
            headerRow?.AddCells("Connection State");

            if (graphApiBetaVersion)
            {
                headerRow?.AddCells("Synced Items");
            }

            headerRow?.AddCells("Last Quick Sync", "Last Full Sync");

            // Computed once because it is used both in the escaped cell content and in the tooltip
            // text.
            var connectionState = GetUserFriendlyConnectionState(connection.State);

            // Add values
            var contentRow = table.AddRow(DashboardTableRowType.Contents);
            // The state picks both the label and the icon, and the icon path is turned into a data
            // URI so that it is embedded in the markup.
            var connectionStateContent = new DashboardCustomContentEx(connectionState.EscapeXmlForDashboard())
            {
                Icon = DashboardHelpersEx.ImageFileToDataUri(GetConnectionStateIcon(connection.State)),
            };
            contentRow?.AddCell(connectionStateContent);

            if (graphApiBetaVersion)
            {
                // Shows "-" when the ingested count has not been obtained, keeping the column
                // present but empty-looking.
                contentRow?.AddCell(connection.IngestedItemsCount.HasValue ? connection.IngestedItemsCount.Value.ToString() : "-");
            }

            // Sync times appear as a relative offset from the last run, or "Never" when the sync
            // has no recorded time.
            contentRow?.AddCell(
                connection.LastQuickSync.HasValue
                    ? connection.LastQuickSync.Value.ToTimeOffset(FormattingExtensionMethods.DateTimeRepresentationOf.LastRun)
                    : "Never");

            contentRow?.AddCell(
                connection.LastFullSync.HasValue
                    ? connection.LastFullSync.Value.ToTimeOffset(FormattingExtensionMethods.DateTimeRepresentationOf.LastRun)
                    : "Never");

            // Set tooltip text
            var toolTip = $"ID: {connection.Id.EscapeXmlForDashboard()} \n" +
                          $"State: {connectionState}";

            // The tooltip gives the exact local timestamps that the cells only show as relative
            // offsets. Each line is appended only when its sync time exists.
            if (connection.LastQuickSync.HasValue)
            {
                var timestamp = connection.LastQuickSync.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                toolTip += $" \n" +
                           $"Last quick sync occurred at {timestamp}";
            }

            if (connection.LastFullSync.HasValue)
            {
                var timestamp = connection.LastFullSync.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                toolTip += $" \n" +
                           $"Last full sync occurred at {timestamp}";
            }

            // The tooltip is attached to the whole values row, not to a single cell.
            contentRow?.Attributes?.Add("title", toolTip);

            return table;
        }

        /// <summary>
        /// Returns the readable name for the given connection state
        /// </summary>
        /// <param name="connState">The connection state</param>
        /// <returns>User facing connection state</returns>
        private static string GetUserFriendlyConnectionState(ConnectionState connState)
        {
            // RegisteringSchema gets custom text that warns of the wait. Every other state is
            // derived from its enum member name, so renaming an enum member changes what users
            // see.
            switch (connState)
            {
                case ConnectionState.RegisteringSchema:
                    return "Registering Schema (may take ~10 minutes)";
                default:
                    return StringHelpers.PascalCaseToCapitalizedText(connState.ToString());
            }
        }

        /// <summary>
        /// Returns the icon path for the given connection state
        /// </summary>
        private static string GetConnectionStateIcon(ConnectionState state)
        {
            // States not listed here, RegisteringSchema included, fall through to the Running
            // icon.
            return state switch
            {
                ConnectionState.Active => "Resources/Images/enabled.png",
                ConnectionState.ErrorInCreation or
                    ConnectionState.ErrorInSchemaRegistration or
                    ConnectionState.ErrorInDeletion => "Resources/Images/Failed.png",
                ConnectionState.Draft => "Resources/Images/Waiting.png",
                ConnectionState.Deleted => "Resources/Images/canceled.png",
                _ => "Resources/Images/Running.png",
            };
        }

        /// <summary>
        /// Returns available commands for the given connection
        /// </summary>
        private static IEnumerable<DashboardDomainCommandEx> GetConnectionCommands(ConnectionDetails connection, int connectionIdx)
        {
            // Connections with errors get no commands, which matches the error-only rendering in
            // CreateConnectionListItem.
            if (connection == null || connection.Errors?.Any() == true)
                yield break;

            // Each command is gated independently by an Allows* check on the state, so one state
            // can offer several buttons. Each command ID is its command constant followed by the
            // connection's position, for example Create followed by 2 for the third position,
            // which keeps the IDs distinct across connections.
            if (connection.State.AllowsConnectionCreation())
                yield return new DashboardDomainCommandEx
                {
                    Title = "Activate Connection",
                    ToolTip = "Creates the connection and registers schema",
                    Icon = "Resources/Images/Completed.png",
                    DomainCommandID = $"{Constants.Commands.Create}{connectionIdx}",
                    CommandWithIconStyle = DashboardCommandWithIconStyle.BackgroundImage,
                };

            if (connection.State.AllowsSchemaRegistration())
                yield return new DashboardDomainCommandEx
                {
                    Title = "Register Schema",
                    ToolTip = "Registers schema for this connection",
                    Icon = "Resources/Images/property.png",
                    DomainCommandID = $"{Constants.Commands.RegisterSchema}{connectionIdx}",
                    CommandWithIconStyle = DashboardCommandWithIconStyle.BackgroundImage,
                };

            // AllowsSync gates both Sync ACLs and Sync Data, so these two buttons always appear
            // together.
            if (connection.State.AllowsSync())
                yield return new DashboardDomainCommandEx
                {
                    Title = "Sync ACLs",
                    ToolTip = "Syncs access control lists for connection",
                    Icon = "Resources/Images/key.png",
                    DomainCommandID = $"{Constants.Commands.SyncAcls}{connectionIdx}",
                    CommandWithIconStyle = DashboardCommandWithIconStyle.BackgroundImage,
                };

            if (connection.State.AllowsSync())
                yield return new DashboardDomainCommandEx
                {
                    Title = "Sync Data",
                    ToolTip = "Syncs data for connection",
                    Icon = "Resources/Images/Attention.png",
                    DomainCommandID = $"{Constants.Commands.SyncData}{connectionIdx}",
                    CommandWithIconStyle = DashboardCommandWithIconStyle.BackgroundImage,
                };

            if (connection.State.AllowsPurge())
                yield return new DashboardDomainCommandEx
                {
                    Title = "Purge Data",
                    ToolTip = "Purges data from connection",
                    Icon = "Resources/Images/trashbin.png",
                    DomainCommandID = $"{Constants.Commands.PurgeData}{connectionIdx}",
                    CommandWithIconStyle = DashboardCommandWithIconStyle.BackgroundImage,
                };

            // Delete All is checked last, so when it is allowed it is always the final button.
            if (connection.State.AllowsConnectionDeletion())
                yield return new DashboardDomainCommandEx
                {
                    Title = "Delete All",
                    ToolTip = "Deletes the connection, schema, and all its contents",
                    Icon = "Resources/Images/conflicts.png",
                    DomainCommandID = $"{Constants.Commands.Delete}{connectionIdx}",
                    CommandWithIconStyle = DashboardCommandWithIconStyle.BackgroundImage,
                };
        }
    }
}
