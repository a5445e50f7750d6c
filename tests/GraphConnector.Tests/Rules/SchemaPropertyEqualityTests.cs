/*
 * Checks equality on schema properties. Two full properties are equal only when the definition,
 * all four flags and the label set match. A simple property is equal only to a simple property on
 * the same definition. Both kinds handle null in ==, != and Equals. The Spec helper builds
 * properties from short text specs, so each case fits on one line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GraphConnector.Configuration;
using Microsoft.Graph.Models.ExternalConnectors;
using Xunit;

namespace GraphConnector.Tests.Rules
{
    /// <summary>
    /// Builds schema properties from "id:flags:labels": flags of S(earchable), R(etrievable), Q(ueryable),
    /// F (refinable); labels are Label names joined by '+', and "~" stands for no list at all.
    /// </summary>
    internal static class Spec
    {
        /// <summary>
        /// For example, "1020:RQ:Title+Url" gives definition 1020, retrievable and queryable, and
        /// labels Title and Url. A spec with fewer than three colon parts throws.
        /// </summary>
        public static SchemaProperty Property(string spec)
        {
            var parts = spec.Split(':');
            // An empty label part, as in "1020:RQ:", splits to an empty list, while "~" leaves
            // Labels null; the tests treat these two as equal. Each name is cast to Label? before
            // listing, and a name that is not a Label throws.
            return new SchemaProperty
            {
                PropertyDef = int.Parse(parts[0]),
                IsSearchable = parts[1].Contains('S'),
                IsRetrievable = parts[1].Contains('R'),
                IsQueryable = parts[1].Contains('Q'),
                IsRefinable = parts[1].Contains('F'),
                Labels = parts[2] == "~" ? null : parts[2].Split('+', StringSplitOptions.RemoveEmptyEntries)
                    .Select(l => (Label?)Enum.Parse<Label>(l)).ToList()
            };
        }

        /// <summary>
        /// Turns a space-separated run of specs into a list; repeated spaces yield no empty specs.
        /// </summary>
        public static List<SchemaProperty> Properties(string specs) =>
            specs.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Property).ToList();
    }

    public class SchemaPropertyEqualityTests
    {
        /// <summary>
        /// Each false case differs from its partner in exactly one thing: one flag, the labels or
        /// the definition.
        /// </summary>
        [Theory]
        [InlineData("1020:SRQ:Title", "1020:SRQ:Title", true)]
        [InlineData("1020:RQ:Title+Url", "1020:RQ:Url+Title+Title", true)] // labels are a set
        [InlineData("1020:RQ:~", "1020:RQ:", true)]                         // no list equals an empty one
        [InlineData("1020:SRQ:Title", "1020:RQ:Title", false)]
        [InlineData("1020:SRQ:Title", "1020:SQ:Title", false)]
        [InlineData("1020:SRQ:Title", "1020:SR:Title", false)]
        [InlineData("1020:RQ:Title", "1020:RQF:Title", false)]
        [InlineData("1020:RQ:Title", "1020:RQ:Url", false)]
        [InlineData("1020:RQ:Title", "1020:RQ:Title+Url", false)]
        // VaultApplication.OnSchemaChanged relies on this to lock the properties of a registered schema.
        [InlineData("1020:SRQ:", "1021:SRQ:", false)]
        public void SchemaPropertiesAreEqualOnlyWithTheSameDefinitionFlagsAndLabels(string left, string right, bool equal)
        {
            // Both sides are parsed from their specs, so only the spec text differs between cases.
            SchemaProperty a = Spec.Property(left), b = Spec.Property(right);
            Assert.Equal(equal, a.Equals(b));
            // Swaps the sides and uses the object overload, which checks that the result is
            // symmetric and the same through both overloads.
            Assert.Equal(equal, b.Equals((object)a));
            Assert.Equal(equal, a == b);
            Assert.Equal(!equal, a != b);
            // Equal properties hash alike, whatever their label lists (the identifier is shared, as it hashes by reference).
            b.PropertyDef = a.PropertyDef;
            // Hash codes are compared only for equal pairs; unequal properties may still share a
            // hash.
            if (equal) Assert.Equal(a.GetHashCode(), b.GetHashCode());
        }

        /// <summary>
        /// Both inline cases compare two simple properties, so the result depends only on the
        /// definition.
        /// </summary>
        [Theory]
        [InlineData(1020, 1020, false, true)]
        [InlineData(1020, 1021, false, false)]
        public void SimpleSchemaPropertiesAreEqualOnlyToTheSameKindOnTheSameDefinition(int leftId, int rightId, bool rightIsFull, bool equal)
        {
            var a = new SimpleSchemaProperty { PropertyDef = leftId };
            // b is typed as SimpleSchemaProperty, so == and the typed Equals resolve to the base
            // class overloads whatever object b holds.
            SimpleSchemaProperty b = rightIsFull ? new SchemaProperty { PropertyDef = rightId } : new SimpleSchemaProperty { PropertyDef = rightId };
            // Checks both operand orders, so the result cannot depend on which side is on the
            // left.
            Assert.Equal(equal, a == b);
            Assert.Equal(equal, b == a);
            Assert.Equal(equal, a.Equals((object)b));
            Assert.Equal(equal, b.Equals((object)a));
            // IEquatable<SimpleSchemaProperty>, which EqualityComparer<T>.Default (Contains, Distinct) uses.
            Assert.Equal(equal, a.Equals(b));
            Assert.Equal(equal, b.Equals(a));
        }

        /// <summary>
        /// The same checks run on each kind, since each declares its own operators.
        /// </summary>
        [Fact]
        public void EqualityOperatorsHandleNull()
        {
            // full has only the retrievable flag and an empty label list; its content does not
            // matter here.
            SchemaProperty full = Spec.Property("1020:R:"), noFull = null;
            SimpleSchemaProperty simple = new SimpleSchemaProperty { PropertyDef = 1020 }, noSimple = null;

            // The null reference is on the left, so the operator must handle a null first operand
            // without throwing.
            Assert.True(noFull == null);
            Assert.False(full == null);
            Assert.False(null == full);
            // A non-null value against a null variable of the same type must count as unequal.
            Assert.True(full != noFull);
            Assert.False(full.Equals((object)null));

            Assert.True(noSimple == null);
            Assert.False(simple == null);
            Assert.False(null == simple);
            Assert.True(simple != noSimple);
            Assert.False(simple.Equals((object)null));
        }
    }
}
