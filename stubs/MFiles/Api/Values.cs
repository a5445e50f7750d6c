// Stand-in for the M-Files server API (MFilesAPI): values, identifiers, files, accounts and groups
// of the in-memory vault. Not the vendor's library; only the members that the project calls. See README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MFilesAPI
{
    public class Lookup
    {
        public int Item { get; set; }
        public string DisplayValue { get; set; }
    }

    public class TypedValue
    {
        public MFDataType DataType { get; private set; }
        public object Value { get; private set; }

        /// <summary>
        /// The value is stored unchecked and unconverted, so an integer set as MFDatatypeLookup
        /// stays an integer and GetValueAsLookup then gives null, while the M-Files API takes an
        /// item ID there as a lookup.
        /// </summary>
        public void SetValue(MFDataType dataType, object value)
        {
            DataType = dataType;
            Value = value;
        }

        public bool IsNULL() => Value == null;

        /// <summary>The first lookup of a (multi-select) lookup value, or null.</summary>
        public Lookup GetValueAsLookup() => GetValueAsLookups().FirstOrDefault();

        public List<Lookup> GetValueAsLookups() => Value switch
        {
            Lookup l => new List<Lookup> { l },
            IEnumerable<Lookup> ls => ls.ToList(),
            _ => new List<Lookup>()
        };

        public string DisplayValue => Value switch
        {
            null => string.Empty,
            Lookup or IEnumerable<Lookup> => string.Join("; ", GetValueAsLookups().Select(l => l.DisplayValue)),
            DateTime d => d.ToString("s", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => Value.ToString()
        };

        public override string ToString() => DisplayValue;
    }

    public class PropertyValue
    {
        public int PropertyDef { get; set; }
        public TypedValue TypedValue { get; set; } = new TypedValue();
        public TypedValue Value => TypedValue;
    }

    public class PropertyValues : List<PropertyValue>
    {
        /// <summary>
        /// A missing property gives null here, whereas SearchForProperty in the M-Files API throws.
        /// </summary>
        public PropertyValue SearchForProperty(int propertyDef) => this.FirstOrDefault(p => p.PropertyDef == propertyDef);
    }

    public class ObjID
    {
        public int Type { get; set; }
        public int ID { get; set; }
        public override string ToString() => $"{Type}-{ID}";
    }

    public class ObjVer
    {
        public int Type { get; set; }
        public int ID { get; set; }
        public int Version { get; set; }
        public ObjID ObjID => new ObjID { Type = Type, ID = ID };

        public override string ToString() => $"({Type}-{ID}-{Version})";
    }

    public class FileVer
    {
        public int ID { get; set; }
        public int Version { get; set; }
    }

    public class ObjectFile
    {
        public int ID { get; set; }
        public int Version { get; set; }
        public string Title { get; set; }
        public string Extension { get; set; }
        public FileVer FileVer => new FileVer { ID = ID, Version = Version };
        public string GetNameForFileSystem() => string.IsNullOrEmpty(Extension) ? Title : Title + "." + Extension;
    }

    public class ObjectFiles : List<ObjectFile> { }

    public class ObjectVersion
    {
        public ObjectFiles Files { get; set; } = new ObjectFiles();
        /// <summary>
        /// This is counted from the files here, but in M-Files it is the object's stored
        /// single-file flag, so a multi-file document holding one file is still not single-file.
        /// </summary>
        public bool SingleFile => Files.Count == 1;
    }

    public class PropertyDef
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string GUID { get; set; }
        public MFDataType DataType { get; set; }
    }

    public class ObjType
    {
        public int ID { get; set; }
        public string NameSingular { get; set; }
    }

    public interface IUserAccount
    {
        int ID { get; }
        MFUserAccountVaultRole VaultRoles { get; }
    }

    public class UserAccount : IUserAccount
    {
        public int ID { get; set; }
        public string LoginName { get; set; }
        public bool Enabled { get; set; } = true;
        public bool InternalUser { get; set; } = true;
        public MFUserAccountVaultRole VaultRoles { get; set; }
    }

    public class UserAccounts : List<UserAccount> { }

    public class LoginAccount
    {
        public string AccountName { get; set; }
        public string EmailAddress { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public interface IUserGroup
    {
        int ID { get; }
    }

    public class UserGroup : IUserGroup
    {
        public int ID { get; set; }
        public string Name { get; set; }
        /// <summary>User account IDs, and negative IDs for nested groups.</summary>
        public IDs Members { get; set; } = new IDs();
    }

    public class IDs : List<int> { }

    public class UserGroups : List<UserGroup> { }

    public class EffectivePermissionsForUser
    {
        public int UserID { get; set; }
        public bool CanSee { get; set; }
    }

    public interface EffectivePermissionsForUsers : IEnumerable<EffectivePermissionsForUser> { }

    public class EffectivePermissionsForUsersClass : List<EffectivePermissionsForUser>, EffectivePermissionsForUsers { }
}
