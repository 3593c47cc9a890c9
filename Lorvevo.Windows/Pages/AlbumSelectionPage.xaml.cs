using System.Windows.Controls;
using Lorvevo.Windows.Controls;
using Lorvevo.Windows.ViewModels;

namespace Lorvevo.Windows.Pages
{
    public partial class AlbumSelectionPage : Page
    {
        public AlbumSelectionPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// FolderTapped is a CLR event, so the breadcrumb tap reaches the view model's command here.
        /// </summary>
        private void FoldersNavBar_FolderTapped(object sender, FolderTappedEventArgs e)
        {
            ((AlbumSelectionViewModel)DataContext).TappedFolderStackCommand.Execute(e);
        }
    }
}
