// Stand-in for the vault application framework's configuration types (MFiles.VAF.Configuration and its
// .AdminConfigurations, .JsonAdaptor and .Validation): editor attributes, identifiers, search conditions
// in a small JSON form, validation and admin commands. Not the vendor's library; see README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using MFiles.VAF.Common;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MFiles.VAF.Configuration
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public class JsonConfEditorAttribute : Attribute
    {
        public string Label { get; set; }
        public string HelpText { get; set; }
        public bool IsRequired { get; set; }
        public object DefaultValue { get; set; }
        public bool Hidden { get; set; }
        public string ChildName { get; set; }
        public string HideWhen { get; set; }
        public string ShowWhen { get; set; }
        public string NameMember { get; set; }
    }

    public class JsonConfIntegerEditorAttribute : JsonConfEditorAttribute
    {
        public int Min { get; set; }
        public int Max { get; set; }
    }

    public class TextEditorAttribute : JsonConfEditorAttribute
    {
        public string RegExMask { get; set; }
        public int MaxLength { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class MFObjTypeAttribute : Attribute
    {
        public bool Required { get; set; }
        public bool AllowEmpty { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class MFPropertyDefAttribute : Attribute
    {
        public bool Required { get; set; }
        public bool AllowEmpty { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class SecurityAttribute : Attribute
    {
        public enum UserLevel
        {
            None,
            VaultAdmin,
            Administrators,
            SysAdmins,
            SCAdmin
        }

        public UserLevel ChangeBy { get; set; }
        public UserLevel ViewBy { get; set; }
        public bool IsPassword { get; set; }
    }

    /// <summary>An object type, property definition or other vault element named by ID, alias or GUID.</summary>
    [JsonConverter(typeof(MFIdentifierJsonConverter))]
    public class MFIdentifier
    {
        public MFIdentifier() { }
        public MFIdentifier(int id) => ID = id;

        public int ID { get; set; } = -1;
        public string Alias { get; set; }
        public string Guid { get; set; }
        /// <summary>
        /// An alias or GUID is never turned into an ID in this stub, so only an identifier with an
        /// ID counts as resolved; the framework's MFIdentifier can resolve an alias or GUID against
        /// the vault.
        /// </summary>
        public bool IsResolved => ID >= 0;
        public bool IsEmpty => ID < 0 && string.IsNullOrEmpty(Alias) && string.IsNullOrEmpty(Guid);

        public static implicit operator MFIdentifier(int id) => new MFIdentifier(id);
        public static explicit operator int(MFIdentifier identifier) =>
            identifier?.ID ?? throw new InvalidCastException("The identifier is not set.");

        public override string ToString() => IsResolved ? ID.ToString() : Alias ?? Guid ?? string.Empty;
    }

    /// <summary>Reads an identifier from a number, a text (ID, GUID or alias) or an object; writes its ID, or else its alias.</summary>
    public class MFIdentifierJsonConverter : JsonConverter<MFIdentifier>
    {
        public override MFIdentifier ReadJson(JsonReader reader, Type objectType, MFIdentifier existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            if (token.Type == JTokenType.Null) return null;
            if (token.Type == JTokenType.Integer) return new MFIdentifier((int)token);
            if (token is JObject o)
                return new MFIdentifier { ID = (int?)o["ID"] ?? -1, Alias = (string)o["Alias"], Guid = (string)o["GUID"] };
            var text = (string)token;
            if (int.TryParse(text, out var id)) return new MFIdentifier(id);
            return text.StartsWith("{") ? new MFIdentifier { Guid = text } : new MFIdentifier { Alias = text };
        }

        public override void WriteJson(JsonWriter writer, MFIdentifier value, JsonSerializer serializer)
        {
            if (value == null) writer.WriteNull();
            else if (value.IsResolved) writer.WriteValue(value.ID);
            else writer.WriteValue(value.Alias ?? value.Guid);
        }
    }

    public enum ValidationFindingType
    {
        Info,
        Warning,
        Error
    }

    /// <summary>One finding of a configuration's validation; an Error finding refuses the save.</summary>
    public class ValidationFinding
    {
        public ValidationFinding(ValidationFindingType type, string source, string message)
        {
            Type = type;
            Source = source;
            Message = message;
        }

        public ValidationFindingType Type { get; }
        public string Source { get; }
        public string Message { get; }
        public override string ToString() => string.IsNullOrEmpty(Source) ? Message : $"{Source}: {Message}";
    }
}

namespace MFiles.VAF.Configuration.Validation
{
    public interface IConditionalRequirement
    {
        string Description { get; }
        string JsPath { get; }
        bool IsRequired(object conf);
    }

    /// <summary>Requires the member when the requirement, asked of the member's owner, says so.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class RequireWhenAttribute : Attribute
    {
        public RequireWhenAttribute(Type requirement) => Requirement = requirement;
        public Type Requirement { get; }
    }
}

namespace MFiles.VAF.Configuration.JsonAdaptor
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class JsonConfSearchConditionsJAEditorAttribute : JsonConfEditorAttribute
    {
        public bool IsFilter { get; set; }
    }

    /// <summary>One search condition as stored in the configuration: a property, a comparison and a value.</summary>
    public class SearchConditionJA
    {
        [JsonProperty("propertyDef")]
        public int PropertyDef { get; set; }

        /// <summary>Equal, NotEqual, GreaterThan, LessThan, GreaterThanOrEqual, LessThanOrEqual or Contains.</summary>
        [JsonProperty("conditionType")]
        public string ConditionType { get; set; } = "Equal";

        [JsonProperty("value")]
        public JToken Value { get; set; }

        public SearchCondition ToApiObject(Vault vault)
        {
            var condition = new SearchCondition
            {
                ConditionType = Enum.Parse<MFConditionType>("MFConditionType" + ConditionType, true)
            };
            condition.Expression.DataPropertyValuePropertyDef = PropertyDef;
            if (vault != null)
                condition.TypedValue = vault.ToTypedValue(PropertyDef, Value);
            else
                condition.TypedValue.SetValue(Value?.Type switch
                {
                    JTokenType.Integer => MFDataType.MFDatatypeInteger,
                    JTokenType.Boolean => MFDataType.MFDatatypeBoolean,
                    JTokenType.Date => MFDataType.MFDatatypeTimestamp,
                    _ => MFDataType.MFDatatypeText
                }, Value?.ToObject<object>());
            return condition;
        }
    }

    /// <summary>The configuration's search conditions, all of which an object must meet.</summary>
    public class SearchConditionsJA : List<SearchConditionJA>
    {
        public SearchConditions ToApiObject(Vault vault)
        {
            var conditions = new SearchConditionsClass();
            foreach (var condition in this)
                conditions.Add(-1, condition.ToApiObject(vault));
            return conditions;
        }

        public SearchConditions ToApiObject() => ToApiObject(null);

        public bool IsMatch(ObjVerEx objVerEx) =>
            ToApiObject(objVerEx.Vault).Cast<SearchCondition>().All(c => c.IsMetBy(objVerEx.Properties));
    }
}

namespace MFiles.VAF.Configuration.AdminConfigurations
{
    public interface IConfigurationRequestContext
    {
        Vault Vault { get; }
    }

    public class ConfigurationRequestContext : IConfigurationRequestContext
    {
        public Vault Vault { get; set; }
    }

    /// <summary>What a command can do in the administrator's client; the host collects the messages.</summary>
    public class ClientOperations
    {
        public List<string> Messages { get; } = new List<string>();
        public void ShowMessage(string message) => Messages.Add(message);
    }

    public class CustomDomainCommand
    {
        public string ID { get; set; }
        public string DisplayName { get; set; }
        public string HelpText { get; set; }
        public string ConfirmMessage { get; set; }
        public Action<IConfigurationRequestContext, ClientOperations> Execute { get; set; }
    }
}
