/*
 * Implements the OIDC client's browser abstraction by opening URLs in the system browser and
 * waiting for the app to pass the redirect URL back through CompleteCallback. Only one sign-in
 * runs at a time: InvokeAsync records a pending completion source and the expected end URL under a
 * lock, then awaits it with the options' timeout. Logout URLs are only opened and reported as
 * successful without waiting.
 */
using System.Diagnostics;
using Duende.IdentityModel.OidcClient.Browser;

namespace ZalvaNex.WindowsClient.Services;

/// <summary>Uses the operating-system browser and completes sign-in from the awaited callback URL.</summary>
public sealed class SystemAuthBrowser(Action<string> open) : IBrowser
{
  private readonly Action<string> _open = open;
  private readonly Lock _gate = new();
  private TaskCompletionSource<BrowserResult>? _pending;
  private string? _callback;

  public SystemAuthBrowser()
    : this(url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }))
  {
  }

  public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
  {
    cancellationToken.ThrowIfCancellationRequested();
    if (new Uri(options.StartUrl).AbsolutePath == "/v2/logout")
    {
      _open(options.StartUrl);
      return new BrowserResult { ResultType = BrowserResultType.Success };
    }
    // Continuations run asynchronously, so completing it inside CompleteCallback's lock does not
    // run the waiting sign-in code while the gate is held.
    var pending = new TaskCompletionSource<BrowserResult>(TaskCreationOptions.RunContinuationsAsynchronously);
    using (_gate.EnterScope())
    {
      if (_pending is not null) throw new InvalidOperationException("Sign-in is already in progress.");
      _pending = pending;
      _callback = options.EndUrl;
    }
    try
    {
      _open(options.StartUrl);
      return await pending.Task.WaitAsync(options.Timeout, cancellationToken);
    }
    catch (TimeoutException)
    {
      return new BrowserResult { ResultType = BrowserResultType.Timeout };
    }
    catch (OperationCanceledException)
    {
      return new BrowserResult { ResultType = BrowserResultType.UserCancel };
    }
    finally
    {
      // Clearing the state here lets a new sign-in start after success, timeout or cancellation.
      using (_gate.EnterScope())
      {
        _pending = null;
        _callback = null;
      }
    }
  }

  /// <summary>Returns whether the complete redirect reached the exact callback being awaited.</summary>
  public bool CompleteCallback(string url)
  {
    using (_gate.EnterScope())
    {
      if (_pending is null || !Uri.TryCreate(url, UriKind.Absolute, out var received) ||
          !Uri.TryCreate(_callback, UriKind.Absolute, out var expected) ||
          received.Scheme != expected.Scheme || received.Authority != expected.Authority ||
          received.AbsolutePath != expected.AbsolutePath || !string.IsNullOrEmpty(received.Fragment)) return false;
      // Returns false if the pending sign-in has already been completed.
      return _pending.TrySetResult(new BrowserResult { ResultType = BrowserResultType.Success, Response = url });
    }
  }
}
