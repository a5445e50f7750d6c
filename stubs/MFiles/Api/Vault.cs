// Stand-in for the M-Files server API (MFilesAPI): an in-memory vault, filled from a JSON file or in code.
// It really holds property definitions, object types, users, login accounts, groups, objects with their
// versions, files and permissions, and named values. Not the vendor's library; see README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MFilesAPI
{
    public class Vault
    {
        public string Name { get; set; } = "Sample Vault";
        /// <summary>
        /// Each Vault object gets a fresh random GUID unless the vault file gives one, so two loads
        /// of a file without a guid get different GUIDs, unlike a real vault, whose GUID stays the
        /// same.
        /// </summary>
        public string Guid { get; set; } = "{" + System.Guid.NewGuid().ToString().ToUpperInvariant() + "}";
        /// <summary>The classic web access address, if the vault has one.</summary>
        public string WebAccessUrl { get; set; }
        /// <summary>The new web access address, if the vault has one.</summary>
        public string VnextWebAccessUrl { get; set; }

        public List<PropertyDef> PropertyDefs { get; } = new List<PropertyDef>();
        public List<ObjType> ObjectTypes { get; } = new List<ObjType>();
        public UserAccounts UserAccounts { get; } = new UserAccounts();
        public List<LoginAccount> LoginAccounts { get; } = new List<LoginAccount>();
        public UserGroups UserGroups { get; } = new UserGroups();
        public List<VaultObject> Objects { get; } = new List<VaultObject>();
        /// <summary>Named value storage: JSON texts by namespace and key.</summary>
        public Dictionary<string, string> NamedValues { get; } = new Dictionary<string, string>();

        public VaultPropertyDefOperations PropertyDefOperations { get; }
        public VaultUserOperations UserOperations { get; }
        public VaultUserGroupOperations UserGroupOperations { get; }
        public VaultObjectOperations ObjectOperations { get; }
        public VaultObjectFileOperations ObjectFileOperations { get; }

        public Vault()
        {
            PropertyDefOperations = new VaultPropertyDefOperations(this);
            UserOperations = new VaultUserOperations(this);
            UserGroupOperations = new VaultUserGroupOperations(this);
            ObjectOperations = new VaultObjectOperations(this);
            ObjectFileOperations = new VaultObjectFileOperations(this);
            AddPropertyDef((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefName, "Name or title", MFDataType.MFDatatypeText);
            AddPropertyDef((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefCreated, "Created", MFDataType.MFDatatypeTimestamp);
            AddPropertyDef((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModified, "Last modified", MFDataType.MFDatatypeTimestamp);
            AddPropertyDef((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFile, "Single file", MFDataType.MFDatatypeBoolean);
            AddPropertyDef((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy, "Last modified by", MFDataType.MFDatatypeLookup);
            AddPropertyDef((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefCreatedBy, "Created by", MFDataType.MFDatatypeLookup);
            UserGroups.Add(new UserGroup { ID = 1, Name = "All internal users" });
            UserGroups.Add(new UserGroup { ID = 2, Name = "All internal and external users" });
        }

        public string GetGUID() => Guid;

        public PropertyDef AddPropertyDef(int id, string name, MFDataType dataType)
        {
            // Adding an ID that already exists replaces the earlier definition.
            PropertyDefs.RemoveAll(p => p.ID == id);
            // The GUID is built from the ID, so ID 20 gives
            // {00000014-0000-0000-0000-000000000000}, whereas in M-Files a definition's GUID is
            // not derived from its ID.
            var def = new PropertyDef { ID = id, Name = name, DataType = dataType, GUID = "{" + new Guid(id, 0, 0, new byte[8]).ToString().ToUpperInvariant() + "}" };
            PropertyDefs.Add(def);
            return def;
        }

        /// <summary>
        /// FindObject, FindVersion, IsMember, Load, FromJson, AddObject, ToTypedValue and
        /// AddPropertyDef are helpers of this in-memory vault and have no counterpart on the
        /// M-Files Vault class.
        /// </summary>
        public VaultObject FindObject(int type, int id) => Objects.FirstOrDefault(o => o.Type == type && o.ID == id);

        /// <summary>The object's version, or its latest version when version is -1; null when there is none.</summary>
        public VaultObjectVersion FindVersion(ObjVer objVer)
        {
            var obj = FindObject(objVer.Type, objVer.ID);
            return objVer.Version < 0 ? obj?.Versions.LastOrDefault() : obj?.Versions.FirstOrDefault(v => v.Version == objVer.Version);
        }

        /// <summary>Whether the user is a member of the group, directly or through nested groups.</summary>
        public bool IsMember(int userId, int groupId, HashSet<int> seen = null)
        {
            var user = UserAccounts.FirstOrDefault(u => u.ID == userId);
            // Groups 1 and 2 are answered from the accounts, not from their Members lists: group 2
            // holds every account and group 1 every internal one, so a user ID with no account
            // belongs to neither.
            if (groupId == 2) return user != null;
            if (groupId == 1) return user?.InternalUser == true;
            var group = UserGroups.FirstOrDefault(g => g.ID == groupId);
            // The seen set ends cycles of nested groups: a group met a second time in the same
            // search counts as not containing the user.
            if (group == null || !(seen ??= new HashSet<int>()).Add(groupId)) return false;
            return group.Members.Any(m => m == userId || (m < 0 && IsMember(userId, -m, seen)));
        }

        public static Vault Load(string path) => FromJson(File.ReadAllText(path));

        /// <summary>
        /// Reads a vault file: name, guid, webAccessUrl, propertyDefs (id, name, dataType), objectTypes (id, name),
        /// userAccounts (id, loginName, enabled, internalUser, vaultRoles), loginAccounts (loginName, email, enabled),
        /// userGroups (id, name, members) and objects (type, id, deleted, visibleTo, versions with modified,
        /// modifiedBy, comment, enteringState, properties by ID and files with name and text).
        /// </summary>
        public static Vault FromJson(string json)
        {
            var data = JObject.Parse(json);
            var vault = new Vault();
            vault.Name = (string)data["name"] ?? vault.Name;
            vault.Guid = (string)data["guid"] ?? vault.Guid;
            vault.WebAccessUrl = (string)data["webAccessUrl"];
            vault.VnextWebAccessUrl = (string)data["vnextWebAccessUrl"];
            foreach (var p in data["propertyDefs"] ?? new JArray())
                vault.AddPropertyDef((int)p["id"], (string)p["name"], Enum.Parse<MFDataType>((string)p["dataType"]));
            foreach (var t in data["objectTypes"] ?? new JArray())
                vault.ObjectTypes.Add(new ObjType { ID = (int)t["id"], NameSingular = (string)t["name"] });
            foreach (var u in data["userAccounts"] ?? new JArray())
                vault.UserAccounts.Add(new UserAccount
                {
                    ID = (int)u["id"], LoginName = (string)u["loginName"], Enabled = (bool?)u["enabled"] ?? true,
                    InternalUser = (bool?)u["internalUser"] ?? true,
                    VaultRoles = u["vaultRoles"] == null ? MFUserAccountVaultRole.MFUserAccountVaultRoleNone : Enum.Parse<MFUserAccountVaultRole>((string)u["vaultRoles"])
                });
            foreach (var l in data["loginAccounts"] ?? new JArray())
                vault.LoginAccounts.Add(new LoginAccount { AccountName = (string)l["loginName"], EmailAddress = (string)l["email"], Enabled = (bool?)l["enabled"] ?? true });
            foreach (var g in data["userGroups"] ?? new JArray())
            {
                vault.UserGroups.RemoveAll(x => x.ID == (int)g["id"]);
                var group = new UserGroup { ID = (int)g["id"], Name = (string)g["name"] };
                group.Members.AddRange(g["members"]?.Select(m => (int)m) ?? Enumerable.Empty<int>());
                vault.UserGroups.Add(group);
            }
            foreach (var o in data["objects"] ?? new JArray())
            {
                var obj = vault.AddObject((int)o["type"], (int)o["id"], o["visibleTo"]?.Select(v => (int)v));
                foreach (var v in o["versions"] ?? new JArray())
                {
                    var properties = ((JObject)v["properties"])?.Properties().ToDictionary(p => int.Parse(p.Name), p => p.Value.ToObject<object>()) ?? new Dictionary<int, object>();
                    var files = ((JArray)v["files"])?.ToDictionary(f => (string)f["name"], f => (string)f["text"]) ?? new Dictionary<string, string>();
                    // A version without a modified time gets the current UTC time, and one without
                    // modifiedBy is credited to user -1.
                    obj.AddVersion(vault, properties, files, (DateTime?)v["modified"] ?? DateTime.UtcNow, (int?)v["modifiedBy"] ?? -1,
                        (string)v["comment"], (bool?)v["enteringState"] ?? false);
                }
                obj.Deleted = (bool?)o["deleted"] ?? false;
            }
            return vault;
        }

        public VaultObject AddObject(int type, int id, IEnumerable<int> visibleTo = null)
        {
            var obj = new VaultObject { Type = type, ID = id };
            if (visibleTo != null) obj.VisibleTo = visibleTo.ToList();
            Objects.Add(obj);
            return obj;
        }

        /// <summary>Makes a typed value of the property's data type from a plain value.</summary>
        public TypedValue ToTypedValue(int propertyDef, object value)
        {
            var dataType = PropertyDefs.FirstOrDefault(p => p.ID == propertyDef)?.DataType ?? MFDataType.MFDatatypeText;
            var typedValue = new TypedValue();
            if (value is JToken token) value = token.ToObject<object>();
            switch (dataType)
            {
                case MFDataType.MFDatatypeLookup:
                    typedValue.SetValue(dataType, value == null ? null : ToLookup(propertyDef, value));
                    break;
                case MFDataType.MFDatatypeMultiSelectLookup:
                    var items = value is System.Collections.IEnumerable e && value is not string ? e.Cast<object>() : new[] { value };
                    typedValue.SetValue(dataType, items.Where(i => i != null).Select(i => ToLookup(propertyDef, i)).ToList());
                    break;
                case MFDataType.MFDatatypeDate:
                case MFDataType.MFDatatypeTimestamp:
                    typedValue.SetValue(dataType, value == null ? null : Convert.ToDateTime(value, System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case MFDataType.MFDatatypeBoolean:
                    typedValue.SetValue(dataType, value == null ? null : Convert.ToBoolean(value));
                    break;
                case MFDataType.MFDatatypeInteger:
                    typedValue.SetValue(dataType, value == null ? null : Convert.ToInt32(value));
                    break;
                case MFDataType.MFDatatypeInteger64:
                    typedValue.SetValue(dataType, value == null ? null : Convert.ToInt64(value));
                    break;
                case MFDataType.MFDatatypeFloating:
                    typedValue.SetValue(dataType, value == null ? null : Convert.ToDouble(value));
                    break;
                default:
                    typedValue.SetValue(dataType, value?.ToString());
                    break;
            }
            return typedValue;
        }

        private Lookup ToLookup(int propertyDef, object value)
        {
            var id = Convert.ToInt32(value is JObject o ? o["id"] : value);
            var display = (value as JObject)?["name"]?.ToString();
            if (display == null && (propertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefCreatedBy || propertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy))
                display = UserAccounts.FirstOrDefault(u => u.ID == id)?.LoginName;
            return new Lookup { Item = id, DisplayValue = display ?? id.ToString() };
        }
    }

    public class VaultObject
    {
        public int Type { get; set; }
        public int ID { get; set; }
        public bool Deleted { get; set; }
        /// <summary>User IDs, and negative IDs of groups, that may see the object; null lets every user see it.</summary>
        public List<int> VisibleTo { get; set; }
        public List<VaultObjectVersion> Versions { get; } = new List<VaultObjectVersion>();

        /// <summary>
        /// Adds a version. The built-in properties (created, created by, last modified, last modified by,
        /// single file) are set from the version's time, user and files unless the properties give them.
        /// </summary>
        public VaultObjectVersion AddVersion(Vault vault, IDictionary<int, object> properties, IDictionary<string, string> files,
            DateTime modified, int modifiedBy, string comment = null, bool enteringState = false)
        {
            var version = new VaultObjectVersion { Version = Versions.Count + 1, VersionComment = comment, IsEnteringState = enteringState };
            var first = Versions.FirstOrDefault();
            var values = new Dictionary<int, object>
            {
                [(int)MFBuiltInPropertyDef.MFBuiltInPropertyDefCreated] = first?.Properties.SearchForProperty(20)?.TypedValue.Value ?? modified,
                [(int)MFBuiltInPropertyDef.MFBuiltInPropertyDefCreatedBy] = first?.Properties.SearchForProperty(25)?.TypedValue.GetValueAsLookup()?.Item ?? modifiedBy,
                [(int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModified] = modified,
                [(int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy] = modifiedBy,
                [(int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFile] = files.Count == 1,
            };
            foreach (var p in properties) values[p.Key] = p.Value;
            foreach (var p in values.OrderBy(p => p.Key))
                version.Properties.Add(new PropertyValue { PropertyDef = p.Key, TypedValue = vault.ToTypedValue(p.Key, p.Value) });
            foreach (var (file, index) in files.Select((f, i) => (f, i)))
            {
                var dot = file.Key.LastIndexOf('.');
                version.Files.Add(new ObjectFile
                {
                    ID = index + 1, Version = version.Version,
                    Title = dot < 0 ? file.Key : file.Key.Substring(0, dot), Extension = dot < 0 ? "" : file.Key.Substring(dot + 1)
                });
                version.FileTexts[index + 1] = file.Value ?? "";
            }
            Versions.Add(version);
            return version;
        }
    }

    public class VaultObjectVersion
    {
        public int Version { get; set; }
        public PropertyValues Properties { get; } = new PropertyValues();
        public ObjectFiles Files { get; } = new ObjectFiles();
        /// <summary>Each file's text by file ID.</summary>
        public Dictionary<int, string> FileTexts { get; } = new Dictionary<int, string>();
        public string VersionComment { get; set; }
        public bool IsEnteringState { get; set; }
    }

    public class VaultPropertyDefOperations
    {
        private readonly Vault vault;
        public VaultPropertyDefOperations(Vault vault) => this.vault = vault;
        /// <summary>
        /// An unknown ID throws InvalidOperationException here and in the other operation lookups
        /// below, while the M-Files API raises COM exceptions for its errors.
        /// </summary>
        public PropertyDef GetPropertyDef(int id) =>
            vault.PropertyDefs.FirstOrDefault(p => p.ID == id) ?? throw new InvalidOperationException($"Property definition {id} not found.");
    }

    public class VaultUserOperations
    {
        private readonly Vault vault;
        public VaultUserOperations(Vault vault) => this.vault = vault;
        public UserAccount GetUserAccount(int id) =>
            vault.UserAccounts.FirstOrDefault(u => u.ID == id) ?? throw new InvalidOperationException($"User account {id} not found.");
        public UserAccounts GetUserAccounts()
        {
            var accounts = new UserAccounts();
            accounts.AddRange(vault.UserAccounts);
            return accounts;
        }
        /// <summary>The login account whose name is the user account's login name.</summary>
        public LoginAccount GetLoginAccountOfUser(int userId)
        {
            var login = GetUserAccount(userId).LoginName;
            return vault.LoginAccounts.FirstOrDefault(l => string.Equals(l.AccountName, login, StringComparison.OrdinalIgnoreCase))
                   ?? throw new InvalidOperationException($"Login account of user {userId} not found.");
        }
    }

    public class VaultUserGroupOperations
    {
        private readonly Vault vault;
        public VaultUserGroupOperations(Vault vault) => this.vault = vault;
        public UserGroup GetUserGroup(int id) =>
            vault.UserGroups.FirstOrDefault(g => g.ID == id) ?? throw new InvalidOperationException($"User group {id} not found.");
        public UserGroups GetUserGroups()
        {
            var groups = new UserGroups();
            groups.AddRange(vault.UserGroups);
            return groups;
        }
    }

    public class VaultObjectOperations
    {
        private readonly Vault vault;
        public VaultObjectOperations(Vault vault) => this.vault = vault;

        /// <summary>Whether each user account can see the object: listed, in a listed group, or no list at all.</summary>
        public EffectivePermissionsForUsers GetEffectivePermissions(ObjVer objVer)
        {
            var obj = vault.FindObject(objVer.Type, objVer.ID) ?? throw new InvalidOperationException($"Object {objVer} not found.");
            var result = new EffectivePermissionsForUsersClass();
            foreach (var user in vault.UserAccounts)
                result.Add(new EffectivePermissionsForUser
                {
                    UserID = user.ID,
                    CanSee = obj.VisibleTo == null || obj.VisibleTo.Any(v => v == user.ID || (v < 0 && vault.IsMember(user.ID, -v)))
                });
            return result;
        }
    }

    public class VaultObjectFileOperations
    {
        private readonly Vault vault;
        public VaultObjectFileOperations(Vault vault) => this.vault = vault;
        public string GetTextContentForFileEx(ObjID objID, FileVer fileVer, MFTextContentExtractionFlags flags)
        {
            // The flags are ignored, and the text is the one stored with the version rather than
            // text extracted from the file's content as the M-Files server does; an unknown
            // version or file ID throws.
            var version = vault.FindVersion(new ObjVer { Type = objID.Type, ID = objID.ID, Version = fileVer.Version });
            return version != null && version.FileTexts.TryGetValue(fileVer.ID, out var text) ? text : throw new InvalidOperationException($"File {fileVer.ID} not found.");
        }
    }
}
