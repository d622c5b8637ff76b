/*
 * Holds shared compile-time constants: user-facing error messages, audit action labels and their
 * format strings, numeric id ranges, configuration key names and pipeline operation and action
 * names. Because they are const, C# copies each value into every assembly that uses it. Changing a
 * value therefore only takes effect in assemblies that are rebuilt.
 */
namespace Common.Constants
{
    public static class MwServerConstants
    {
        /// <summary>
        /// Message texts; changing one changes what callers see wherever it is passed on as an
        /// error.
        /// </summary>
        public const string InvalidRequest = "Invalid request";
        public const string InvalidTerminalAquirerId = "Terminal acquirer id is already used by another terminal";
        public const string InvalidMerchantId = "Invalid merchant Id";
        public const string NoAvailableMVisaDataExceedRange = "No available mVisa account, the bank's mVisa range is used up";
    }

    public static class TerminalConstants
    {
        public const string TerminalSerialAlreadyExist = "Terminal serial number already exists";
        public const string DeleteTerminalFirst = "Delete the terminal first";
        public const string ActiveTerminalFirst = "The terminal is active, it can't be deleted";
        public const string TemplateWithSameName = "A template with the same name already exists";
        public const string TerminalTypeWithoutDefaultTemplate = "Please select a terminal type that has a default template";
        public const string TerminalIdAlreadyExist = "Terminal Id already exists";
        public const string TerminalDeployed = "Terminal Deployed";
        public const string ParameterAdd = "Parameter Add";
        public const string ParameterChange = "Parameter Change";
        public const string ParameterDelete = "Parameter Delete";
        public const string FileAdd = "File Add";
        public const string FileChange = "File Change";
        public const string FileDelete = "File Delete";
        /// <summary>
        /// string.Format(ActionOneValueFormat, "File Add", "logo.bin") gives "File Add: logo.bin".
        /// </summary>
        public const string ActionOneValueFormat = "{0}: {1}";
        /// <summary>
        /// string.Format(ActionTwoValueFormat, "Parameter Change", "5", "7") gives "Parameter
        /// Change: from 5 to 7".
        /// </summary>
        public const string ActionTwoValueFormat = "{0}: from {1} to {2}";
        /// <summary>
        /// Leading and trailing spaces let the text sit directly between two words when
        /// concatenated.
        /// </summary>
        public const string OnTerminal = " on terminal ";
        public const string OnTemplate = " on template ";
        public const string File = "File";
        /// <summary>
        /// Takes one argument, the file name, through string.Format.
        /// </summary>
        public const string FileExistsError = "A file named {0} already exists";
        /// <summary>
        /// These three values are identical to their constant names.
        /// </summary>
        public const string ConfigurationProfileId = "ConfigurationProfileId";
        public const string TerminalId = "TerminalId";
        public const string TerminalFileList = "TerminalFileList";
    }

    public static class TerminalModuleConstants
    {
        /// <summary>
        /// Inclusive bounds of eight-digit terminal ids: 99999999 - 10000000 + 1 gives 90,000,000
        /// possible values.
        /// </summary>
        public const int TerminalIdsFrom = 10000000;
        public const int TerminalIdsTo = 99999999;
    }

    public static class UserModuleConstants
    {
        /// <summary>
        /// Inclusive bounds of six-digit user ids, 900,000 possible values.
        /// </summary>
        public const int MinUserIds = 100000;
        public const int MaxUserIds = 999999;
    }

    public static class InventoryTerminalHistoryConstants
    {
        /// <summary>
        /// string.Format(FromTo, "Stock", "Deployed") gives "From Stock To Deployed".
        /// </summary>
        public const string FromTo = "From {0} To {1}";
        public const string SerialNumber = "Serial Number";
        public const string TerminalType = "Terminal Type";
        public const string Bank = "Bank";
        public const string TerminalModel = "Terminal Model";
        public const string TerminalStatus = "Terminal Status";
        public const string TerminalPurchasedDate = "Purchased Date";
        public const string TerminalDeployDate = "Deploy Date";
    }

    public static class ConfParameterConstants
    {
        /// <summary>
        /// Key names whose text matches the constant names.
        /// </summary>
        public const string ThreadCountBulkTerminalSave = "ThreadCountBulkTerminalSave";
        public const string ThreadCountBulkTerminalValidation = "ThreadCountBulkTerminalValidation";
        public const string MinTerminalUserIds = "MinTerminalUserIds";
        public const string MaxTerminalUserIds = "MaxTerminalUserIds";
    }

    public static class PipelineOperations
    {
        /// <summary>
        /// Pipeline names, also identical to their constant names.
        /// </summary>
        public const string EditTerminal = "EditTerminal";
    }

    public static class PipelineActions
    {
        public const string Add = "Add";
        public const string Edit = "Edit";
        public const string Delete = "Delete";
    }
}
