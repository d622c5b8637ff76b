/*
 * Defines the request and reply pairs for terminal types, paper roll and terminal inventory,
 * terminals, templates, configuration profiles, terminal files, config history and bulk uploads.
 * Each request derives from RequestBase, directly or through SearchRequestBase or
 * DeployTerminalReq, and each reply derives from ResponseBase, so session, user and error fields
 * travel with every call. Search replies pair a page of rows with a TotalCount, and fetch and save
 * requests mostly carry an id or an entity from Common.DbPropertyLayer.
 */
using System;
using System.Collections.Generic;
using Common.DbPropertyLayer;

namespace Common.Message.TerminalMessages
{
    /// <summary>
    /// InvetoryAllowed is nullable on both terminal type requests, while
    /// TerminalType.InventoryAllowed is a plain bool, so a request can leave the flag unset.
    /// </summary>
    public class FetchTerminalTypeReq : RequestBase { public int Id { get; set; } public bool? InvetoryAllowed { get; set; } }
    public class FetchTerminalTypeRes : ResponseBase { public TerminalType TerminalType { get; set; } }
    public class FetchAllTerminalTypeReq : RequestBase { public bool? InvetoryAllowed { get; set; } }
    public class FetchAllTerminalTypeRes : ResponseBase { public List<TerminalType> TerminalTypes { get; set; } }

    public class FetchInventoryPaperRollReq : RequestBase { public int InventoryId { get; set; } }
    public class FetchInventoryPaperRollRes : ResponseBase { public InventoryItems_PaperRoll InventPaperRoll { get; set; } }
    public class FetchAllInventoryPaperRollReq : RequestBase { }
    public class FetchAllInventoryPaperRollRes : ResponseBase { public List<InventoryItems_PaperRoll> InventoryPaperRolls { get; set; } }
    public class SaveInventoryPaperRollReq : RequestBase
    {
        public InventoryItems_PaperRoll InventPaperRoll { get; set; }
        /// <summary>
        /// AddedDeductedQty is the size of one change, kept apart from InventPaperRoll.Qty;
        /// together with TrxType and HistoryReason it has the fields of an
        /// InventoryItemsPaperRollHistory row (Qty, TrxType, Reason).
        /// </summary>
        public string TrxType { get; set; }
        public string HistoryReason { get; set; }
        public int AddedDeductedQty { get; set; }
    }
    public class SaveInventoryPaperRollRes : ResponseBase { }
    public class SearchInventoryPaperRollReq : SearchRequestBase
    {
        public bool IsForExport { get; set; }
        public string Location { get; set; }
        public long? BankId { get; set; }
    }
    public class SearchInventoryPaperRollRes : ResponseBase { public List<InventoryItems_PaperRoll> InventoryPaperRolls { get; set; } public int TotalCount { get; set; } }
    /// <summary>
    /// InventoryPaperRollId is the int Id of an InventoryItems_PaperRoll, matching
    /// Inventory_PaperRoll_Id on the history rows.
    /// </summary>
    public class SearchInventoryPaperRollHistoryReq : SearchRequestBase { public int InventoryPaperRollId { get; set; } }
    public class SearchInventoryPaperRollHistoryRes : ResponseBase { public List<InventoryItemsPaperRollHistory> InventoryPaperRollHistoryList { get; set; } public int TotalCount { get; set; } }

    /// <summary>
    /// Id and TerminalNodeId are both plain ints that are 0 when unset; the reply returns the
    /// inventory row along with a Terminal as WebTerminal.
    /// </summary>
    public class FetchInventoryTerminalReq : RequestBase { public int Id { get; set; } public int TerminalNodeId { get; set; } }
    public class FetchInventoryTerminalRes : ResponseBase { public InventoryTerminal InventoryTerminal { get; set; } public Terminal WebTerminal { get; set; } }
    public class FetchAllInventoryTerminalReq : RequestBase { public bool IsForDeploy { get; set; } public int MerchantRefId { get; set; } }
    public class FetchAllInventoryTerminalRes : ResponseBase { public List<InventoryTerminal> InventoryTerminals { get; set; } }
    public class SaveInventoryTerminalReq : RequestBase { public InventoryTerminal InventoryTerminal { get; set; } }
    public class SaveInventoryTerminalRes : ResponseBase { }
    public class SearchInventoryTerminalReq : SearchRequestBase
    {
        public bool IsForExport { get; set; }
        public string SerialNumber { get; set; }
        public int? StatusId { get; set; }
        public int? TerminalTypeId { get; set; }
        public long? BankId { get; set; }
    }
    public class SearchInventoryTerminalRes : ResponseBase
    {
        /// <summary>
        /// The reply carries the page in InventoryTerminals and, at its top level, the same five
        /// totals that each SearchInventoryTerminal row has room for.
        /// </summary>
        public List<SearchInventoryTerminal> InventoryTerminals { get; set; }
        public int TotalCount { get; set; }
        public int TotalActive { get; set; }
        public int TotalStock { get; set; }
        public int TotalTerminatedLost { get; set; }
        public int TotalInMaintainence { get; set; }
    }

