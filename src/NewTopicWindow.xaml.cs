/*
 * Dialog that collects a topic title, checks its length with TopicTitleRules as the user types,
 * and asks the view model to create the topic. While creation runs, every input is disabled and
 * the window refuses to close unless the token passed in is cancelled. Success closes the dialog
 * with a true result, and a failure shows a message and returns focus to the name box.
 */
using System.Windows;
using System.Windows.Controls;
using ZalvaNex.Common;
using ZalvaNex.WindowsClient.ViewModels;

namespace ZalvaNex.WindowsClient;

public partial class NewTopicWindow : Window {
    private readonly MainViewModel _viewModel;
    private readonly CancellationToken _cancellationToken;
    private bool _creating;

    public NewTopicWindow(MainViewModel viewModel, CancellationToken cancellationToken = default) {
        _viewModel = viewModel;
        _cancellationToken = cancellationToken;
        InitializeComponent();
        Loaded += (_, _) => TopicName.Focus();
        // Closing is vetoed only while _creating is set, and a cancelled token lets the window
        // close even mid-request.
        Closing += (_, e) => e.Cancel = _creating && !_cancellationToken.IsCancellationRequested;
    }

    private void TopicName_Changed(object sender, TextChangedEventArgs e) {
        // TextChanged can fire while InitializeComponent is still building the tree, before the
        // button and error text exist.
        if (CreateButton is null) return;
        var hasValidLength = TopicTitleRules.HasValidLength(TopicName.Text);
        CreateButton.IsEnabled = !_creating && hasValidLength;
        if (ErrorText is null) return;
        ErrorText.Text = TopicTitleRules.LengthError;
        ErrorText.Visibility = TopicName.Text.Length > 0 && !hasValidLength
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Create_Click(object sender, RoutedEventArgs e) {
        // The handler is async void and a second click can re-enter it, so it ignores clicks while
        // a request is running or while the title is invalid.
        if (_creating || !TopicTitleRules.HasValidLength(TopicName.Text)) return;
        _creating = true;
        CancelButton.IsEnabled = CreateButton.IsEnabled = TopicName.IsEnabled = false;
        CreateButton.Content = "Creating…";
        ErrorText.Visibility = Visibility.Collapsed;
        var created = false;
        try {
            // An OperationCanceledException is silent only when this window's token was cancelled;
            // any other failure falls to the general catch and shows the error text.
            await _viewModel.CreateTopicAsync(TopicName.Text, _cancellationToken);
            created = true;
        } catch (OperationCanceledException) when (_cancellationToken.IsCancellationRequested) {
        } catch (Exception) {
            ErrorText.Text = "Could not create the topic. Please try again.";
            ErrorText.Visibility = Visibility.Visible;
        } finally {
            _creating = false;
            CancelButton.IsEnabled = TopicName.IsEnabled = true;
            CreateButton.IsEnabled = TopicTitleRules.HasValidLength(TopicName.Text);
            CreateButton.Content = "Create";
        }

        // Setting DialogResult closes the dialog. After a cancelled request the window closes
        // without a result, which the Closing handler allows because _creating was already cleared
        // in finally.
        if (created) DialogResult = true;
        else if (_cancellationToken.IsCancellationRequested) Close();
        else TopicName.Focus();
    }
}
