/*
 * Gives names to the integer codes that entities and messages keep as plain int fields, such as
 * terminal types, inventory statuses and bulk upload states. Explicit values fix each code
 * regardless of declaration order, so members can be reordered freely, but renumbering one changes
 * what every value already stored means. The enums without explicit values count from 0.
 */
namespace Common.Constants
{
    public enum TerminalTypes { POS = 101, ATM = 102, VPOS = 103, WEB = 104, VirtualPOS = 105, POSM_POS = 105, QRInstallment = 106 }

    public enum InventoryTerminalTypes { smartPOS = 101, mPOS = 102 }

    public enum DigitalQRUserNameType { PhoneNumber = 1, Email = 2 }

    /// <summary>
    /// InventoryItems_SIMCard.StatusName casts its StatusId to this enum, so a stored 3 shows as
    /// InStock.
    /// </summary>
    public enum InventoryItemStatusType { Deployed = 1, Deleted = 2, InStock = 3, InMaintainence = 4, TerminatedLost = 5 }

    public enum InventoryStatusEnum { Active = 1 }

    public enum TerminalModels { Unknown = 0, Ingenico = 1, Verifone = 2, Pax = 3, Sunmi = 4 }

    public enum TerminalStatus { Available = 0, Active = 1, DeActive = 2 }

    public enum EnvironmentName { Production, Test }

    public enum ConfigParameterTypeEnum { String, Single, Multi, List, File, Table }

    public enum ConfigParametersEnum { None, AcquirerHostList, TerminalModelList, TerminalTypeList, CurrencyCodeList }

    /// <summary>
    /// BulkTerminalMasterStatus repeats 2, 8, 9 and 10 under the same names, so a validation
    /// outcome keeps its number when it is stored as a master Status.
    /// </summary>
    public enum BulkTerminalEnum { Valid = 2, NotAllMembers = 3, InvalidPartialySaved = 8, Invalid = 9, Error = 10 }

    public enum BulkTerminalMasterStatus
    {
        Valid = 2, InvalidPartialySaved = 8, Invalid = 9, Error = 10, Uploaded = 11,
        Running = 12, Processing = 12, StoppedByUser = 13, Cancelled = 14, Completed = 15, Saved = 16, SavedWithErrors = 17, SavedFailed = 18
    }

    public enum BulkTerminalDetailsRecordStatus { Validated = 2, Processing = 20, SavedSuccessfully = 21, SavedFailed = 22 }

    public enum TerminalExportBulkActionStatusEnum { ReadyToValidate = 1, ValidatedSuccess = 2, ValidatedFailed = 3, ValidatedFailedWithPartialSave = 6, Error = 7 }

    public enum BulkActionsStatusEnum { TerminalsUploaded = 8, TerminalsUploadFailed = 9 }

    public enum SystemUserType { Terminal }

    public enum SecureHashKeys { MobileNumber, MID, Merchant_Name, IdentificationNumber, ChannelId }
}
