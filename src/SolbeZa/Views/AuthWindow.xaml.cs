/*
 * Sign-in dialog where both buttons run Submit with the login or register call. Submit passes the
 * trimmed email and the raw password. Success closes the dialog with DialogResult true; a failure
 * shows its message and re-enables the window.
 */
using System.Windows;
using SolbeZa.Core.Auth;

namespace SolbeZa.Views;

public partial class AuthWindow : Window
{
    public AuthWindow() => InitializeComponent();

    private void OnSignInClick(object sender, RoutedEventArgs e) => Submit(AuthService.Instance.LoginAsync);

    private void OnRegisterClick(object sender, RoutedEventArgs e) => Submit(AuthService.Instance.RegisterAsync);

    private async void Submit(Func<string, string, Task<string>> call)
    {
        IsEnabled = false;
        ErrorText.Text = "";
        try
        {
            await call(EmailBox.Text.Trim(), PasswordInput.Password);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
            IsEnabled = true;
        }
    }
}
