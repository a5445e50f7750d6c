/*
 * Builds a Microsoft Graph ExternalItem from an M-Files object version for one configured
 * connection. ConvertObjectToExternalItem looks up that connection's settings, then fills the
 * item's id, extracted file text, ACL entries, schema properties and activities through the
 * private helpers below. Every helper except the id builder catches its own exceptions, logs a
 * warning and returns an empty or partly filled value, so a failure in one part still yields an
 * item. Activities depend on the sync timestamps kept by the shared state service, and ACL entries
 * on the permission converter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GraphConnector.Configuration;
using GraphConnector.Helpers;
using MFiles.VAF.Common;
using Microsoft.Graph.Models.ExternalConnectors;
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.Extensions;
using MFiles.VAF.Extensions.Dashboards;
using MFiles.VAF.MetadataCache;
using MFilesAPI;
using ILogger = MFiles.VAF.Configuration.Logging.ILogger;

namespace GraphConnector.Services.Convert
{
    public class ExternalItemConvertService : IExternalItemConvertService
    {
        private readonly IConfigurationProvider _configurationProvider;
        private readonly IConnectionSharedStateService _connectionSharedStateService;
        private readonly ILogger _logger;
        private readonly IAclConvertService _permissionService;
        private readonly IActivityConvertService _activityService;

        public ExternalItemConvertService(IConfigurationProvider configurationProvider, IConnectionSharedStateService connectionSharedStateService, IAclConvertService permissionService, IActivityConvertService activityConvertService, ILogger logger)
        {
            _configurationProvider = configurationProvider;
            _connectionSharedStateService = connectionSharedStateService;
            _permissionService = permissionService;
            _activityService = activityConvertService;
            // When no logger is passed in, one is taken from LogManager for this type, so the
            // later _logger calls normally have a target.
            _logger = logger ?? LogManager.GetLogger(typeof(ExternalItemConvertService));
        }

        /// <summary>
        /// A missing configuration provider, a missing config or an unknown connectionId all leave
        /// connectionSettings null and end in InvalidOperationException. M-Files admin read access
        /// is granted when either the configured AclSync option or the
        /// overrideMFilesAdminReadOption argument is true.
        /// </summary>
        public ExternalItem ConvertObjectToExternalItem(ObjVerEx obj, string connectionId, Schema schema, bool overrideMFilesAdminReadOption = false)
        {
            var config = _configurationProvider?.GetCurrentConfig();

            var connectionSettings = config?.GetConnectionSettings(connectionId);

            if (connectionSettings == null)
                throw new InvalidOperationException($"Connection {connectionId} not found in configuration.");

            var externalItem = new ExternalItem
            {
                Id = GetExternalItemId(obj),
                Content = GetContents(obj),
                Acl = GetAcls(obj, config.ApplicationSettings.ClientId, config.AclSync.EffectivePermissionsMethodDelay, config.AclSync.GrantMFilesAdminsReadInGraphAcl || overrideMFilesAdminReadOption)?.ToList(),

                Properties = GetProperties(obj, schema, connectionSettings),
                Activities = GetExternalActivities(obj, connectionId)
            };

            // AdditionalData is assigned after the initializer, so the item always carries a new,
            // empty dictionary.
            externalItem.AdditionalData = new Dictionary<string, object>();

            return externalItem;
        }

        /// <summary>
        /// Takes the later of the last full and last quick sync timestamps for this connection and
        /// vault. With a timestamp, activities come from the object's history since then; with
        /// none, only the latest version is read. Any exception gives an empty list instead.
        /// </summary>
        private List<ExternalActivity> GetExternalActivities(ObjVerEx obj, string connectionId)
        {
            try
            {
                var lastQuickSyncTimestamp = _connectionSharedStateService.GetLastQuickSyncTimestamp(connectionId, obj.Vault);
                var lastFullSyncTimestamp = _connectionSharedStateService.GetLastFullSyncTimestamp(connectionId, obj.Vault);

                // Only the first out value, the latest sync, is used; the second is discarded.
                DateTimeHelpers.LatestSync(lastFullSyncTimestamp, lastQuickSyncTimestamp, out var latestSync, out _);

                return latestSync.HasValue ? _activityService.ExtractActivitiesFromHistory(obj, latestSync.Value).ToList() : _activityService.ExtractActivitiesFromLatestVersion(obj).ToList();
            }
            catch (Exception ex)
            {
                _logger?.Warn(ex, $"Error getting external activities on object {obj}");
                return new List<ExternalActivity>();
            }
        }

        /// <summary>
        /// The id is the object type and object ID joined by a hyphen, e.g. type 0 and ID 123 give
        /// "0-123". No version number is included, so every version of an object maps to the same
        /// external item id.
        /// </summary>
        public static string GetExternalItemId(ObjVerEx obj)
        {
            if (obj == null)
                throw new ArgumentNullException(nameof(obj));
            return $"{obj.Type}-{obj.ID}";
        }

        /// <summary>
        /// Joins the extracted text of the object's files with newlines into one text content.
        /// Texts are keyed by file-system name, so two files with the same name keep only the text
        /// of the later one. Files whose name comes back empty are left out.
        /// </summary>
        private ExternalItemContent GetContents(ObjVerEx obj)
        {
            try
            {
                Dictionary<string, string> dctContents = new Dictionary<string, string>();

                // A null object, info or file collection falls back to an empty sequence, giving
                // empty content.
                foreach (ObjectFile file in obj?.Info?.Files?.Cast<ObjectFile>() ?? Array.Empty<ObjectFile>())
                {
                    string filename = GetNameForFileEx(obj, file);
                    if (!string.IsNullOrEmpty(filename))
                        dctContents[filename] = GetTextContentForFileEx(obj, file);
                }

                return new ExternalItemContent
                {
                    Type = ExternalItemContentType.Text,
                    Value = string.Join(Environment.NewLine, dctContents.Values)
                };
            }
            catch (Exception ex)
            {
                _logger?.Warn(ex, $"Error getting contents for object {obj}");
                return new ExternalItemContent
                {
                    Type = ExternalItemContentType.Text,
                    Value = string.Empty
                };
            }
        }

        /// <summary>
        /// A null file yields null and a failed lookup yields an empty string; GetContents skips
        /// the file in both cases.
        /// </summary>
        private string GetNameForFileEx(ObjVerEx obj, ObjectFile objectFile)
        {
            try
            {
                return objectFile?.GetNameForFileSystem();
            }
            catch (Exception ex)
            {
                _logger?.Warn(ex, $"Error getting filename of file {objectFile?.ID} on object {obj}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Text is requested from the vault's file operations with no extraction flags; a missing
        /// vault, a null result or an exception all give an empty string.
        /// </summary>
        private string GetTextContentForFileEx(ObjVerEx obj, ObjectFile objectFile)
        {
            if (obj == null || objectFile == null)
                return string.Empty;
            try
            {
                return obj.Vault?.ObjectFileOperations?.GetTextContentForFileEx(obj.ObjID, objectFile.FileVer, MFTextContentExtractionFlags.MFTextContentExtractionFlagNone) ?? string.Empty;
            }
            catch (Exception ex)
            {
                _logger?.Warn(ex, $"Error getting contents of file {objectFile.ID} on object {obj}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Collects one Graph ACL per user from the object's effective permissions, keyed by user
        /// ID. A repeated user ID makes Add throw, and the catch then returns the entries gathered
        /// so far without the admin override step.
        /// </summary>
        private IEnumerable<Acl> GetAcls(ObjVerEx obj, string clientId, int effectivePermissionDelayInMs = Constants.AclLimitations.DefaultEffectivePermissionsMethodDelay, bool grantMfAdminReadRights = true)
        {
            Dictionary<int, Acl> aclsToGrant = new Dictionary<int, Acl>();
            try
            {
                if (obj == null) throw new ArgumentNullException(nameof(obj));

                // Blocks the calling thread for the configured number of milliseconds before the
                // permissions are read.
                Thread.Sleep(effectivePermissionDelayInMs);
                // A null result is replaced by an empty collection, so the loop simply runs zero
                // times.
                var effectivePermissionOfUsers = TryGetEffectivePermissionsForUsers(obj)
                                                 ?? new EffectivePermissionsForUsersClass();
                foreach (EffectivePermissionsForUser permission in effectivePermissionOfUsers)
                {
                    if (permission == null)
                        continue;
                    // The converter gets the user ID, the CanSee flag and the vault; a null result
                    // adds no entry for that user.
                    var acl = _permissionService?.ConvertMFilesAclToGraphAcl(permission.UserID, permission.CanSee, obj.Vault);

                    if (acl != null)
                        aclsToGrant.Add(permission.UserID, acl);
                }

                // Runs after all users are added, so the converter sees and may change the
                // complete dictionary.
                if (grantMfAdminReadRights)
                    _permissionService?.OverrideMfAdminPermissions(aclsToGrant, obj.Vault);
            }
            catch (Exception ex)
            {
                _logger?.Warn(ex, $"Error getting ACL for object {obj}");
            }
            return aclsToGrant?.Values;
        }

        /// <summary>
        /// When the vault is a MetadataCacheVault, permissions are read through its inner vault;
        /// any other vault is asked directly. A null anywhere along either chain returns null,
        /// which GetAcls treats as no users.
        /// </summary>
        private static EffectivePermissionsForUsers TryGetEffectivePermissionsForUsers(ObjVerEx objVerEx)
        {
            MetadataCacheVault metadataCacheVault = objVerEx?.Vault as MetadataCacheVault;
            if(metadataCacheVault == null)
                return objVerEx?.Vault?.ObjectOperations?.GetEffectivePermissions(objVerEx.ObjVer);

            return metadataCacheVault.InnerVault?.ObjectOperations?.GetEffectivePermissions(objVerEx.ObjVer);
        }

        /// <summary>
        /// Fills AdditionalData in a fixed order: configured properties, URL, file name and
        /// extension, then icon. A later step overwrites an earlier key with the same name. Only
        /// the file name step catches its own errors, so an exception in the configured or URL step
        /// skips the steps after it, while the values already set are kept.
        /// </summary>
        private Properties GetProperties(ObjVerEx obj, Schema schema, ConnectionSettings connectionSettings)
        {
            var properties = new Properties
            {
                AdditionalData = new Dictionary<string, object>()
            };

            try
            {
                SetConfiguredProperties(connectionSettings, obj, schema, properties);
                SetUrlProperty(obj, schema, properties);
                SetFilenameProperties(obj, schema, properties);
                SetIconUrlProperty(obj, schema, properties);
            }
            catch (Exception ex)
            {
                _logger?.Warn(ex, $"Error getting properties of object {obj}");
            }

            return properties;
        }

        /// <summary>
        /// Uses only the first file's name and splits it at the last dot, e.g. "report.v2.pdf"
        /// gives name "report.v2" and extension "pdf". A name without a dot keeps the whole name
        /// and an empty extension; a blank name sets neither property.
        /// </summary>
        private void SetFilenameProperties(ObjVerEx obj, Schema schema, Properties properties)
        {
            if (obj == null || schema == null || properties == null)
                return;

            try
            {
                var objectFiles = obj.Info?.Files?.Cast<ObjectFile>()?.ToList() ?? new List<ObjectFile>();
                var filename = objectFiles.Count >= 1 ? objectFiles.FirstOrDefault()?.GetNameForFileSystem() : null;
                
                if(string.IsNullOrWhiteSpace(filename))
                    return;

                // Each property is written only when the schema has a property with the matching
                // label and that property has a name.
                if (SchemaHelpers.ValidatePropertyWithLabelExists(schema, Label.FileName, out var fileNameProperty) && fileNameProperty?.Name != null)
                    properties.AdditionalData[fileNameProperty.Name] = filename.Contains('.') ? filename.Substring(0, filename.LastIndexOf('.')) : filename;

                if (SchemaHelpers.ValidatePropertyWithLabelExists(schema, Label.FileExtension, out var fileExtensionProperty) && fileExtensionProperty?.Name != null)
                    properties.AdditionalData[fileExtensionProperty.Name] = filename.Contains('.') ? filename.Substring(filename.LastIndexOf('.') + 1) : string.Empty;
            }
            catch (Exception ex)
            {
                _logger?.Warn(ex, $"Unable to set filename & file extension properties" );
            }
        }

        /// <summary>
        /// The icon is written under the property carrying the IconUrl label and again under a
        /// property named "iconurl"; when both checks find the same property, it gets the same
        /// value twice.
        /// </summary>
        private void SetIconUrlProperty(ObjVerEx obj, Schema schema, Properties properties)
        {
            if (obj == null || schema == null || properties == null)
                return;

            if (SchemaHelpers.ValidatePropertyWithLabelExists(schema, Label.IconUrl, out var iconUrlProperty) && iconUrlProperty?.Name != null)
                properties.AdditionalData[iconUrlProperty.Name] = DashboardHelpersEx.ImageFileToDataUri(GetIcon(obj));
            if (SchemaHelpers.ValidatePropertyWithNameExists(schema, "iconurl", out iconUrlProperty) && iconUrlProperty?.Name != null)
                properties.AdditionalData[iconUrlProperty.Name] = DashboardHelpersEx.ImageFileToDataUri(GetIcon(obj));
        }

        /// <summary>
        /// Takes the extension of the first file, including the dot and lowercased, e.g. "Scan.PDF"
        /// gives ".pdf" and so the pdf icon. No object, no file or a name without a dot passes
        /// null, which selects the default icon.
        /// </summary>
        private static string GetIcon(ObjVerEx obj)
        {
            if (obj == null)
                return DefaultIcon;

            var objectFiles = obj.Info?.Files?.Cast<ObjectFile>()?.ToList() ?? new List<ObjectFile>();

            var filename = objectFiles.Count >= 1 ? objectFiles.FirstOrDefault()?.GetNameForFileSystem() : null;

            return GetIcon(!string.IsNullOrEmpty(filename) && filename.Contains('.') ? filename.Substring(filename.LastIndexOf('.')).ToLower() : null);
        }

        /// <summary>
        /// Leading dots are trimmed and the text lowercased, so ".PDF", "pdf" and "Pdf" all match
        /// the same case. Blank or unlisted extensions fall through to the default icon.
        /// </summary>
        private static string GetIcon(string fileExtension)
        {
            if (!string.IsNullOrWhiteSpace(fileExtension))
            {
                switch (fileExtension.TrimStart('.').ToLower())
                {
                    case "exe":
                    case "dll":
                        return "Resources/Images/FileTypes/application.png";
                    case "mp3":
                    case "m4a":
                    case "wav":
                    case "aac":
                    case "flac":
                        return "Resources/Images/FileTypes/audio.png";
                    case "dwg":
                        return "Resources/Images/FileTypes/cad.png";
                    case "ics":
                    case "ical":
                        return "Resources/Images/FileTypes/calendar.png";
                    case "db":
                        return "Resources/Images/FileTypes/database.png";
                    case "doc":
                    case "odt":
                    case "docx":
                        return "Resources/Images/FileTypes/document.png";
                    case "html":
                        return "Resources/Images/FileTypes/html.png";
                    case "jpg":
                    case "png":
                    case "bmp":
                    case "gif":
                    case "svg":
                    case "jpeg":
                    case "tiff":
                        return "Resources/Images/FileTypes/image.png";
                    case "odp":
                    case "ppt":
                    case "pptx":
                        return "Resources/Images/FileTypes/presentation.png";
                    case "pdf":
                        return "Resources/Images/FileTypes/pdf.png";
                    case "ods":
                    case "xls":
                    case "xlsx":
                        return "Resources/Images/FileTypes/spreadsheet.png";
                    case "txt":
                    case "csv":
                    case "md":
                        return "Resources/Images/FileTypes/text.png";
                    case "mp4":
                    case "mov":
                    case "wmv":
                    case "avi":
                    case "flv":
                    case "webm":
                    case "avchd":
                        return "Resources/Images/FileTypes/video.png";
                }
            }
            return DefaultIcon;
        }

        /// <summary>
        /// Fallback icon path for any extension the switch does not list.
        /// </summary>
        private const string DefaultIcon = "Resources/Images/FileTypes/default.png";
        
        /// <summary>
        /// For each property the connection configures for this vault, resolves the vault
        /// PropertyDef by ID, turns its name into a schema property name and stores the object's
        /// converted typed value. An object without that property gets a null value under the key,
        /// and two definitions that resolve to the same schema name leave the later value.
        /// </summary>
        private void SetConfiguredProperties(ConnectionSettings connectionSettings, ObjVerEx obj, Schema schema, Properties properties)
        {
            if (obj == null || schema == null || properties == null || connectionSettings == null)
                return;

            foreach (var vaultPropertyDef in connectionSettings.GetProperties(obj.Vault) ?? Array.Empty<SchemaProperty>())
            {
                if (vaultPropertyDef?.PropertyDef != null)
                {
                    // A definition that cannot be resolved in this vault is skipped.
                    PropertyDef propertyDef = MFilesPropertyDefOperationsHelpers.TryGetPropertyDef(obj.Vault, vaultPropertyDef.PropertyDef.ID);
                    
                    if(propertyDef == null)
                        continue;

                    var resolvedSchemaName = SchemaHelpers.ToSchemaPropertyName(propertyDef.Name);

                    if(resolvedSchemaName == null)
                        continue;

                    properties.AdditionalData[resolvedSchemaName] = obj.Properties.TryGetProperty(propertyDef.ID, out PropertyValue propertyValue) && propertyValue != null ? SchemaHelpers.ToSchemaPropertyValue(propertyValue.TypedValue) : null;
                }
            }
        }
        
        /// <summary>
        /// Writes the object URL only when the schema has a property with the Url label.
        /// </summary>
        private static void SetUrlProperty(ObjVerEx obj, Schema schema, Properties properties)
        {
            if (obj == null || schema == null || properties == null)
                return;

            if (SchemaHelpers.ValidatePropertyWithLabelExists(schema, Label.Url, out var urlProperty) && urlProperty?.Name != null)
            {
                // Windows is the fallback target. AppLink is chosen when
                // GetBaseUrlForVnextWebAccess returns a URL, and Web when only
                // GetBaseUrlForWebAccess does.
                var target = UrlTargetPlatform.Windows;

                if (UrlHelper.GetBaseUrlForVnextWebAccess(obj.Vault) != null)
                    target = UrlTargetPlatform.AppLink;
                else if (UrlHelper.GetBaseUrlForWebAccess(obj.Vault) != null)
                    target = UrlTargetPlatform.Web;

                properties.AdditionalData[urlProperty.Name] = obj.GetBackwardsCompatibleObjectUrl(target);
            }
        }
    }
}