    public class FetchTerminalReq : RequestBase
    {
        public int NodeId { get; set; }
        /// <summary>
        /// IncludeAllowedMerchants and IsFromDetails default to false; the reply puts
        /// TerminalMerchants and display names such as BankName and TerminalStatusName beside the
        /// Terminal entity.
        /// </summary>
        public bool IncludeAllowedMerchants { get; set; }
        public bool IsFromDetails { get; set; }
    }
    public class FetchTerminalRes : ResponseBase
    {
        public Terminal Terminal { get; set; }
        public long? BankId { get; set; }
        public string BankName { get; set; }
        public List<TerminalMerchantDetails> TerminalMerchants { get; set; }
        public VposTerminalConfig vposTerminalConfig { get; set; }
        public bool CanBeDeleted { get; set; }
        public string TerminalEmail { get; set; }
        public string TerminalSerial { get; set; }
        public string TerminalTemplateName { get; set; }
        public string NotificationNumber { get; set; }
        public string MeezaId { get; set; }
        public mVisaAccount TerminalmVisaAccount { get; set; }
        public string AppName { get; set; }
        public string TerminalStatusName { get; set; }
        public string PrimaryMerchantName { get; set; }
        public string MerchantBranchsName { get; set; }
        public string DigiQRTerminalName { get; set; }
    }
    public class FetchAllTerminalReq : RequestBase { public int AppVersionId { get; set; } public long BankId { get; set; } public bool? IsHardware { get; set; } }
    public class FetchAllTerminalRes : ResponseBase { public List<Terminal> Terminals { get; set; } }
    /// <summary>
    /// The reply adds no fields, so the outcome of the check is read only from Success and Errors.
    /// </summary>
    public class ValidateAcquirerTerminalIdReq : RequestBase { public string AcquirerTerminalId { get; set; } public long BankId { get; set; } public int NodeId { get; set; } }
    public class ValidateAcquirerTerminalIdRes : ResponseBase { }
    public class NewTerminalIdReq : RequestBase { }
    public class NewTerminalIdRes : ResponseBase { public decimal Maxvalue { get; set; } }

    public class DeployTerminalReq : RequestBase
    {
        public Terminal Terminal { get; set; }
        public mVisaAccount TerminalmVisaAccount { get; set; }
        public VposTerminalConfig vposTerminalConfig { get; set; }
        /// <summary>
        /// AllowedMerchants and MerchantsBranch are string arrays, so each merchant or branch id
        /// arrives as text and needs parsing before it fits TerminalMerchant's int MerchantRefId or
        /// long MerchantBranchId; PrimaryMerchantRefId is already an int.
        /// </summary>
        public string[] AllowedMerchants { get; set; }
        public string[] MerchantsBranch { get; set; }
        public int PrimaryMerchantRefId { get; set; }
        /// <summary>
        /// InventoryId names an InventoryTerminal row, and AcquirerTerminalId is sent apart from
        /// the Terminal's own property of that name.
        /// </summary>
        public int InventoryId { get; set; }
        public string AcquirerTerminalId { get; set; }
        /// <summary>
        /// Phone, Email, FullName and NotificationMethod have counterparts in UserProfile, and
        /// RegisterUserByMobile is a plain flag next to them.
        /// </summary>
        public bool RegisterUserByMobile { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string FullName { get; set; }
        public int NotificationMethod { get; set; }
    }
    public class DeployTerminalRes : ResponseBase
    {
        public int NodeId { get; set; }
        public string SerialNumber { get; set; }
        public string HostName { get; set; }
        public decimal PrimaryMerchantId { get; set; }
        public string PrimaryMerchantName { get; set; }
        public string MVisaMerchantAccountId { get; set; }
        public string MVisaAccountId { get; set; }
        public string MerchantIdTahweel { get; set; }
        /// <summary>
        /// ConfigurationContent and SerialNumber form the same pair as TerminalNodesModel; the
        /// merchant, host and account fields carry names and ids back to the caller.
        /// </summary>
        public string ConfigurationContent { get; set; }
        public string TerminalUserName { get; set; }
    }
    /// <summary>
    /// SaveTerminalReq and SaveTerminalRes add no members, so a save carries every deploy field,
    /// and code written for DeployTerminalReq or DeployTerminalRes accepts them as well.
    /// </summary>
    public class SaveTerminalReq : DeployTerminalReq { }
    public class SaveTerminalRes : DeployTerminalRes { }

