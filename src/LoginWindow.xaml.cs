/*
 * Runs interactive sign-in through IAuthService and reports success to App through DialogResult; a
 * lifetime token, cancelled when the window closes, aborts a pending sign-in.
 */
using ZalvaNex.WindowsClient.Services;
using System.Windows;

namespace ZalvaNex.WindowsClient;

public partial class LoginWindow : Window
{
    private readonly IAuthService _auth;
    private readonly SystemAuthBrowser _browser;
    private readonly CancellationTokenSource _lifetime = new();

    public LoginWindow(IAuthService auth, SystemAuthBrowser browser)
    {
        InitializeComponent();
        _auth = auth;
        _browser = browser;
        Closed += (_, _) => _lifetime.Cancel();
    }

    private void MinimizeWindow_Click(object sender, RoutedEventArgs e)
    {
        SystemCommands.MinimizeWindow(this);
    }

    private void CloseWindow_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void Button_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button keeps a second Authenticate call from starting while one runs;
        // finally re-enables it for a retry.
        LoginButton.IsEnabled = false;
        try
        {
            await _auth.Authenticate(_lifetime.Token);
            // Setting DialogResult closes the dialog and is valid only while it is still open,
            // hence the cancellation check.
            if (!_lifetime.IsCancellationRequested)
            {
                DialogResult = true;
            }
        }
        catch (OperationCanceledException)
        {
            // Closing the window cancels sign-in; nothing should run on the closed window.
        }
        catch (Exception) //Auth0 sign-in failures should return the user to a retryable state
        {
            if (!_lifetime.IsCancellationRequested)
            {
                MessageBox.Show(this, "Could not sign in. Please try again.", "Sign-in failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }

    public void HandleAuthCallback(string url)
    {
        // Passes the URL to the shared browser's CompleteCallback, the same method App wires into
        // DesktopActivationService.
        _browser.CompleteCallback(url);
    }
}
