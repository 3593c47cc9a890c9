/*
 * Keeps a sort key and a direction for folders, albums and media as static properties shared by
 * all callers for the life of the process; each starts at its enum's default value until assigned.
 */
namespace Lorvevo.Services
{
    /// <summary>
    /// Static class to change session settings.
    /// </summary>
    public static class SessionSettings
    {
        #region Public properties

        public static FoldersSorting FoldersSortingType { get; set; }

        public static SortDirection FoldersSortingDirection { get; set; }

        /// <summary>
        /// Albums use the same FoldersSorting options as folders.
        /// </summary>
        public static FoldersSorting AlbumsSortingType { get; set; }

        public static SortDirection AlbumsSortingDirection { get; set; }
        
        public static MediaSorting MediaSortingType { get; set; }

        public static SortDirection MediaSortingDirection { get; set; }
        #endregion

    }
}
