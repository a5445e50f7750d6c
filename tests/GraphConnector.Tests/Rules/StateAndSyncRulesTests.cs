/*
 * Checks two helpers. The first picks the later of the last full and quick sync times and reports
 * which kind it was. The second is a set of connection state rules, and each rule must allow
 * exactly a listed set of states. The state test runs each rule over every ConnectionState value,
 * so a rule that allows any unlisted state also fails.
 */
using System;
using System.Globalization;
using System.Linq;
using GraphConnector.Helpers;
using GraphConnector.Models;
using Xunit;

namespace GraphConnector.Tests.Rules
{
    public class StateAndSyncRulesTests
    {
        /// <summary>
        /// Neither time gives a null time and a false flag. A single time wins, and otherwise the
        /// later wins; on a tie the quick sync is reported.
        /// </summary>
        [Theory]
        [InlineData(null, null, null, false)]
        [InlineData(null, "2024-05-02T10:00:00", "2024-05-02T10:00:00", true)]
        [InlineData("2024-05-02T10:00:00", null, "2024-05-02T10:00:00", false)]
        [InlineData("2024-05-02T10:00:01", "2024-05-02T10:00:00", "2024-05-02T10:00:01", false)]
        [InlineData("2024-05-02T10:00:00", "2024-05-02T10:00:01", "2024-05-02T10:00:01", true)]
        [InlineData("2024-05-02T10:00:00", "2024-05-02T10:00:00", "2024-05-02T10:00:00", true)] // a tie goes to the quick sync
        public void LatestSyncIsTheLaterOfFullAndQuick(string full, string quick, string expected, bool expectedQuick)
        {
            // The result comes back through two out values, the time and whether it came from the
            // quick sync.
            DateTimeHelpers.LatestSync(Parse(full), Parse(quick), out var timestamp, out var isQuick);

            Assert.Equal(Parse(expected), timestamp);
            Assert.Equal(expectedQuick, isQuick);
        }

        /// <summary>
        /// Inputs and expected values go through the same parse, so they compare like for like;
        /// null stays null and means no sync of that kind.
        /// </summary>
        private static DateTime? Parse(string text) =>
            text == null ? null : DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);

        /// <summary>Each rule allows exactly the listed states, of all the states there are.</summary>
        [Theory]
        [InlineData(nameof(ConnectionStateHelpers.AllowsConnectionDetailsChange), "Draft ErrorInCreation")]
        [InlineData(nameof(ConnectionStateHelpers.AllowsSchemaChange), "Draft CreatingConnection ConnectionCreated ErrorInCreation ErrorInSchemaRegistration")]
        [InlineData(nameof(ConnectionStateHelpers.AllowsConnectionDeletion), "ConnectionCreated RegisteringSchema Active ErrorInSchemaRegistration ErrorInDeletion")]
        [InlineData(nameof(ConnectionStateHelpers.AllowsConnectionCreation), "Draft ErrorInCreation")]
        [InlineData(nameof(ConnectionStateHelpers.AllowsSchemaRegistration), "ConnectionCreated RegisteringSchema ErrorInSchemaRegistration")]
        [InlineData(nameof(ConnectionStateHelpers.AllowsSync), "Active")]
        [InlineData(nameof(ConnectionStateHelpers.AllowsPurge), "Active")]
        public void StateRuleAllowsExactlyTheseStates(string rule, string allowedStates)
        {
            // Maps each rule name to its method; an unknown name throws, so a mistyped case fails
            // and is not skipped.
            Func<ConnectionState, bool> allows = rule switch
            {
                nameof(ConnectionStateHelpers.AllowsConnectionDetailsChange) => ConnectionStateHelpers.AllowsConnectionDetailsChange,
                nameof(ConnectionStateHelpers.AllowsSchemaChange) => ConnectionStateHelpers.AllowsSchemaChange,
                nameof(ConnectionStateHelpers.AllowsConnectionDeletion) => ConnectionStateHelpers.AllowsConnectionDeletion,
                nameof(ConnectionStateHelpers.AllowsConnectionCreation) => ConnectionStateHelpers.AllowsConnectionCreation,
                nameof(ConnectionStateHelpers.AllowsSchemaRegistration) => ConnectionStateHelpers.AllowsSchemaRegistration,
                nameof(ConnectionStateHelpers.AllowsSync) => ConnectionStateHelpers.AllowsSync,
                nameof(ConnectionStateHelpers.AllowsPurge) => ConnectionStateHelpers.AllowsPurge,
                _ => throw new ArgumentException(rule)
            };

            // Enum.Parse throws on a misspelled state name. Both sequences are sorted because
            // Assert.Equal compares them in order.
            var expected = allowedStates.Split(' ').Select(Enum.Parse<ConnectionState>).OrderBy(s => s);
            // Tests every ConnectionState value, so a state added to the enum and allowed by a
            // rule shows up as a failure until it is listed.
            var actual = Enum.GetValues<ConnectionState>().Where(allows).OrderBy(s => s);
            Assert.Equal(expected, actual);
        }
    }
}
