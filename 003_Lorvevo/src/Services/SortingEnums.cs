/*
 * Sort orders of the folder, album and media lists; the capitalised names are the apps'
 * spellings of the same values.
 */
namespace Lorvevo.Services
{
    public enum FoldersSorting
    {
        Label,

        Alphabetic = Label,
        LABEL = Label
    }

    public enum SortDirection
    {
        Ascending,

        ASC = Ascending
    }

    public enum MediaSorting
    {
        None
    }
}