    /// <summary>
    /// IncludeAssignedTerminals is false by default, and the reply has AssignedTerminals to hold
    /// TerminalAssignedTemplate rows.
    /// </summary>
    public class FetchTerminalTemplateReq : RequestBase { public int TemplateId { get; set; } public bool IncludeAssignedTerminals { get; set; } }
    public class FetchTerminalTemplateRes : ResponseBase
    {
        public TerminalTemplate Template { get; set; }
        public string TerminalTypeName { get; set; }
        public List<TerminalAssignedTemplate> AssignedTerminals { get; set; }
    }
    public class SaveTerminalTemplateReq : RequestBase { public TerminalTemplate Template { get; set; } }
    public class SaveTerminalTemplateRes : ResponseBase { }
    public class SearchTerminalTemplateReq : SearchRequestBase { public string TemplateName { get; set; } public long? BankId { get; set; } public int? TerminalTypeId { get; set; } }
    public class SearchTerminalTemplateRes : ResponseBase { public List<TerminalTemplate> TerminalTemplates { get; set; } public int TotalCount { get; set; } }
    public class SearchUpdateTerminalStateReq : SearchRequestBase { public int TerminalTemplateId { get; set; } }
    public class SearchUpdateTerminalStateRes : ResponseBase
    {
        public List<Terminal> Terminals { get; set; }
        public int TotalCount { get; set; }
        public int UpdatedCount { get; set; }
        public int NotUpdatedCount { get; set; }
    }
    public class AssignTerminalsToTemplateReq : RequestBase
    {
        public int TemplateId { get; set; }
        /// <summary>
        /// AssignedTerminals is a list of int ids, the type of Terminal.NodeId and
        /// TerminalAssignedTemplate.TerminalNodeId.
        /// </summary>
        public List<int> AssignedTerminals { get; set; }
        public bool IsUpdateNow { get; set; }
        public DateTime? UpdateStartDate { get; set; }
        /// <summary>
        /// TimeFrom and TimeTo are full DateTime values, while Terminal keeps UpdateTimeFrom and
        /// UpdateTimeTo as TimeSpan, so a conversion such as TimeOfDay is needed, which turns 14:30
        /// on any day into 14:30.
        /// </summary>
        public DateTime? TimeFrom { get; set; }
        public DateTime? TimeTo { get; set; }
        /// <summary>
        /// SessionIdentifier, IPAddress and UserName share the names of Audit's SessionId,
        /// IpAddress and UserName and are kept apart from RequestBase's SessionId and
        /// AuditLogSessionId.
        /// </summary>
        public string SessionIdentifier { get; set; }
        public string IPAddress { get; set; }
        public string UserName { get; set; }
    }
    public class AssignTerminalsToTemplateRes : ResponseBase { public List<TerminalNodesModel> UpdatedTerminals { get; set; } }

