using System.Diagnostics;
using EvroNex.Core;
using EvroNex.Core.Protocol;

namespace EvroNex.Server.Session;

/// <summary>
/// Ekran yakalama ve akıştan sorumlu tek iş parçacığı. Akış kredi temellidir:
/// en fazla iki kare istemci onayı olmadan gönderilir; bu, ağ dondurulduğunda
/// belleğin ve kuyruğun sınırsız büyümesini engeller.
/// </summary>
internal sealed class CaptureWorker : IDisposable
{
    /// <summary>
    /// Forces a full frame when delta frames went out but no full frame has been sent for 2.5 s, in
    /// case the last one never reached the viewer.
    /// </summary>
    private const int KeyframeIntervalMs = 2500;

    private readonly MessageWriter _writer;
    /// <summary>
    /// Credit pool: at most two frames are in flight without an acknowledgement. Any extra
    /// acknowledgement beyond the cap is swallowed in Ack.
    /// </summary>
    private readonly SemaphoreSlim _credits = new(2, 2);
    private readonly CancellationTokenSource _cts;
    private readonly Thread _thread;
    /// <summary>
    /// The whole options object is swapped by reference from another thread. Run reads it once per
    /// turn so each frame uses one consistent set.
    /// </summary>
    private volatile OptionsMsg _options = OptionsMsg.Default;
    private volatile bool _refresh = true;

    /// <summary>Şu an yakalanan monitörün ekran koordinatları.</summary>
    public Rectangle CurrentBounds
    {
        // Rectangle is a multi-field struct. The lock keeps readers on other threads from seeing a
        // half-written value.
        get { lock (_boundsLock) return _bounds; }
        private set { lock (_boundsLock) _bounds = value; }
    }

    private Rectangle _bounds;
    private readonly Lock _boundsLock = new();

    public CaptureWorker(MessageWriter writer, CancellationTokenSource cts)
    {
        _writer = writer;
        _cts = cts;
        _thread = new Thread(Run) { IsBackground = true, Name = "RXC Capture" };
    }

    public void Start() => _thread.Start();

    public void SetOptions(OptionsMsg options)
    {
        OptionsMsg sanitized = options.Sanitize();
        if (sanitized.Quality != _options.Quality)
        {
            _refresh = true; // kalite değişti → tam kare ile temiz yeniden
        }
        _options = sanitized;
    }

    public void RequestRefresh() => _refresh = true;

    public void Ack()
    {
        try { _credits.Release(); }
        catch (SemaphoreFullException) { /* fazladan onay zararsız */ }
    }

