using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using ZalvaNex.WindowsClient.Services;
using ZalvaNex.WindowsClient.Services.VideoOutput;
using ZalvaNex.WindowsClient.Themes;
using ZalvaNex.WindowsClient.ViewModels;

namespace ZalvaNex.WindowsClient;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly IAuthService _auth;
    private readonly DesktopActivationService _activation;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private CaptureFactory? _factory;
    private SelectiveCaptureVortice? _capture;
    private bool _topicsLoaded;

    public MainWindow(MainViewModel viewModel, IAuthService auth, DesktopActivationService activation)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _auth = auth;
        _activation = activation;
        DataContext = viewModel;
        _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        _viewModel.WindowSelectionChanged += ViewModel_WindowSelectionChanged;
        _activation.TopicRequested += Activation_TopicRequested;
        _timer.Tick += Timer_Tick;
        Loaded += Window_Loaded;
        Closed += Window_Closed;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateTopicButtons();
        StartPreview();
        _timer.Start();
        try
        {
            var idToken = await _auth.GetIdToken();
            UserName.Text = idToken.Claims.FirstOrDefault(c => c.Type == "name")?.Value
                ?? idToken.Claims.FirstOrDefault(c => c.Type == "nickname")?.Value;
        }
        catch (Exception)
        {
            // The name is only shown; the topic load below reports a lost session.
        }

        await LoadWindowsAsync();
        await _viewModel.LoadTopicsAsync(_lifetime.Token);
        _topicsLoaded = true;
        // A topic link that arrived during sign-in waits for the first topic load.
        SelectLinkedTopic();
    }

    private void StartPreview()
    {
        try
        {
            _factory = new CaptureFactory();
            _capture = _factory.CreateForPrimaryMonitor(this);
            _capture.Failed += Capture_Failed;
            _capture.WindowFailed += Capture_WindowFailed;
            _capture.OutputFailed += Capture_OutputFailed;
            _capture.Initialize(SelectedWindows());
            Preview.StartPreview(_capture);
            _capture.StartCapture();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Preview unavailable", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        UpdateStreamButtons();
    }

    private IEnumerable<nint> SelectedWindows() =>
        _viewModel.Windows.Where(w => w.IsSelected).Select(w => w.Hwnd).ToList();

    private async Task LoadWindowsAsync()
    {
        try
        {
            await _viewModel.LoadWindowsAsync(_lifetime.Token);
        }
        catch (Exception)
        {
            // The list keeps its last result; the next tick tries again.
        }
    }

    private async void Timer_Tick(object? sender, EventArgs e)
    {
        var text = "";
        if (_capture?.Statistics is { } capture)
            text = $"Preview: {capture.PresentedFramesPerSecond:0} fps, {capture.FreshFramesPerSecond:0} new, " +
                   $"{capture.RenderMilliseconds:0.0} ms a frame";
        if (_capture?.OutputStatistics is { } output)
            text += $"   Streaming: {output.EncodedFrames} frames, {output.DroppedFrames} dropped, " +
                    $"{output.Bytes / 1_000_000.0:0.0} MB, {output.EncodeMilliseconds:0.0} ms a frame";
        StatusText.Text = text;
        await LoadWindowsAsync();
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.IsLoadingTopics) or nameof(MainViewModel.IsCreatingTopic))
            UpdateTopicButtons();
    }

    private void UpdateTopicButtons()
    {
        RefreshButton.IsEnabled = NewTopicButton.IsEnabled = !_viewModel.IsLoadingTopics && !_viewModel.IsCreatingTopic;
    }

    private void UpdateStreamButtons()
    {
        StartStreamButton.IsEnabled = _capture is not null && !_capture.HasVideoOutput;
        StopStreamButton.IsEnabled = _capture?.HasVideoOutput == true;
    }

    private void ViewModel_WindowSelectionChanged(object? sender, EventArgs e)
    {
        _capture?.SetWindows(SelectedWindows());
    }

    private async void Capture_Failed(object? sender, Exception error)
    {
        await _capture!.StopVideoOutputAsync();
        UpdateStreamButtons();
        MessageBox.Show(this, error.Message, "Capture stopped", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    private void Capture_WindowFailed(object? sender, CaptureWindowFailure failure)
    {
        var window = _viewModel.Windows.FirstOrDefault(w => w.Hwnd == failure.Hwnd);
        if (window is not null) _viewModel.DeselectFailedWindow(window);
    }

    private async void Capture_OutputFailed(object? sender, Exception error)
    {
        await _capture!.StopVideoOutputAsync();
        UpdateStreamButtons();
        MessageBox.Show(this, error.Message, "Streaming stopped", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.LoadTopicsAsync(_lifetime.Token);
    }

    private void NewTopic_Click(object sender, RoutedEventArgs e)
    {
        new NewTopicWindow(_viewModel, _lifetime.Token) { Owner = this }.ShowDialog();
    }

    private async void StartStream_Click(object sender, RoutedEventArgs e)
    {
        if (_capture is null) return;
        StartStreamButton.IsEnabled = false;
        try
        {
            var destination = await _viewModel.PrepareStreamDestinationAsync(_lifetime.Token);
            await _capture.StartVideoOutputAsync(new VideoOutputOptions { Destination = destination });
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
        {
            MessageBox.Show(this, ex.Message, "Could not start the stream", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception)
        {
            MessageBox.Show(this, "Could not start the stream. Please try again.", "Could not start the stream",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        UpdateStreamButtons();
    }

    private async void StopStream_Click(object sender, RoutedEventArgs e)
    {
        StopStreamButton.IsEnabled = false;
        await _capture!.StopVideoOutputAsync();
        UpdateStreamButtons();
    }

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        ThemeManager.Toggle();
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        SignOutButton.IsEnabled = false;
        try
        {
            await _auth.Logout();
        }
        catch (Exception)
        {
            // The session is cleared before the browser opens the sign-out page.
        }

        var app = Application.Current;
        app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Close();
        var login = App.Services.GetRequiredService<LoginWindow>();
        if (login.ShowDialog() != true)
        {
            app.Shutdown();
            return;
        }

        var mainWindow = App.Services.GetRequiredService<MainWindow>();
        app.MainWindow = mainWindow;
        app.ShutdownMode = ShutdownMode.OnMainWindowClose;
        mainWindow.Show();
    }

    private void Activation_TopicRequested()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        if (_topicsLoaded) SelectLinkedTopic();
    }

    private void SelectLinkedTopic()
    {
        if (_activation.TakeLinkedTopicId() is not { } topicId) return;
        try
        {
            _viewModel.SelectLinkedTopic(topicId);
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(this, ex.Message, "Topic unavailable", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        _lifetime.Cancel();
        _timer.Stop();
        _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
        _viewModel.WindowSelectionChanged -= ViewModel_WindowSelectionChanged;
        _activation.TopicRequested -= Activation_TopicRequested;
        Preview.StopPreview();
        _capture?.Dispose();
        _factory?.Dispose();
    }
}
