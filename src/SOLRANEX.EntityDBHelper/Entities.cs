/*
 * EF Core entity classes. Eight of them subclass their Common.DbPropertyLayer counterparts, so the
 * same columns map, and Terminal adds the navigation properties that the context wires into
 * relationships. Merchant, TahweelScheme and ConfigurationProfile stand alone and declare only the
 * few properties shown, so only those columns map.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace SOLRANEX.EntityDBHelper
{
    // The entities DeployTerminal saves through the unit of work, on the same tables as Common.DbPropertyLayer.

    public class Terminal : Common.DbPropertyLayer.Terminal
    {
        /// <summary>
        /// Kept out of the model because it is only another name for TerminalId; the context
        /// lower-cases column names, so both would map to the same column.
        /// </summary>
        [NotMapped]
        public decimal TerminalID
        {
            get { return TerminalId; }
            set { TerminalId = value; }
        }

        /// <summary>
        /// Child lists start empty so a caller can add links before saving; Repository.Insert walks
        /// them when it tracks the graph.
        /// </summary>
        public List<TerminalMerchant> TerminalMerchants { get; set; } = new List<TerminalMerchant>();
        public List<InventoryItems_InventoryTerminal> InventoryItems_InventoryTerminal { get; set; } = new List<InventoryItems_InventoryTerminal>();
        public List<TerminalAssignedTemplate> TerminalAssignedTemplates { get; set; } = new List<TerminalAssignedTemplate>();
        public WalletAccount WalletAccount { get; set; }
        public VposTerminalConfig VposTerminalConfig { get; set; }
    }

    public class TerminalMerchant : Common.DbPropertyLayer.TerminalMerchant { }

    public class InventoryItems_InventoryTerminal : Common.DbPropertyLayer.InventoryTerminal { }

    public class TerminalAssignedTemplate : Common.DbPropertyLayer.TerminalAssignedTemplate { }

    public class InventoryTerminal_History : Common.DbPropertyLayer.InventoryTerminalHistory { }

    public class WalletAccount : Common.DbPropertyLayer.WalletAccount { }

    public class VposTerminalConfig : Common.DbPropertyLayer.VposTerminalConfig { }

    public class mVisaAccount : Common.DbPropertyLayer.mVisaAccount { }

    public class Merchant
    {
        public int MerchantRefID { get; set; }
        public int? CategoryCodeID { get; set; }
        public decimal? Lang { get; set; }
        public decimal? Lat { get; set; }
        public int? WalletAccountId { get; set; }
    }

    public class TahweelScheme
    {
        public int Id { get; set; }
        public long CubeBankId { get; set; }
        public int TahweelSchemeId { get; set; }
        public int TahweelBankId { get; set; }
    }

    public class ConfigurationProfile
    {
        public int Id { get; set; }
        public string VersionMD5 { get; set; }
        public string CompressedVersionMD5 { get; set; }
    }
}
