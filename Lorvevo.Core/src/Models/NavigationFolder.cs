/*
 * One step of the album picker's breadcrumb, caching the rows last shown for that folder.
 */
using System.Collections.Generic;
namespace Lorvevo.Models
{
    public class NavigationFolder
    {
        public string Label { get; set; }

        public string Id { get; set; }

        public List<AlbumRow> AlbumRows { get; set; }

        public List<FolderRow> FolderRows { get; set; }

        public NavigationFolder(string label, string id)
        {
            Label = label;
            Id = id;
        }
    }
}
