using System.Windows;

namespace Lorvevo.Windows.Popups
{
    /// <summary>
    /// Asks before removing transfers; TransfersViewModel sets itself as the DataContext.
    /// </summary>
    public partial class ConfirmRemovePopup : Window
    {
        public ConfirmRemovePopup()
        {
            InitializeComponent();
        }
    }
}
