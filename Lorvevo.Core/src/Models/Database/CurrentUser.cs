/*
 * The user logged in to the app, always the row with Id 1; the icon overlays read it.
 */
using SQLite;

namespace Lorvevo.Models.Database
{
    public class CurrentUser
    {
        [PrimaryKey]
        public int Id { get; set; }
        public string UserEmail { get; set; }
        public string AppExecPath { get; set; }
    }
}
