using EvroNex.Core.Protocol;

namespace EvroNex.Server.UI;

/// <summary>
/// Oturum iş parçacıklarından UI iş parçacığına köprü: rıza penceresi ve etkin oturum sayısı.
/// UI iş parçacığında oluşturulur; gizli denetim o iş parçacığına WindowsFormsSynchronizationContext kurar.
/// </summary>
internal sealed class UiBridge : IDisposable
{
    private readonly Control _control = new();
    private int _active;

    /// <summary>Etkin oturum sayısı değişti; UI iş parçacığında çağrılır.</summary>
    public event Action<int>? ActiveCountChanged;

    public UiBridge()
    {
        // The handle is created here, on the UI thread, so BeginInvoke from other threads lands on it.
        _ = _control.Handle;
    }

    /// <summary>Rıza penceresini gösterir; izin verilirse true.</summary>
    public Task<bool> AskConsentAsync(SessionInitMsg init)
    {
        var result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _control.BeginInvoke(() =>
        {
            var form = new ConsentForm(init);
            form.Completed += allowed => result.TrySetResult(allowed);
            form.FormClosed += (_, _) => form.Dispose();
            form.Show();
        });
        return result.Task;
    }

    public void SessionStarted() => Changed(Interlocked.Increment(ref _active));

    public void SessionEnded() => Changed(Interlocked.Decrement(ref _active));

    private void Changed(int count)
    {
        try
        {
            _control.BeginInvoke(() => ActiveCountChanged?.Invoke(count));
        }
        catch (InvalidOperationException)
        {
            // UI kapandı
        }
    }

    public void Dispose() => _control.Dispose();
}
