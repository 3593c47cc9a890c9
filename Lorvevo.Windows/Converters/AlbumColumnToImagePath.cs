/*
 * Picks the image path for an album grid tile from the bound item's add-button and folder flags;
 * conversion back is not supported and yields null.
 */
using System.Globalization;
using System.Windows.Data;

namespace Lorvevo.Windows.Converters
{
    public class AlbumColumnToImagePath : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return null;
            var iAlbum = value as Models.AlbumColumn;
            if (iAlbum == null) return null;

            // Order matters here. A normal album uses its cover only when CoverUri is set, and
            // otherwise the generic album icon. Folders and add tiles get fixed relative icon
            // paths.
            if (!iAlbum.IsAddButton && !iAlbum.IsFolder && !string.IsNullOrEmpty(iAlbum.CoverUri)) return iAlbum.CoverUri;
            if (!iAlbum.IsAddButton && !iAlbum.IsFolder) return "../Images/album.png";
            if (!iAlbum.IsAddButton &&  iAlbum.IsFolder) return "../Images/folder.png";

            if ( iAlbum.IsAddButton &&  iAlbum.IsFolder) return "../Images/folder_add.png";
            if ( iAlbum.IsAddButton && !iAlbum.IsFolder) return "../Images/album_add.png";
            return null;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
