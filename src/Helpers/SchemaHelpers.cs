using System;
using System.Linq;
using System.Text;
using MFilesAPI;
using Microsoft.Graph.Models.ExternalConnectors;

namespace GraphConnector.Helpers
{
    /// <summary>
    /// Maps vault property definitions and values to Graph schema properties and item values.
    /// </summary>
    public static class SchemaHelpers
    {
        /// <summary>
        /// Graph allows at most 32 characters in a schema property name.
        /// </summary>
        private const int MaxSchemaPropertyNameLength = 32;

        /// <summary>
        /// Makes a schema property name of the ASCII letters and digits of the name, at most 32 of
        /// them. Returns null when no valid character is left.
        /// </summary>
        public static string ToSchemaPropertyName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            var builder = new StringBuilder();
            foreach (var c in name.Where(c => c < 128 && char.IsLetterOrDigit(c)).Take(MaxSchemaPropertyNameLength))
                builder.Append(c);

            return builder.Length == 0 ? null : builder.ToString();
        }

        /// <summary>
        /// The schema property name of the property definition; its GUID serves when its name leaves
        /// no valid character.
        /// </summary>
        public static string ToSchemaPropertyNameWithGuidFallback(this PropertyDef propertyDef)
        {
            if (propertyDef == null)
                return null;

            return ToSchemaPropertyName(propertyDef.Name) ?? ToSchemaPropertyName(propertyDef.GUID);
        }

        /// <summary>
        /// The Graph property type that holds values of the vault data type.
        /// </summary>
        public static PropertyType ToSchemaPropertyType(MFDataType dataType)
        {
            switch (dataType)
            {
                case MFDataType.MFDatatypeInteger:
                case MFDataType.MFDatatypeInteger64:
                    return PropertyType.Int64;
                case MFDataType.MFDatatypeFloating:
                    return PropertyType.Double;
                case MFDataType.MFDatatypeDate:
                case MFDataType.MFDatatypeTimestamp:
                    return PropertyType.DateTime;
                case MFDataType.MFDatatypeBoolean:
                    return PropertyType.Boolean;
                case MFDataType.MFDatatypeMultiSelectLookup:
                    return PropertyType.StringCollection;
                default:
                    return PropertyType.String;
            }
        }

        /// <summary>
        /// The item value of the typed value, of the type that ToSchemaPropertyType gives for its
        /// data type; null for an empty value.
        /// </summary>
        public static object ToSchemaPropertyValue(TypedValue typedValue)
        {
            if (typedValue == null || typedValue.IsNULL())
                return null;

            switch (typedValue.DataType)
            {
                case MFDataType.MFDatatypeInteger:
                case MFDataType.MFDatatypeInteger64:
                    return Convert.ToInt64(typedValue.Value);
                case MFDataType.MFDatatypeFloating:
                    return Convert.ToDouble(typedValue.Value);
                case MFDataType.MFDatatypeDate:
                case MFDataType.MFDatatypeTimestamp:
                    var dateTime = Convert.ToDateTime(typedValue.Value);
                    return dateTime.Kind == DateTimeKind.Unspecified
                        ? DateTime.SpecifyKind(dateTime, DateTimeKind.Utc)
                        : dateTime.ToUniversalTime();
                case MFDataType.MFDatatypeBoolean:
                    return Convert.ToBoolean(typedValue.Value);
                case MFDataType.MFDatatypeMultiSelectLookup:
                    return typedValue.GetValueAsLookups().Select(l => l.DisplayValue).ToList();
                default:
                    return typedValue.DisplayValue;
            }
        }

        /// <summary>
        /// Finds the schema property that carries the semantic label.
        /// </summary>
        public static bool ValidatePropertyWithLabelExists(Schema schema, Label label, out Property property)
        {
            property = schema?.Properties?.FirstOrDefault(p => p?.Labels?.Contains(label) == true);
            return property != null;
        }

        /// <summary>
        /// Finds the schema property with the name, whatever its case.
        /// </summary>
        public static bool ValidatePropertyWithNameExists(Schema schema, string name, out Property property)
        {
            property = schema?.Properties?.FirstOrDefault(p => string.Equals(p?.Name, name, StringComparison.OrdinalIgnoreCase));
            return property != null;
        }
    }
}
