/*
 * Maps database rows of terminals, merchants, inventory, configuration profiles, audits and bulk
 * uploads onto classes of plain public properties. The classes refer to each other only through id
 * numbers such as NodeId, MerchantRefId, BankId and ConfigurationProfile_Id, with no navigation
 * properties, so reading a related row takes a lookup by id. Nullable types mark columns that may
 * hold no value, and one id often reappears under another name, as a terminal's NodeId does as
 * TerminalNodeId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Common.Constants;

namespace Common.DbPropertyLayer
{
    // One class a table (the class name, or [Table]); [Key] marks a key not named Id.
    // Members that are not columns (TotalCount, names) are filled by the search queries.

    public class TerminalType
    {
        public int Id { get; set; }
        public string TypeName { get; set; }
        public int? TerminalTemplate_Id { get; set; }
        public bool InventoryAllowed { get; set; }
    }

    public class Bank
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }

    public class BankConfiguration
    {
        /// <summary>
        /// As the key, BankId allows at most one configuration row per bank, and it holds the same
        /// long value as Bank.Id.
        /// </summary>
        [Key] public long BankId { get; set; }
        public bool IsEcommerce { get; set; }
        public bool IsPos { get; set; }
        public bool Ecommerce_ICS_IsMiGS { get; set; }
        public bool Ecommerce_ICS_IsBankHost { get; set; }
        public bool IsEcommerce_ICS { get; set; }
        public bool Pos_ICS_IsMiGS { get; set; }
        public bool Pos_ICS_IsBankHost { get; set; }
        public bool IsPos_ICS { get; set; }
        public bool IsDigQR { get; set; }
        public bool DigQR_IsTahweel { get; set; }
        public bool DigQR_IsmVisa { get; set; }
        public string mVisaBin { get; set; }
        /// <summary>
        /// mVisaRangeFrom and mVisaRangeTo are non-nullable longs, so a new object starts with both
        /// at 0.
        /// </summary>
        public long mVisaRangeFrom { get; set; }
        public long mVisaRangeTo { get; set; }
    }

    public class InventoryItems_SIMCard
    {
        public int Id { get; set; }
        public string SerialNumber { get; set; }
        public DateTime? PurchasedDate { get; set; }
        public int StatusId { get; set; }
        public string Operator { get; set; }
        public DateTime? DeployDate { get; set; }
        /// <summary>
        /// TerminalNodeId has the int type of Terminal.NodeId, while TerminalId below has the
        /// decimal type of Terminal.TerminalId, and both are nullable for a card with no terminal.
        /// </summary>
        public int? TerminalNodeId { get; set; }
        public bool IsDeleted { get; set; }
        public decimal? TerminalId { get; set; }
        /// <summary>
        /// Casts StatusId to InventoryItemStatusType and takes the member's name, so 5 gives
        /// "TerminatedLost", while a number with no member, such as 7, comes back as "7". Being
        /// get-only, it is computed on each read and has no setter for a query to fill.
        /// </summary>
        public string StatusName { get { return ((InventoryItemStatusType)StatusId).ToString(); } }
        public int TotalCount { get; set; }
    }

    public class InventoryItems_PaperRoll
    {
        public int Id { get; set; }
        public string Location { get; set; }
        public long? BankId { get; set; }
        /// <summary>
        /// InventoryItemsPaperRollHistory rows refer back here through Inventory_PaperRoll_Id, and
        /// each keeps its own Qty and TrxType.
        /// </summary>
        public int Qty { get; set; }
        public bool IsDeleted { get; set; }
        public int TotalCount { get; set; }
    }

    [Table("InventoryItems_PaperRollHistory")]
    public class InventoryItemsPaperRollHistory
    {
        public int Id { get; set; }
        public int Inventory_PaperRoll_Id { get; set; }
        public int Qty { get; set; }
        public string Reason { get; set; }
        public DateTime ActionDate { get; set; }
        public string TrxType { get; set; }
        public int UserId { get; set; }
        public int TotalCount { get; set; }
    }

    [Table("InventoryItems_InventoryTerminal")]
    public class InventoryTerminal
    {
        public int Id { get; set; }
        public string SerialNumber { get; set; }
        public int TerminalTypeId { get; set; }
        public long? BankId { get; set; }
        public int? TerminalModelId { get; set; }
        public int StatusId { get; set; }
        public DateTime PurchasedDate { get; set; }
        public DateTime? DeployDate { get; set; }
        /// <summary>
        /// Same int type as Terminal.NodeId; FetchInventoryTerminalReq can name a row either by Id
        /// or by this TerminalNodeId.
        /// </summary>
        public int? TerminalNodeId { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class SearchInventoryTerminal
    {
        public int Id { get; set; }
        public string SerialNumber { get; set; }
        public DateTime PurchasedDate { get; set; }
        public string Status { get; set; }
        public string TerminalType { get; set; }
        public DateTime? DeployDate { get; set; }
        public int TotalCount { get; set; }
        public int TotalActive { get; set; }
        public int TotalStock { get; set; }
        public int TotalTerminatedLost { get; set; }
        public int TotalInMaintainence { get; set; }
    }

    [Table("InventoryTerminal_History")]
    public class InventoryTerminalHistory
    {
        public int Id { get; set; }
        /// <summary>
        /// InventoryId holds the Id of the InventoryTerminal the entry belongs to, and
        /// TerminalStatusId stores a status number beside the free-text Action and Notes.
        /// </summary>
        public int InventoryId { get; set; }
        public string Action { get; set; }
        public string Notes { get; set; }
        public DateTime ActionDate { get; set; }
        public int UserId { get; set; }
        public int TerminalStatusId { get; set; }
    }

    public class Terminal
    {
        /// <summary>
        /// NodeId is the key, and TerminalId is a separate decimal number, the same type as
        /// NewTerminalIdRes.Maxvalue and BulkTerminalDetails.TerminalID.
        /// </summary>
        [Key] public int NodeId { get; set; }
        public decimal TerminalId { get; set; }
        public string Name { get; set; }
        public long? BankId { get; set; }
        public int TerminalTypeId { get; set; }
        public int Status { get; set; }
        public int? ConfigurationProfile_Id { get; set; }
        public int? TerminalTemplateId { get; set; }
        public int? ApplicationVersionId { get; set; }
        public bool IsUpdated { get; set; }
        public bool IsUpdateNow { get; set; }
        public DateTime? UpdateStartDate { get; set; }
        public TimeSpan? UpdateTimeFrom { get; set; }
        public TimeSpan? UpdateTimeTo { get; set; }
        public string TerminalEmail { get; set; }
        /// <summary>
        /// WalletAccountId and mVisaAccountId hold the ids of WalletAccount and mVisaAccount rows;
        /// Merchant carries the same two links.
        /// </summary>
        public int? WalletAccountId { get; set; }
        public int? mVisaAccountId { get; set; }
        public int? DigQRNodeId { get; set; }
        public bool IsMVisa { get; set; }
        public bool IsTahweel { get; set; }
        public bool IsCard { get; set; }
        public bool IsPayOnDelivery { get; set; }
        public bool SuspendmVisa { get; set; }
        public bool SuspendTahweel { get; set; }
        /// <summary>
        /// ValidateAcquirerTerminalIdReq sends this value with a BankId and a NodeId.
        /// </summary>
        public string AcquirerTerminalId { get; set; }
        /// <summary>
        /// Ties the terminal to a BulkTerminalMaster Id; it is nullable, so a terminal does not
        /// need a bulk upload.
        /// </summary>
        public long? BulkTerminalMasterId { get; set; }
        public DateTime? DeployDate { get; set; }
        public string WT_Domain { get; set; }
        public string WT_PublicKey { get; set; }
        public int? WT_HostRefId { get; set; }
        public bool IsDeleted { get; set; }
        /// <summary>
        /// [NotMapped] keeps TotalCount out of the column mapping, so it can be set on results
        /// without a matching column.
        /// </summary>
        [NotMapped] public int TotalCount { get; set; }
    }

    public class TerminalMerchant
    {
        public int Id { get; set; }
        public int NodeId { get; set; }
        /// <summary>
        /// Each row links one NodeId to one MerchantRefId, with an optional branch, so a terminal
        /// with three allowed merchants has three rows.
        /// </summary>
        public int MerchantRefId { get; set; }
        public bool IsPrimary { get; set; }
        public long? MerchantBranchId { get; set; }
    }

    public class TerminalMerchantDetails
    {
        /// <summary>
        /// The same link as TerminalMerchant without its Id and NodeId, plus IsPayLink, which is
        /// also the name of a Merchant flag; FetchTerminalRes returns a list of these.
        /// </summary>
        public int MerchantRefId { get; set; }
        public bool IsPrimary { get; set; }
        public long? MerchantBranchId { get; set; }
        public bool IsPayLink { get; set; }
    }

    public class Merchant
    {
        /// <summary>
        /// MerchantRefId is the int key that other rows use, while MerchantId is a separate decimal
        /// number; FetchMerchantChannelRes has the same decimal type in
        /// MerchantIdForSupportServices.
        /// </summary>
        [Key] public int MerchantRefId { get; set; }
        public decimal MerchantId { get; set; }
        public string MerchantName { get; set; }
        public long? BankId { get; set; }
        public int? MerchantParentId { get; set; }
        public string AcquirerMerchantId { get; set; }
        public bool IsTahweel { get; set; }
        public bool IsmVisa { get; set; }
        public bool IsAggregator { get; set; }
        public bool IsTerminalsActive { get; set; }
        public bool IsPayLink { get; set; }
        public bool IsDeleted { get; set; }
        public int? CategoryCodeId { get; set; }
        public decimal? Lang { get; set; }
        public decimal? Lat { get; set; }
        public string Address1 { get; set; }
        public int? StateId { get; set; }
        public int? WalletAccountId { get; set; }
        public int? mVisaAccountId { get; set; }
    }

    public class MerchantBranch
    {
        public long Id { get; set; }
        /// <summary>
        /// Each branch holds the int MerchantRefId of one merchant,
        /// TerminalMerchant.MerchantBranchId holds this long Id, and a BulkTerminal row gives a
        /// BranchCode that can match Code.
        /// </summary>
        public int MerchantRefId { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class VposTerminalConfig
    {
        public int Id { get; set; }
        public int NodeId { get; set; }
        public string ReturnUrl { get; set; }
    }

    public class WalletAccount
    {
        public int Id { get; set; }
        public string MobileNumber { get; set; }
        /// <summary>
        /// MobileNumber, IdentificationNumber, IdentificationType, NationalId and
        /// IssuancePlaceOfficeId recur with the same names and types in RegisterMerchantReq, and
        /// MerchantIdTahweel recurs in RegisterMerchantRes.
        /// </summary>
        public string MerchantIdTahweel { get; set; }
        public string ParentMsisdn { get; set; }
        public string IdentificationNumber { get; set; }
        public int? IdentificationType { get; set; }
        public string NationalId { get; set; }
        public int? IssuancePlaceOfficeId { get; set; }
        public int? GovernorateId { get; set; }
        public bool IsParent { get; set; }
    }

    public class mVisaAccount
    {
        public int Id { get; set; }
        /// <summary>
        /// AccountId and MerchantAccountId match DeployTerminalRes.MVisaAccountId and
        /// MVisaMerchantAccountId by name; the merchant and terminal links are both nullable, so an
        /// account can belong to either one, both or neither.
        /// </summary>
        public string AccountId { get; set; }
        public string MerchantAccountId { get; set; }
        public int? MerchantRefId { get; set; }
        public int? TerminalNodeId { get; set; }
        public bool IsTemp { get; set; }
        public long? BankId { get; set; }
    }

    public class ApplicationVersion
    {
        public int Id { get; set; }
        public string VersionNo { get; set; }
        public int? TerminalType_Id { get; set; }
        public long? BankId { get; set; }
    }

    public class TerminalTemplate
    {
        public int Id { get; set; }
        public string TemplateName { get; set; }
        public int? TerminalType_Id { get; set; }
        public long? BankId { get; set; }
        public int ConfigurationProfile_Id { get; set; }
        public bool IsDeleted { get; set; }
        public int TotalCount { get; set; }
    }

    public class TerminalAssignedTemplate
    {
        public int Id { get; set; }
        public int TerminalNodeId { get; set; }
        public int TerminalTemplateId { get; set; }
    }

    public class ConfigurationProfile
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string VersionMd5 { get; set; }
        public string CompressedVersionMd5 { get; set; }
        public DateTime? LastModifiedDate { get; set; }
        public string ConfigurationVersion { get; set; }
    }

    public class ConfigurationProfileParamter
    {
        public int Id { get; set; }
        public int ConfigurationProfileId { get; set; }
        public int ParameterId { get; set; }
        /// <summary>
        /// RowId and ColoumnId are nullable; DefinedTableCell carries the same pair as the
        /// non-nullable RowID and ColID for table-shaped values.
        /// </summary>
        public string ParamterValue { get; set; }
        public int? RowId { get; set; }
        public int? ColoumnId { get; set; }
    }

    public class Parameter
    {
        /// <summary>
        /// RefrenceId is the key, while ParamterId is a second, nullable number; TerminalFileModel
        /// and DefinedTableModel carry both of them, as paramterRefrenceId and paramterId.
        /// </summary>
        [Key] public int RefrenceId { get; set; }
        public int? ParamterId { get; set; }
        public string Name { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Type is stored as text, and IsMulti and IsTerminalSpecific are bool?, so any check on
        /// them needs a decision for null.
        /// </summary>
        public string Type { get; set; }
        public bool? IsMulti { get; set; }
        public bool? IsTerminalSpecific { get; set; }
        public int DisplayOrder { get; set; }
        public int? ParamtersUiTabId { get; set; }
    }

    public class ParamterUiTab
    {
        public int Id { get; set; }
        public string TabName { get; set; }
    }

    public class ParamterListValue
    {
        public int Id { get; set; }
        public int ParameterId { get; set; }
        public string Label { get; set; }
        public string Value { get; set; }
    }

    public class DefinedTable
    {
        public int Id { get; set; }
        public int ParameterId { get; set; }
        public int? ColId { get; set; }
        public string Name { get; set; }
        public string Label { get; set; }
    }

    public class Host
    {
        [Key] public int HostId { get; set; }
        public string HostName { get; set; }
        public bool IsGateway { get; set; }
        public int? CommunicationMessageFormatId { get; set; }
        public long? BankId { get; set; }
    }

    public class TerminalModel
    {
        public int Id { get; set; }
        public string ModelName { get; set; }
    }

    public class Currency
    {
        public int Id { get; set; }
        public string Describtion { get; set; }
    }

    public class State
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class FileCategory
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class TerminalFile
    {
        [Key] public int ID { get; set; }
        public string FileName { get; set; }
        public int TerminalFileCategoryId { get; set; }
        /// <summary>
        /// FileContent holds the whole file as bytes, so loading a TerminalFile brings its full
        /// content into memory.
        /// </summary>
        public byte[] FileContent { get; set; }
    }

    public class AuditConfigurationChangeAction
    {
        public int Id { get; set; }
        public int AuditId { get; set; }
        public DateTime ActionDate { get; set; }
        public int ConfigurationProfileId { get; set; }
        public int ParameterId { get; set; }
        public string ActionName { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }
        public string ActionValue { get; set; }
        public int TotalCount { get; set; }
    }

    public class Audit
    {
        public int Id { get; set; }
        public string SessionId { get; set; }
        public string IpAddress { get; set; }
        public string UserName { get; set; }
        public int UserId { get; set; }
        public string Data { get; set; }
    }

    public class AuditactionLog
    {
        public int AuditId { get; set; }
    }

    public class TerminalActivationAudit
    {
        public int Id { get; set; }
        public int NodeId { get; set; }
        public DateTime AuditDate { get; set; }
        public bool IsActive { get; set; }
    }

    public class BulkTerminalMaster
    {
        public long Id { get; set; }
        /// <summary>
        /// Status is a nullable int; BulkTerminalMasterStatus names its codes.
        /// </summary>
        public int? Status { get; set; }
        public int UserId { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime? UpdateDate { get; set; }
        public long BankId { get; set; }
        /// <summary>
        /// TerminalCount is an int that ValidateBulkTerminalReq also sends, while TotalCount is the
        /// search total.
        /// </summary>
        public int TerminalCount { get; set; }
        public int TotalCount { get; set; }
    }

    public class BulkTerminalDetails
    {
        public long Id { get; set; }
        public long BulkTerminalMasterId { get; set; }
        public string TerminalObj { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime? UpdateDate { get; set; }
        /// <summary>
        /// RowNum numbers the record within its upload, ValidationMessage and InsertionMessage keep
        /// separate texts, and RecordStatus holds an int whose codes
        /// BulkTerminalDetailsRecordStatus names.
        /// </summary>
        public int RowNum { get; set; }
        public string ValidationMessage { get; set; }
        public int RecordStatus { get; set; }
        public string InsertionMessage { get; set; }
        public decimal? TerminalID { get; set; }
        public int TotalCount { get; set; }
    }

    public class BulkActions
    {
        public long Id { get; set; }
        public int StatusId { get; set; }
        public long BulkTerminalMasterId { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public bool OnSpot { get; set; }
    }

    /// <summary>One row of a bulk terminal CSV file, kept as JSON in BulkTerminalDetails.TerminalObj.</summary>
    public class BulkTerminal
    {
        /// <summary>
        /// Every column is a string, so flags such as CardEnabled, mVisa and MeezaDigital, and ids
        /// such as MerchantAcquiringID and TerminalAcquiringID, arrive as text and need parsing or
        /// matching before they fit the typed entities.
        /// </summary>
        public string CardEnabled { get; set; }
        public string mVisa { get; set; }
        public string MeezaDigital { get; set; }
        public string BranchCode { get; set; }
        public string DigitalTerminalQR { get; set; }
        public string MerchantAcquiringID { get; set; }
        public string NotificationMethod { get; set; }
        public string TerminalAcquiringID { get; set; }
        public string TerminalName { get; set; }
        public string TerminalType { get; set; }
        public string UPGMerchantID { get; set; }
        public string UserEmail { get; set; }
        public string UserFullName { get; set; }
        public string UserMobileNumber { get; set; }
        public string UserNameType { get; set; }
        public string TerminalSerial { get; set; }
        public string TemplateName { get; set; }
        public string AppVersionNo { get; set; }
        public string WT_Domain { get; set; }
    }

    public class UserProfile
    {
        [Key] public int UserId { get; set; }
        public string UserName { get; set; }
        public string FullName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public long? BankId { get; set; }
        public string UserRole { get; set; }
        public string PasswordHash { get; set; }
        /// <summary>
        /// TerminalNodeId is nullable, so a user need not be tied to a terminal; NotificationMethod
        /// is an int here and in DeployTerminalReq but text in BulkTerminal.
        /// </summary>
        public int? TerminalNodeId { get; set; }
        public int NotificationMethod { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class EntityCount
    {
        public int Count { get; set; }
    }
}
