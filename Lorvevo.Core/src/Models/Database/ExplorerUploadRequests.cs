/*
 * A file or folder the user asked to upload from the Explorer context menu, taken at start-up.
 */
using SQLite;

namespace Lorvevo.Models.Database
{
    public class ExplorerUploadRequests
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string Path { get; set; }
        public bool IsFolder { get; set; }
    }
}
