/*
 * Item of ConfTabItem is typed object, so one tab's list can mix any of the models here, and a
 * reader must test the runtime type before casting. A table parameter is flattened into cells
 * keyed by row and column ids, and the row and column lists give the grid its shape.
 */
using System.Collections.Generic;

namespace Common.DbPropertyLayer
{
    // The view models of a configuration profile's page, filled by BuildConfigurationProfile.

    public class ConfTabModel
    {
        public ParamterUiTab Tab { get; set; }
        public List<ConfTabItem> ParamtersValues { get; set; }
    }

    public class ConfTabItem
    {
        public int Id { get; set; }
        public object Item { get; set; }
    }

    public class MultiSelectModel
    {
        /// <summary>
        /// RefrenceId and IsMultiSelect match a Parameter's RefrenceId and IsMulti, but IsMulti is
        /// bool? and this flag is not, so a null has to become true or false.
        /// </summary>
        public int RefrenceId { get; set; }
        public List<MultiSelectItem> Items { get; set; }
        public string Name { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
        public bool IsMultiSelect { get; set; }
    }

    public class MultiSelectItem
    {
        public string DisplayName { get; set; }
        public string Value { get; set; }
        public bool Selected { get; set; }
    }

    public class SingleParamModel
    {
        public Parameter Parameter { get; set; }
        public string ParamterValue { get; set; }
    }

    public class FileCatFileCategoryList
    {
        public List<FileCategoryModel> CategoryList { get; set; }
    }

    public class FileCategoryModel
    {
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public List<TerminalFileModel> FileList { get; set; }
    }

    public class TerminalFileModel
    {
        public int FileId { get; set; }
        public string FileName { get; set; }
        public int paramterId { get; set; }
        public int paramterRefrenceId { get; set; }
    }

    public class DefinedTableModel
    {
        public int paramterRefrenceId { get; set; }
        public int paramterId { get; set; }
        public string paramterLabel { get; set; }
        public string paramterDescription { get; set; }
        public string paramterName { get; set; }
        /// <summary>
        /// A cell belongs at the RowID and ColID it carries, so a table of 2 rows and 3 columns is
        /// complete with 6 cells, and a row and column pair with no cell has no value.
        /// </summary>
        public List<DefinedTableCell> CellList { get; set; }
        public List<int> RowList { get; set; }
        public List<Coloumns> colList { get; set; }
    }

    public class DefinedTableCell
    {
        public int ColID { get; set; }
        public int RowID { get; set; }
        public string Value { get; set; }
    }

    public class Coloumns
    {
        public int ColID { get; set; }
        public string ColName { get; set; }
        public string ColLabel { get; set; }
    }

    public class TerminalNodesModel
    {
        /// <summary>
        /// AssignTerminalsToTemplateRes returns a list of these, one ConfigurationContent and
        /// SerialNumber each, the same pair that SaveConfigurationProfileRes and
        /// SaveTerminalFileRes return once.
        /// </summary>
        public string ConfigurationContent { get; set; }
        public string SerialNumber { get; set; }
    }
}
