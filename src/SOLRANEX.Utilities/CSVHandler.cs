/*
 * Turns a CSV file into a DataTable. ParseRows splits the whole text into rows of cells, honouring
 * quotes. DataTableFromCSV makes the first row the columns, skips blank lines, reports rows whose
 * cell count differs and adds the rest trimmed.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace SOLRANEX.Utilities
{
    public static class CSVHandler
    {
        /// <summary>
        /// Reads a CSV file whose first row names the columns. isValid is false when a row has another number
        /// of cells than the header (errors says which); the other flags tell whether any row, and any row with a value, follows.
        /// </summary>
        public static DataTable DataTableFromCSV(string path, out List<string> errors, out bool isValid, out bool atLeastOneRowExists, out bool atLeastOneNotEmptyRowExists)
        {
            errors = new List<string>();
            atLeastOneRowExists = false;
            atLeastOneNotEmptyRowExists = false;
            var table = new DataTable();
            List<List<string>> rows = ParseRows(File.ReadAllText(path));
            if (rows.Count == 0)
            {
                // An empty file yields no rows at all, so there is no header, and the table is
                // returned without columns.
                errors.Add("The file has no header row.");
                isValid = false;
                return table;
            }
            foreach (string header in rows[0])
            {
                table.Columns.Add(header.Trim());
            }
            for (int i = 1; i < rows.Count; i++)
            {
                List<string> cells = rows[i];
                // A blank line parses to one empty cell; it is skipped without counting as a row.
                if (cells.Count == 1 && cells[0].Length == 0)
                {
                    continue;
                }
                atLeastOneRowExists = true;
                if (cells.Count != table.Columns.Count)
                {
                    // i counts the header as row 0, so the first data row is reported as Row 1;
                    // the mismatched row is left out of the table.
                    errors.Add(string.Format("Row {0} has {1} cells, the header {2}.", i, cells.Count, table.Columns.Count));
                    continue;
                }
                // A row of only commas, such as ',' under a two-column header, has the right count
                // yet leaves this flag false while atLeastOneRowExists is set.
                atLeastOneNotEmptyRowExists |= cells.Any(c => !string.IsNullOrWhiteSpace(c));
                table.Rows.Add(cells.Select(c => c.Trim()).ToArray<object>());
            }
            isValid = errors.Count == 0;
            return table;
        }

        private static List<List<string>> ParseRows(string text)
        {
            var rows = new List<List<string>>();
            var row = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    // Inside quotes, a doubled quote is one literal quote and a single quote ends
                    // quoting; commas and line breaks are kept as text.
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else cell.Append(c);
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { row.Add(cell.ToString()); cell.Clear(); }
                else if (c == '\n' || c == '\r')
                {
                    // A CRLF pair ends one row, not two.
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    row.Add(cell.ToString()); cell.Clear();
                    rows.Add(row); row = new List<string>();
                }
                else cell.Append(c);
            }
            // Only a non-empty last line is added, so a trailing line break does not produce an
            // extra blank row.
            if (cell.Length > 0 || row.Count > 0)
            {
                row.Add(cell.ToString());
                rows.Add(row);
            }
            return rows;
        }
    }
}
