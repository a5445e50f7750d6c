// Stand-in for the M-Files server API (MFilesAPI): the enumerations that the vault application reads.
// Not the vendor's library; only the members that the project calls. See README.md.
using System;

namespace MFilesAPI
{
    public enum MFDataType
    {
        MFDatatypeUninitialized = 0,
        MFDatatypeText = 1,
        MFDatatypeInteger = 2,
        MFDatatypeFloating = 3,
        MFDatatypeDate = 5,
        MFDatatypeTime = 6,
        MFDatatypeTimestamp = 7,
        MFDatatypeBoolean = 8,
        MFDatatypeLookup = 9,
        MFDatatypeMultiSelectLookup = 10,
        MFDatatypeInteger64 = 11,
        MFDatatypeMultiLineText = 13
    }

    public enum MFBuiltInPropertyDef
    {
        MFBuiltInPropertyDefName = 0,
        MFBuiltInPropertyDefCreated = 20,
        MFBuiltInPropertyDefLastModified = 21,
        MFBuiltInPropertyDefSingleFile = 22,
        MFBuiltInPropertyDefLastModifiedBy = 23,
        MFBuiltInPropertyDefCreatedBy = 25
    }

    public enum MFConditionType
    {
        MFConditionTypeEqual = 1,
        MFConditionTypeNotEqual = 2,
        MFConditionTypeGreaterThan = 3,
        MFConditionTypeLessThan = 4,
        MFConditionTypeGreaterThanOrEqual = 5,
        MFConditionTypeLessThanOrEqual = 6,
        MFConditionTypeContains = 7
    }

    [Flags]
    public enum MFUserAccountVaultRole
    {
        MFUserAccountVaultRoleNone = 0,
        MFUserAccountVaultRoleFullControl = 1,
        MFUserAccountVaultRoleVaultRestrictedAdmin = 2
    }

    public enum MFTaskQueueProcessingBehavior
    {
        MFProcessingBehaviorSequential = 1,
        MFProcessingBehaviorConcurrent = 2
    }

    public enum MFEventHandlerType
    {
        MFEventHandlerAfterCheckInChangesFinalize,
        MFEventHandlerAfterDeleteObject,
        MFEventHandlerAfterDestroyObject
    }

    public enum MFApplicationLicenseStatus
    {
        MFApplicationLicenseStatusNotInstalled = 0,
        MFApplicationLicenseStatusValid = 1,
        MFApplicationLicenseStatusTrial = 2,
        MFApplicationLicenseStatusGracePeriod = 3,
        MFApplicationLicenseStatusInvalid = 4
    }

    public enum MFTextContentExtractionFlags
    {
        MFTextContentExtractionFlagNone = 0
    }
}
