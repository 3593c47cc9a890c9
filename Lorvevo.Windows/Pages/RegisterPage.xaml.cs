using System.Windows;
using System.Windows.Controls;
using Lorvevo.Windows.ViewModels;

namespace Lorvevo.Windows.Pages
{
    public partial class RegisterPage : Page
    {
        public RegisterPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// PasswordBox.Password cannot be bound, so each change is handed to the view model.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ((RegisterViewModel)DataContext).OnPasswordChanged(((PasswordBox)sender).Password);
        }

        private void PasswordConfirmBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ((RegisterViewModel)DataContext).OnPasswordConfirmChanged(((PasswordBox)sender).Password);
        }
    }
}
