/*
 * Names three album kinds with the explicit values 0 to 2.
 */
namespace Lorvevo.Desktop.Models
{
    public enum AlbumTypeEnum
    {
        AllPhotos = 0,
        SystemAlbum = 1,
        UserAlbum = 2
    }
}
