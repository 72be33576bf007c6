/*
 * Table data for a view, given either as plain string rows or as rows of cells that each carry a
 * value, a rowspan count and a color.
 */
using System.Collections.Generic;

namespace ver3.Models
{
    public class TableCellWithRowspan
    {
        public string Value { get; set; }
        public int Rowspan { get; set; }
        public string color { get; set; }
    }

    public class MyTableViewModel
    {
        public List<List<string>> Rows { get; set; }
        public List<List<TableCellWithRowspan>> RowsWithRowspan { get; set; }
    }
}
