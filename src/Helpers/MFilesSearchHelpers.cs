using System;
using System.Collections.Generic;
using System.Linq;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFilesAPI;

namespace GraphConnector.Helpers
{
    public static class MFilesSearchHelpers
    {
        /// <summary>
        /// Whether two sets of configured search conditions select the same objects: the same
        /// conditions in the same order, each on the same property, with the same comparison and value.
        /// A missing set equals an empty one.
        /// </summary>
        public static bool SearchConditionsEqual(SearchConditionsJA oldConditions, SearchConditionsJA newConditions)
        {
            var oldList = ToList(oldConditions);
            var newList = ToList(newConditions);

            if (oldList.Count != newList.Count)
                return false;

            return oldList.Zip(newList, ConditionsEqual).All(equal => equal);
        }

        /// <summary>
        /// A condition that compares the built-in property with the timestamp.
        /// </summary>
        public static SearchCondition ConstructSearchCondition(MFBuiltInPropertyDef propertyDef, MFConditionType conditionType, DateTime value)
        {
            var condition = new SearchCondition { ConditionType = conditionType };
            condition.Expression.DataPropertyValuePropertyDef = (int)propertyDef;
            condition.TypedValue.SetValue(MFDataType.MFDatatypeTimestamp, value);
            return condition;
        }

        private static List<SearchCondition> ToList(SearchConditionsJA conditions)
        {
            return conditions?.ToApiObject()?.Cast<SearchCondition>().ToList() ?? new List<SearchCondition>();
        }

        private static bool ConditionsEqual(SearchCondition first, SearchCondition second)
        {
            return first.Expression?.DataPropertyValuePropertyDef == second.Expression?.DataPropertyValuePropertyDef &&
                   first.ConditionType == second.ConditionType &&
                   first.TypedValue?.DataType == second.TypedValue?.DataType &&
                   first.TypedValue?.DisplayValue == second.TypedValue?.DisplayValue;
        }
    }
}
