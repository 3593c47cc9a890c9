using System.Windows.Controls;
using Lorvevo.Windows.ViewModels;

namespace Lorvevo.Windows.Pages
{
    public partial class MainTabbedPage : Page
    {
        /// <summary>
        /// The view model gets the inner frame's navigation, and SetNavigation loads the selected tab into it.
        /// </summary>
        public MainTabbedPage()
        {
            InitializeComponent();
            ((MainTabViewModel)DataContext).SetNavigation(TabFrame.NavigationService);
        }
    }
}