    private void Run()
    {
        CancellationToken ct = _cts.Token;
        try
        {
            // Yakalayıcı oluşturulmadan önce iş parçacığını etkin masaüstüne bağlıyoruz.
            DesktopSwitcher.Sync();
            using var grab = new ScreenGrabber();
            var clock = Stopwatch.StartNew();
            MonitorInfo[] monitors = MonitorEnum.GetAll();
            long monitorsAt = 0;
            int lastIndex = -1;
            MonitorInfo[]? activeMonitors = null;
            long lastKeyframeAt = 0;
            bool pendingKeyframe = false;

            while (!ct.IsCancellationRequested)
            {
                // Alıcı çok geride kalırsa akışı durdur: kullanılmayan ekran
                // için CPU/ağ harcamasını ve şişen kuyruğu önler.
                _credits.Wait(ct);

                long now = clock.ElapsedMilliseconds;
                OptionsMsg options = _options;
                bool frameSent = false;
                try
                {
                    // Etkin masaüstü değişirse iş parçacığını yeni masaüstüne
                    // bağla, önbelleği dökerek bir sonraki turda tam kare gönder.
                    if (DesktopSwitcher.Sync())
                    {
                        grab.Reset();
                        _refresh = true;
                    }

                    // The monitor list is re-enumerated at most once per second, not on every
                    // frame.
                    if (now - monitorsAt > 1000)
                    {
                        monitors = MonitorEnum.GetAll();
                        monitorsAt = now;
                    }

                    int index = Math.Min(options.MonitorIndex, monitors.Length - 1);
                    MonitorInfo m = monitors[index];
                    var bounds = new Rectangle(m.X, m.Y, m.Width, m.Height);

                    if (index != lastIndex || activeMonitors == null || !MonitorEnum.SameLayout(monitors, activeMonitors))
                    {
                        // Monitör VEYA düzen değişti → izleyici görünümü sıfırlasın
                        // diye ekran bilgisini ve tam kareyi yeniden yolla.
                        grab.EnsureSize(bounds);
                        CurrentBounds = bounds;
                        _writer.SendJson(MsgType.ScreenInfo, new ScreenInfoMsg(bounds.Width, bounds.Height, index, monitors));
                        lastIndex = index;
                        activeMonitors = monitors;
                        _refresh = true;
                    }

                    // A failed capture still leaves through the finally, so its credit is
                    // returned. The continue skips the FPS wait, but the 250 ms sleep takes its
                    // place.
                    if (!grab.Capture(options.DrawCursor))
                    {
                        grab.Reset();      // yakalayıcıyı yeniden kur
                        Thread.Sleep(250); // kilitli/değişen masaüstü için kısa bekleme
                        continue;
                    }

                    // Only delta frames set pendingKeyframe. An idle screen after a delivered full
                    // frame never triggers this timer.
                    if (!_refresh && pendingKeyframe && now - lastKeyframeAt >= KeyframeIntervalMs)
                    {
                        _refresh = true;   // ilk tam kare hiç ulaşmamış olabilir
                    }
                    // Takes a snapshot and clears the flag, so a refresh requested after this
                    // point is kept for the next turn.
                    bool wasRefresh = _refresh;
                    _refresh = false;

                    List<Rectangle> dirty = grab.Diff(wasRefresh);
                    if (dirty.Count > 0)
                    {
                        // Parçaların JPEG kodlaması paralel: büyük ekranlarda
                        // seri kodlama kare hızını aşağı çeker.
                        var encoded = new (Rectangle Rect, byte[] Jpeg)[dirty.Count];
                        int quality = options.Quality;
                        // For example, 8 cores gives 4 workers, 2 cores gives 1, and 32 cores is
                        // capped at 4.
                        System.Threading.Tasks.Parallel.For(
                            0, dirty.Count,
                            new System.Threading.Tasks.ParallelOptions
                            {
                                MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 4),
                            },
                            i => encoded[i] = (dirty[i], grab.EncodeJpeg(dirty[i], quality)));

                        // Gönderilen bölgeleri izleyicinin sahip olduğu tuvale işle.
                        grab.Commit(dirty);
                        _writer.Send(MsgType.Frame, FrameCodec.Encode(encoded));
                        frameSent = true;
                        if (wasRefresh)
                        {
                            lastKeyframeAt = now;
                            pendingKeyframe = false;
                        }
                        else
                        {
                            pendingKeyframe = true;
                        }
                    }
                }
                finally
                {
                    // Kare oluşmadı / gönderilemedi: alınan kredi iade edilir,
                    // böylece yavaş geçen her sahne değişimi bir kareyi kalıcı
                    // olarak kaybettirmez (tam kare döngüsü en geç 2,5 sn sonra
                    // onu yeniden dener).
                    if (!frameSent)
                    {
                        Ack();
                    }
                }

                // FPS sınırı
                int frameMs = 1000 / Math.Max(1, options.MaxFps);
                long elapsed = clock.ElapsedMilliseconds - now;
                if (elapsed < frameMs)
                {
                    // Waits on the cancellation handle so Dispose wakes the thread at once instead
                    // of after the remaining interval.
                    ct.WaitHandle.WaitOne((int)(frameMs - elapsed));
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            _cts.Cancel();
        }
        catch (Exception ex)
        {
            RxcLog.Error("Ekran yakalama hatası", ex);
            _cts.Cancel();
        }
        finally
        {
            DesktopSwitcher.Release();
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        // Waits at most 3 s for the loop to leave before the credit pool is disposed.
        if (_thread.IsAlive) _thread.Join(3000);
        _credits.Dispose();
    }
}
