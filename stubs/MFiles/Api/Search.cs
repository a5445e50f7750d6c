// Stand-in for the M-Files server API (MFilesAPI): search conditions, evaluated by the in-memory vault.
// Not the vendor's library; only the members that the project calls. See README.md.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MFilesAPI
{
    public class Expression
    {
        /// <summary>The property definition whose value the condition tests.</summary>
        public int DataPropertyValuePropertyDef { get; set; }
    }

    public class SearchCondition
    {
        public Expression Expression { get; set; } = new Expression();
        public MFConditionType ConditionType { get; set; } = MFConditionType.MFConditionTypeEqual;
        public TypedValue TypedValue { get; set; } = new TypedValue();

        /// <summary>Whether the given property values meet this condition.</summary>
        public bool IsMetBy(PropertyValues properties)
        {
            // IsMetBy has no counterpart in the M-Files API, where the server evaluates search
            // conditions. Here a missing property counts as null, and Equal or NotEqual on a
            // lookup or multi-select lookup asks whether any selected item ID equals the expected
            // ID.
            var actual = properties?.SearchForProperty(Expression.DataPropertyValuePropertyDef)?.TypedValue?.Value;
            var expected = TypedValue?.Value;
            var lookups = actual switch
            {
                Lookup l => new[] { l.Item },
                IEnumerable<Lookup> ls => ls.Select(l => l.Item).ToArray(),
                _ => null
            };
            if (lookups != null && expected != null && ConditionType is MFConditionType.MFConditionTypeEqual or MFConditionType.MFConditionTypeNotEqual)
            {
                var id = expected is Lookup el ? el.Item : Convert.ToInt32(expected);
                return lookups.Contains(id) == (ConditionType == MFConditionType.MFConditionTypeEqual);
            }
            if (ConditionType == MFConditionType.MFConditionTypeContains)
                return actual?.ToString()?.IndexOf(expected?.ToString() ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
            var comparison = Compare(actual, expected);
            return ConditionType switch
            {
                MFConditionType.MFConditionTypeEqual => comparison == 0,
                MFConditionType.MFConditionTypeNotEqual => comparison != 0,
                MFConditionType.MFConditionTypeGreaterThan => actual != null && comparison > 0,
                MFConditionType.MFConditionTypeLessThan => actual != null && comparison < 0,
                MFConditionType.MFConditionTypeGreaterThanOrEqual => actual != null && comparison >= 0,
                MFConditionType.MFConditionTypeLessThanOrEqual => actual != null && comparison <= 0,
                _ => false
            };
        }

        private static int Compare(object actual, object expected)
        {
            if (actual == null || expected == null)
                return actual == null && expected == null ? 0 : (actual == null ? -1 : 1);
            // Dates are compared in UTC, so a local time and a UTC time of the same instant count
            // as equal.
            if (actual is DateTime a && expected is DateTime e)
                return a.ToUniversalTime().CompareTo(e.ToUniversalTime());
            if (actual is string || expected is string)
                return string.Compare(actual.ToString(), expected.ToString(), StringComparison.OrdinalIgnoreCase);
            return Convert.ToDouble(actual).CompareTo(Convert.ToDouble(expected));
        }
    }

    public interface SearchConditions : IEnumerable
    {
        int Count { get; }
        /// <summary>Inserts the condition at the index, or appends it when the index is -1.</summary>
        void Add(int index, SearchCondition condition);
    }

    public class SearchConditionsClass : SearchConditions
    {
        private readonly List<SearchCondition> conditions = new List<SearchCondition>();
        public int Count => conditions.Count;
        public void Add(int index, SearchCondition condition)
        {
            if (index < 0) conditions.Add(condition);
            else conditions.Insert(index, condition);
        }
        public IEnumerator GetEnumerator() => conditions.GetEnumerator();
    }
}
