using System.Windows;

namespace Lorvevo.Windows.Views
{
    /// <summary>
    /// The mandatory-update window; App.ShowForceUpdate quits the app when it closes or loses focus.
    /// </summary>
    public partial class ForceUpdatePopup : Window
    {
        public ForceUpdatePopup()
        {
            InitializeComponent();
        }
    }
}
