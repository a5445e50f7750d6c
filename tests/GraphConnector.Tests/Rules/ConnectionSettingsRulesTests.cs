/*
 * These tests check ConnectionSettings.IsValid and GetProperties against a small vault of property
 * definitions. Each validation test starts from Valid(), breaks one field, and uses
 * AssertValidation to expect either no errors or exactly one message containing a fragment of the
 * broken rule. Schemas come either from lists of property IDs for the default schema, or from
 * Spec.Properties strings for a custom schema. The last test checks the order and flags of the
 * default schema and that each call returns fresh objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GraphConnector.Configuration;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFilesAPI;
using Microsoft.Graph.Models.ExternalConnectors;
using Xunit;

namespace GraphConnector.Tests.Rules
{
    public class ConnectionSettingsRulesTests
    {
        /// <summary>
        /// Each call builds a new vault, so no test sees another test's property definitions.
        /// </summary>
        private static Vault NewVault()
        {
            var vault = new Vault();
            vault.AddPropertyDef(1020, "Project", MFDataType.MFDatatypeText);
            vault.AddPropertyDef(1021, "Project!", MFDataType.MFDatatypeText);  // schema name "Project" too
            vault.AddPropertyDef(1022, "Amount", MFDataType.MFDatatypeInteger);
            vault.AddPropertyDef(1023, "Created", MFDataType.MFDatatypeText);   // schema name of built-in 20
            vault.AddPropertyDef(1024, "PROJECT", MFDataType.MFDatatypeText);   // "Project" in other case
            return vault;
        }

        /// <summary>A valid connection on the default schema; each test breaks one thing.</summary>
        private static ConnectionSettings Valid() => new ConnectionSettings
        {
            Id = "MyVault1",
            Name = "My vault",
            ObjectType = 0,
            AdditionalSearchConditions = new SearchConditionsJA
            {
                new SearchConditionJA { PropertyDef = 1020, ConditionType = "Equal", Value = "Alpha" }
            }
        };

        /// <summary>Valid when expectedError is null; otherwise exactly one error, which names the rule.</summary>
        private static void AssertValidation(ConnectionSettings settings, string expectedError)
        {
            // Both the return value and the error list are checked. A rule that returns false
            // without a message, or a message with true, fails the test.
            var valid = settings.IsValid(NewVault(), out var errors);
            if (expectedError == null)
            {
                Assert.Empty(errors);
                Assert.True(valid);
                return;
            }
            Assert.False(valid);
            var error = Assert.Single(errors);
            // The match is a case-insensitive substring match, so the expected text only needs to
            // be a fragment of the message.
            Assert.Contains(expectedError, error, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// IDs of 3 to 32 characters pass; "ab" (2) and the 33-character ID fail. Reserved names
        /// such as "Microsoft", anything starting with it like "MicrosoftDocs", "Teams" and
        /// "SharePoint" are refused. Hyphens, spaces and the non-ASCII "ä" are refused too.
        /// </summary>
        [Theory]
        [InlineData("MyVault1", true)]
        [InlineData("abc", true)]
        [InlineData("A2345678901234567890123456789012", true)]   // 32
        [InlineData("ab", false)]
        [InlineData("A23456789012345678901234567890123", false)] // 33
        [InlineData("Microsoft", false)]
        [InlineData("MicrosoftDocs", false)]
        [InlineData("Teams", false)]
        [InlineData("SharePoint", false)]
        [InlineData("My-Vault", false)]
        [InlineData("My Vault", false)]
        [InlineData("MyVäult", false)]
        [InlineData("", false)]
        [InlineData(null, false)]
        public void IdIs3To32AsciiLettersOrDigitsAndNotReserved(string id, bool valid)
        {
            var settings = Valid();
            settings.Id = id;
            AssertValidation(settings, valid ? null : "The ID of");
        }

        /// <summary>
        /// The name is the character repeated length times, so ("n", 129) is 129 characters and
        /// fails while 128 passes. Three spaces count as blank and fail, as do empty and null.
        /// </summary>
        [Theory]
        [InlineData("n", 1, true)]
        [InlineData("n", 128, true)]
        [InlineData("n", 129, false)]
        [InlineData(" ", 3, false)]
        [InlineData("", 0, false)]
        [InlineData(null, 0, false)]
        public void NameIsRequiredAndAtMost128Characters(string character, int length, bool valid)
        {
            var settings = Valid();
            settings.Name = character == null ? null : string.Concat(Enumerable.Repeat(character, length));
            AssertValidation(settings, valid ? null : "The name of");
        }

        [Theory]
        [InlineData("ObjectTypeNull", "object type")]
        [InlineData("ObjectTypeEmpty", "object type")]
        [InlineData("ConditionsNull", "search condition")]
        [InlineData("ConditionsEmpty", "search condition")]
        public void ObjectTypeAndSearchConditionsAreRequired(string missing, string expectedError)
        {
            var settings = Valid();
            switch (missing)
            {
                case "ObjectTypeNull": settings.ObjectType = null; break;
                // An MFIdentifier with nothing set counts as a missing object type, just like
                // null.
                case "ObjectTypeEmpty": settings.ObjectType = new MFIdentifier(); break;
                case "ConditionsNull": settings.AdditionalSearchConditions = null; break;
                case "ConditionsEmpty": settings.AdditionalSearchConditions = new SearchConditionsJA(); break;
            }
            AssertValidation(settings, expectedError);
        }

        /// <summary>
        /// With defaults, properties are the IDs of simple properties; without, Spec.Properties of the
        /// custom schema.
        /// </summary>
        [Theory]
        [InlineData(false, "0:SRQ:Title 1020:RQF:", null)]
        [InlineData(false, "", "necessary properties")]
        [InlineData(false, "0:SRQ: 1020:SRQ:", "must set the semantic label 'Title'")]
        [InlineData(false, "0:SRQ:Title 1020:RQ:Title", "for one property only")]
        [InlineData(false, "0:RQ:Title 1020:RQF:", "at least one property as searchable")]
        [InlineData(false, "0:SRQ:Title 1020:SRQF:", "both searchable and refinable")]
        [InlineData(false, "0:SRQ:Title 1022:SRQ:", "Only text and value list-based")]
        [InlineData(false, "0:SRQ:Title 9999:RQ:", "property 9999")]
        [InlineData(false, "0:SRQ:Title 1020:RQ: 1021:RQ:", "two properties with the name")]
        [InlineData(false, "0:SRQ:Title 1020:RQ: 1024:RQ:", "two properties with the name")] // names differ only in case
        [InlineData(true, "", null)]
        [InlineData(true, "1020 1022 0 1023 1021", null)] // duplicates of earlier names are dropped, not reported
        [InlineData(true, "9999", "property 9999")]
        public void SchemaHasOneTitleASearchablePropertyNoConflictsAndKnownUniqueProperties(bool useDefaults, string properties, string expectedError)
        {
            var settings = Valid();
            settings.UseSchemaDefaults = useDefaults;
            // The flag picks the source of the schema. With defaults, the string is a list of
            // property IDs; without them, it is a Spec string where each entry is ID, flags and
            // label. In the flags, S marks searchable and F refinable, as the expected errors
            // show.
            if (useDefaults)
                settings.SimpleProperties = properties.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(id => new SimpleSchemaProperty { PropertyDef = int.Parse(id) }).ToList();
            else
                settings.ComplexProperties = Spec.Properties(properties);
            AssertValidation(settings, expectedError);
        }

        /// <summary>
        /// The five defaults come first in a fixed order (OnSchemaChanged compares by position), then the
        /// simple properties whose schema name is not taken yet; simple ones are searchable when text.
        /// </summary>
        [Theory]
        [InlineData("", "0 25 23 20 21", "0 25 23")]
        [InlineData("1020", "0 25 23 20 21 1020", "0 25 23 1020")]
        [InlineData("1022", "0 25 23 20 21 1022", "0 25 23")]
        [InlineData("0 1020 1021", "0 25 23 20 21 1020", "0 25 23 1020")]
        [InlineData("1023 1022", "0 25 23 20 21 1022", "0 25 23")]
        public void DefaultSchemaIsTheFiveDefaultsPlusSimpleProperties(string simple, string expectedIds, string expectedSearchable)
        {
            // For example, simple "0 1020 1021" gives "0 25 23 20 21 1020". Here 0 is already a
            // default and 1021 has the same schema name as 1020, so both are dropped; the
            // searchable ones are "0 25 23 1020".
            var settings = Valid();
            settings.SimpleProperties = simple.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(id => new SimpleSchemaProperty { PropertyDef = int.Parse(id) }).ToList();
            var vault = NewVault();

            var properties = settings.GetProperties(vault).ToList();

            // Property 1022 is an integer, so it is listed but not searchable. In the "1023 1022"
            // case, 1023 is dropped because its name matches built-in 20.
            Assert.Equal(expectedIds, string.Join(" ", properties.Select(p => p.PropertyDef.ID)));
            Assert.Equal(expectedSearchable, string.Join(" ", properties.Where(p => p.IsSearchable).Select(p => p.PropertyDef.ID)));
            // Every property, default or simple, is retrievable and queryable, and none is
            // refinable.
            Assert.All(properties, p => Assert.True(p.IsRetrievable && p.IsQueryable && !p.IsRefinable));
            Assert.Equal(new Label?[] { Label.Title }, properties[0].Labels);

            // The defaults are handed out as copies: changing a result leaves the next one intact.
            properties[0].Labels.Clear();
            properties[0].IsSearchable = false;
            // A second call after the edits must still give a searchable first property with the
            // Title label. If the defaults were shared instances, this would fail.
            var again = settings.GetProperties(vault).First();
            Assert.True(again.IsSearchable);
            Assert.Equal(new Label?[] { Label.Title }, again.Labels);
        }
    }
}
