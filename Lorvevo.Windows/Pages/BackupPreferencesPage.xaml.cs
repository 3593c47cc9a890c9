/*
 * WPF page code-behind that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace Lorvevo.Windows.Pages
{
    public partial class BackupPreferencesPage : Page
    {
        public BackupPreferencesPage()
        {
            InitializeComponent();
        }
    }
}
