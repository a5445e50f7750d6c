/*
 * Checks that the filter for Graph identities and the filter for vault identities hide or keep an
 * email and a GUID in logged text, based on the log sensitivity level and the hide flags. Each
 * case builds a flag list, runs both filters on one id that holds both values, and checks each
 * returned text for the identity type and for each value.
 */
using System.Collections.Generic;
using GraphConnector.Logging.Sensitivity.Filters;
using GraphConnector.Models;
using MFiles.VAF.Configuration.Logging;
using Microsoft.Graph.Models.ExternalConnectors;
using Xunit;

namespace GraphConnector.Tests.Rules
{
    public class IdentityLogSensitivityFilterTests
    {
        /// <summary>
        /// The id is built from these two fixed values, so each one can be found by exact substring
        /// in the filtered text.
        /// </summary>
        private const string Email = "jane.doe@example.com";
        private const string Guid = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";

        /// <summary>
        /// Low hides both kinds whatever the flags; Medium hides what the flags name; High hides nothing.
        /// Both filters follow the same rules, and the type is always written.
        /// </summary>
        [Theory]
        [InlineData(LogSensitivity.Low, false, false, false, false)]
        [InlineData(LogSensitivity.Low, true, false, false, false)]
        [InlineData(LogSensitivity.Low, false, true, false, false)]
        [InlineData(LogSensitivity.Low, true, true, false, false)]
        [InlineData(LogSensitivity.Medium, false, false, true, true)]
        [InlineData(LogSensitivity.Medium, true, false, false, true)]
        [InlineData(LogSensitivity.Medium, false, true, true, false)]
        [InlineData(LogSensitivity.Medium, true, true, false, false)]
        [InlineData(LogSensitivity.High, false, false, true, true)]
        [InlineData(LogSensitivity.High, true, false, true, true)]
        [InlineData(LogSensitivity.High, false, true, true, true)]
        [InlineData(LogSensitivity.High, true, true, true, true)]
        public void IdentitiesShowEmailsAndGuidsAsLevelAndFlagsAllow(LogSensitivity level, bool hideEmails, bool hideEntraIds, bool emailShown, bool guidShown)
        {
            // A case with neither hide flag passes an empty list, not null. At Medium with an
            // empty list, both values stay visible.
            var flags = new List<SensitivityFlag>();
            if (hideEmails) flags.Add(GraphConnectorExtensionsNLogManager.HideUserEmails);
            if (hideEntraIds) flags.Add(GraphConnectorExtensionsNLogManager.HideUserEntraIDs);
            // Both values share one id, so a single call shows whether the filter masks each one
            // on its own flag.
            var id = $"{Email} {Guid}";

            // The last two arguments are passed as null in every case, so the result depends only
            // on the identity, level and flags.
            var graph = new IdentityLogSensitivityFilter().FilterValueForLogging(
                new Identity { Id = id, Type = IdentityType.User }, level, flags, null, null);
            var vault = new MFilesIdentityLogSensitivityFilter().FilterValueForLogging(
                new MFilesIdentity { Id = id, Type = MFilesIdentityType.Group }, level, flags, null, null);

            // Pairs each result with the type name its identity was given: "User" for the Graph
            // identity and "Group" for the vault one.
            foreach (var (text, type) in new[] { (graph, "User"), (vault, "Group") })
            {
                Assert.Contains(type, text);
                // A hidden value only has to be absent as an exact substring; the test does not
                // check what replaces it.
                Assert.Equal(emailShown, text.Contains(Email));
                Assert.Equal(guidShown, text.Contains(Guid));
            }
        }
    }
}
