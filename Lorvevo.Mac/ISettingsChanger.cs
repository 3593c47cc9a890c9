using System.Threading.Tasks;

namespace Lorvevo.Mac
{
    /// <summary>
    /// A tab with edits that MainTabViewController offers to save before the user leaves it.
    /// </summary>
    public interface ISettingsChanger
    {
        bool HasChanges { get; }

        Task SaveChanges();
    }
}
