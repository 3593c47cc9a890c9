/*
 * Sort orders of the folder, album and media lists; Alphabetic is another spelling of Label.
 */
namespace Lorvevo.Services
{
    public enum FoldersSorting
    {
        Label,

        Alphabetic = Label
    }

    public enum SortDirection
    {
        Ascending
    }

    public enum MediaSorting
    {
        None
    }
}