    /// <summary>
    /// A profile id, a nullable BankId and an IsTerminal flag make up the request, and the reply
    /// returns the profile id together with its tabs as ConfTabModel.
    /// </summary>
    public class BuildConfigurationProfileReq : RequestBase { public int ConfigProfileId { get; set; } public long? BankId { get; set; } public bool IsTerminal { get; set; } }
    public class BuildConfigurationProfileRes : ResponseBase { public int ConfigurationProfileId { get; set; } public List<ConfTabModel> TabParameterList { get; set; } }
    public class SaveConfigurationProfileReq : RequestBase
    {
        /// <summary>
        /// FormData is a single string, so its values have no typed fields here.
        /// </summary>
        public string FormData { get; set; }
        /// <summary>
        /// IsUpdateNow is bool? here but bool in AssignTerminalsToTemplateReq, so this request can
        /// leave it unset.
        /// </summary>
        public bool? IsUpdateNow { get; set; }
        public DateTime? UpdateStartDate { get; set; }
        public DateTime? TimeFrom { get; set; }
        public DateTime? TimeTo { get; set; }
        public string SessionIdentifier { get; set; }
        public string IPAddress { get; set; }
        public string UserName { get; set; }
    }
    public class SaveConfigurationProfileRes : ResponseBase { public string ConfigurationContent { get; set; } public string SerialNumber { get; set; } }
    public class SaveTerminalFileReq : RequestBase
    {
        /// <summary>
        /// Each file holds its FileContent bytes, so the request carries every file whole;
        /// ConfigurationProfileId, NodeId and TemplateId are plain ints that default to 0 when
        /// unset.
        /// </summary>
        public List<TerminalFile> Files { get; set; }
        public int ConfigurationProfileId { get; set; }
        public int NodeId { get; set; }
        public int TemplateId { get; set; }
        public string SessionIdentifier { get; set; }
        public string IPAddress { get; set; }
        public string UserName { get; set; }
    }
    public class SaveTerminalFileRes : ResponseBase { public string ConfigurationContent { get; set; } public string SerialNumber { get; set; } }
    /// <summary>
    /// FetchTerminalFileReq pairs a FileId with NodeId, ConfigId and TemplateId, each 0 when unset,
    /// and the reply returns one TerminalFile with its content.
    /// </summary>
    public class FetchTerminalFileReq : RequestBase { public int FileId { get; set; } public int NodeId { get; set; } public int ConfigId { get; set; } public int TemplateId { get; set; } }
    public class FetchTerminalFileRes : ResponseBase { public TerminalFile File { get; set; } }
    public class SearchConfigHistoryReq : SearchRequestBase { public int ConfigurationProfileId { get; set; } }
    public class SearchConfigHistoryRes : ResponseBase { public List<AuditConfigurationChangeAction> ChangeActions { get; set; } public int TotalCount { get; set; } }

    public class ValidateBulkTerminalReq : RequestBase
    {
        public bool IsFromPortal { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        /// <summary>
        /// Terminals is a single string rather than a list of BulkTerminal, and TerminalCount is
        /// sent alongside it; BulkTerminalMasterId is nullable, so a request need not name an
        /// existing master.
        /// </summary>
        public string Terminals { get; set; }
        public int TerminalCount { get; set; }
        public long BankId { get; set; }
        public long? BulkTerminalMasterId { get; set; }
    }
    public class ValidateBulkTerminalRes : ResponseBase { public long TicketId { get; set; } }
    /// <summary>
    /// Save and stop requests each name only a master id; BulkTerminalMasterStatus includes
    /// StoppedByUser (13) and Cancelled (14) among its codes.
    /// </summary>
    public class SaveBulkTerminalReq : RequestBase { public long BulkTerminalMasterId { get; set; } }
    public class SaveBulkTerminalRes : ResponseBase { }
    public class StopSaveBulkTerminalReq : RequestBase { public long BulkTerminalMasterId { get; set; } }
    public class StopSaveBulkTerminalRes : ResponseBase { }
    public class SearchBulkTerminalMasterReq : SearchRequestBase { public long? BankId { get; set; } public string FileName { get; set; } }
    public class SearchBulkTerminalMasterRes : ResponseBase { public List<BulkTerminalMaster> BulkTerminalMasters { get; set; } public int TotalCount { get; set; } }
    /// <summary>
    /// RecordStatus is nullable; BulkTerminalDetailsRecordStatus names the codes 2, 20, 21 and 22.
    /// </summary>
    public class SearchBulkTerminalDetailsReq : SearchRequestBase { public long BulkTerminalMasterId { get; set; } public int? RecordStatus { get; set; } }
    public class SearchBulkTerminalDetailsRes : ResponseBase
    {
        public List<BulkTerminalDetails> BulkTerminalDetails { get; set; }
        public BulkTerminalMaster BulkTerminalMaster { get; set; }
        public int TotalCount { get; set; }
    }
    /// <summary>
    /// The request names both an Id and a BulkTerminalMasterId, yet the reply is a list of details
    /// rather than a single row.
    /// </summary>
    public class FetchBulkTerminalDetailsReq : RequestBase { public long Id { get; set; } public long BulkTerminalMasterId { get; set; } }
    public class FetchBulkTerminalDetailsRes : ResponseBase { public List<BulkTerminalDetails> BulkTerminalDetails { get; set; } }
}
