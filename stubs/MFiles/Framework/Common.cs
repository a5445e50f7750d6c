// Stand-in for the vault application framework's common helpers (MFiles.VAF.Common): ObjVerEx over the
// in-memory vault, event environments, searches and object URLs. Not the vendor's library; see README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;

namespace MFiles.VAF.Common
{
    /// <summary>An object version with its vault; read lazily, so a destroyed object still gives its type and ID.</summary>
    public class ObjVerEx
    {
        public ObjVerEx(Vault vault, ObjVer objVer)
        {
            Vault = vault;
            ObjVer = objVer ?? throw new ArgumentNullException(nameof(objVer));
        }

        public ObjVerEx(Vault vault, int type, int id, int version) : this(vault, new ObjVer { Type = type, ID = id, Version = version }) { }

        public Vault Vault { get; }
        public ObjVer ObjVer { get; }
        public ObjID ObjID => ObjVer.ObjID;
        public int Type => ObjVer.Type;
        public int ID => ObjVer.ID;
        public int Version => Data?.Version ?? ObjVer.Version;

        private VaultObjectVersion Data => Vault?.FindVersion(ObjVer);

        public ObjectVersion Info
        {
            get
            {
                // Only the version's files are copied into the returned object version in this
                // stub, whereas in the framework Info holds the server's full version information,
                // such as title and class.
                var data = Data ?? throw new InvalidOperationException($"Object version {ObjVer} not found.");
                var info = new ObjectVersion();
                info.Files.AddRange(data.Files);
                return info;
            }
        }

        public PropertyValues Properties => Data?.Properties ?? new PropertyValues();
        public string VersionComment => Data?.VersionComment;
        public bool IsEnteringState => Data?.IsEnteringState ?? false;

        public PropertyValue GetProperty(int propertyDef) => Properties.SearchForProperty(propertyDef);
        public PropertyValue GetProperty(MFBuiltInPropertyDef propertyDef) => GetProperty((int)propertyDef);

        public ObjVerEx PreviousVersion => Version > 1 ? new ObjVerEx(Vault, Type, ID, Version - 1) : null;

        /// <summary>Every version of the object, newest first.</summary>
        public IEnumerable<ObjVerEx> History =>
            Vault?.FindObject(Type, ID)?.Versions.Select(v => new ObjVerEx(Vault, Type, ID, v.Version)).Reverse().ToList()
            ?? new List<ObjVerEx>();

        public override string ToString() => $"{Type}-{ID}-{Version}";
    }

    public class EventHandlerEnvironment
    {
        public Vault Vault { get; set; }
        public ObjVer ObjVer { get; set; }
        public ObjVerEx ObjVerEx { get; set; }
    }

    public static class MFUtils
    {
        /// <summary>Reads "type-id-version", with or without parentheses.</summary>
        public static ObjVer ParseObjVerString(string objVer)
        {
            var parts = (objVer ?? throw new ArgumentNullException(nameof(objVer))).Trim('(', ')', ' ').Split('-');
            if (parts.Length != 3) throw new FormatException($"Not an object version: {objVer}");
            return new ObjVer { Type = int.Parse(parts[0]), ID = int.Parse(parts[1]), Version = int.Parse(parts[2]) };
        }
    }

    public static class PropertyValueExtensions
    {
        public static bool TryGetProperty(this PropertyValues values, int propertyDef, out PropertyValue value)
        {
            value = values?.SearchForProperty(propertyDef);
            return value != null;
        }

        public static T GetValue<T>(this PropertyValue value) =>
            value?.TypedValue?.Value is T typed ? typed : default;
    }

    /// <summary>Searches the in-memory vault's objects by their latest versions.</summary>
    public class MFSearchBuilder
    {
        private readonly Vault vault;
        private int? objectType;
        private bool deleted;

        public MFSearchBuilder(Vault vault) => this.vault = vault ?? throw new ArgumentNullException(nameof(vault));

        public SearchConditions Conditions { get; } = new SearchConditionsClass();

        public MFSearchBuilder ObjType(int type)
        {
            objectType = type;
            return this;
        }

        public MFSearchBuilder Deleted(bool isDeleted)
        {
            deleted = isDeleted;
            return this;
        }

        public MFSearchBuilder Property(int propertyDef, MFDataType dataType, object value)
        {
            var condition = new SearchCondition();
            condition.Expression.DataPropertyValuePropertyDef = propertyDef;
            condition.TypedValue.SetValue(dataType, value);
            Conditions.Add(-1, condition);
            return this;
        }

        public List<ObjVerEx> FindAll() =>
            vault.Objects
                .Where(o => (objectType == null || o.Type == objectType) && o.Deleted == deleted && o.Versions.Any())
                .Where(o => Conditions.Cast<SearchCondition>().All(c => c.IsMetBy(o.Versions.Last().Properties)))
                .OrderBy(o => o.ID)
                .Select(o => new ObjVerEx(vault, o.Type, o.ID, o.Versions.Last().Version))
                .ToList();

        /// <summary>Runs the action on every match, segment by segment from the given one.</summary>
        public void ForEachEx(Action<ObjVerEx> action, int segment = 0, int segmentSize = 1000)
        {
            var all = FindAll();
            for (var s = segment; s * segmentSize < all.Count; s++)
                foreach (var obj in all.Skip(s * segmentSize).Take(segmentSize))
                    action(obj);
        }
    }

    public enum UrlTargetPlatform
    {
        Windows,
        Web,
        AppLink
    }

    public static class UrlHelper
    {
        public static string GetBaseUrlForWebAccess(Vault vault) => string.IsNullOrWhiteSpace(vault?.WebAccessUrl) ? null : vault.WebAccessUrl;
        public static string GetBaseUrlForVnextWebAccess(Vault vault) => string.IsNullOrWhiteSpace(vault?.VnextWebAccessUrl) ? null : vault.VnextWebAccessUrl;

        /// <summary>A link to the object: a desktop client link, or one under the vault's web access address.</summary>
        public static string GetObjectUrl(Vault vault, ObjID objID, UrlTargetPlatform target)
        {
            var guid = vault.GetGUID().Trim('{', '}');
            return target switch
            {
                UrlTargetPlatform.Web => $"{GetBaseUrlForWebAccess(vault).TrimEnd('/')}/vault/{guid}/object/{objID.Type}/{objID.ID}",
                UrlTargetPlatform.AppLink => $"{GetBaseUrlForVnextWebAccess(vault).TrimEnd('/')}/vault/{guid}/object/{objID.Type}/{objID.ID}",
                _ => $"m-files://show/{guid}/{objID.Type}-{objID.ID}"
            };
        }
    }
}
