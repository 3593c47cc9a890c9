/*
 * One row of the album picker, holding up to three cells; First to Fourth read a cell or null
 * when the row is shorter.
 */
using System.Collections.Generic;
namespace Lorvevo.Models
{
    public enum AlbumRowType
    {
        First,
        Second,
        Third
    }

    public class AlbumRow
    {
        public AlbumRowType RowType { get; set; }

        public List<AlbumColumn> Columns { get; } = new List<AlbumColumn>();

        public AlbumColumn First => Columns.Count > 0 ? Columns[0] : null;
        public AlbumColumn Second => Columns.Count > 1 ? Columns[1] : null;
        public AlbumColumn Third => Columns.Count > 2 ? Columns[2] : null;
        public AlbumColumn Fourth => Columns.Count > 3 ? Columns[3] : null;

        public AlbumRow()
        {
        }

        public AlbumRow(AlbumRowType rowType)
        {
            RowType = rowType;
        }
    }
}
