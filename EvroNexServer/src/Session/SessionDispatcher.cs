/*
 * Runs a logged-in session in the current process. It asks the local user for consent when the
 * init requires it, then hands the stream to FileTransferSession or runs a screen session. A
 * screen session starts a capture worker that writes to the stream, adds an input worker only when
 * control is allowed, and loops reading viewer messages until the stream ends or is cancelled.
 * UiBridge hears of session start and, from a finally, of its end.
 */
using System.Text.Json;
using EvroNex.Core;
using EvroNex.Core.Protocol;
using EvroNex.Server.UI;

namespace EvroNex.Server.Session;

/// <summary>
/// Giriş yapılmış bir oturumu çalıştırır: gerekirse rıza sorar, sonra dosya aktarımı ya da
/// ekran oturumu (yakalama, izinliyse girdi ve izleyiciden gelen mesajlar).
/// </summary>
internal static class SessionDispatcher
{
    public static async Task RunAsync(Stream stream, SessionInitMsg init, UiBridge ui, CancellationToken ct)
    {
        // Consent is asked only when the init is not silent and requires consent; WaitAsync(ct)
        // stops waiting for the prompt when the session is cancelled.
        if (!init.Silent && init.ConsentRequired && !await ui.AskConsentAsync(init).WaitAsync(ct).ConfigureAwait(false))
        {
            // After a refusal, neither SessionStarted nor SessionEnded is called.
            new MessageWriter(stream).SendJson(MsgType.Status, new StatusMsg("Bağlantı isteği reddedildi."));
            RxcLog.Info($"Bağlantı isteği reddedildi: {init.Who}");
            return;
        }

        // Paired with SessionEnded in the finally below, so the UI hears of the end even when the
        // session throws.
        ui.SessionStarted();
        try
        {
            if (init.Access == AccessLevel.FileTransfer)
            {
                await FileTransferSession.RunAsync(stream, init, ct).ConfigureAwait(false);
            }
            else
            {
                await RunScreenAsync(stream, init, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            ui.SessionEnded();
        }
    }

    private static async Task RunScreenAsync(Stream stream, SessionInitMsg init, CancellationToken ct)
    {
        var reader = new MessageReader(stream);
        // One linked source per session: cancelling it stops the read loop. The capture worker
        // gets the source itself and the input worker its token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var capture = new CaptureWorker(new MessageWriter(stream), cts);
        using InputWorker? input = init.CanControl ? new InputWorker(() => capture.CurrentBounds, cts.Token) : null;
        // Both workers exist before capture starts; they are disposed in reverse order when the
        // method leaves.
        capture.Start();
        try
        {
            while (!cts.IsCancellationRequested)
            {
                // A message over 4096 bytes makes ReadAsync throw ProtocolException, which ends
                // the session through the catch below.
                Msg msg = await reader.ReadAsync(4096, cts.Token).ConfigureAwait(false);
                switch (msg.Type)
                {
                    case MsgType.Options:
                        capture.SetOptions(msg.Json<OptionsMsg>());
                        break;
                    case MsgType.FrameAck:
                        capture.Ack();
                        break;
                    case MsgType.Refresh:
                        capture.RequestRefresh();
                        break;
                    // Input is dropped when control is not allowed, since input is then null, or
                    // when decoding fails. The when clause then matches no case and the loop goes
                    // on.
                    case MsgType.Mouse when input != null && InputCodec.TryDecodeMouse(msg.Span, out MouseInput m):
                        input.Post(m);
                        break;
                    case MsgType.Key when input != null && InputCodec.TryDecodeKey(msg.Span, out KeyInput k):
                        input.Post(k);
                        break;
                    case MsgType.Sas when input != null:
                        input.PostSas();
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or EndOfStreamException or OperationCanceledException or ObjectDisposedException)
        {
            // Normal sonlanma
        }
        catch (Exception ex) when (ex is ProtocolException or JsonException)
        {
            // Bad data from the viewer is logged with its address and ends only this session; any
            // other exception propagates to the caller.
            RxcLog.Warn($"Ekran oturumu protokol hatası ({init.ViewerAddress}): {ex.Message}");
        }
    }
}
