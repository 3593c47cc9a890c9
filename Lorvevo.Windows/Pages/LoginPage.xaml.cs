using System.Windows;
using System.Windows.Controls;
using Lorvevo.Windows.ViewModels;

namespace Lorvevo.Windows.Pages
{
    public partial class LoginPage : Page
    {
        public LoginPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// PasswordBox.Password cannot be bound, so each change is handed to the view model.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ((LoginViewModel)DataContext).OnPasswordChanged(((PasswordBox)sender).Password);
        }
    }
}
