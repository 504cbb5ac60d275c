using System.Text.Json;
using EvroNex.Core;
using EvroNex.Core.Protocol;

namespace EvroNex.Server.Session;

/// <summary>
/// Dosya aktarım kanalında bir izleyicinin dosya isteklerini karşılar:
/// listeleme, klasör oluşturma, silme, yeniden adlandırma, indirme ve yükleme.
/// Kablo ekran akışıyla aynı zarfı kullanır.
/// </summary>
internal static class FileTransferSession
{
    public static async Task RunAsync(Stream stream, SessionInitMsg init, CancellationToken ct)
    {
        var reader = new MessageReader(stream);
        var writer = new MessageWriter(stream);
        // Aynı anda yalnızca bir yükleme açık olabilir; yarım kalmış yüklemenin
        // açık tuttuğu dosya oturum sonunda serbest bırakılıp silinir.
        FileStream? upload = null;
        string? uploadPath = null;
        long uploadRemaining = 0;

        void CloseUpload(bool deletePartial)
        {
            if (upload == null)
            {
                return;
            }
            string? partial = uploadPath;
            upload.Dispose();
            upload = null;
            uploadPath = null;
            uploadRemaining = 0;
            if (deletePartial && partial != null)
            {
                try { File.Delete(partial); } catch { /* yalnızca temizlik, yok sayılır */ }
            }
        }

        async Task HandleRequestAsync(FtRequestMsg request)
        {
            try
            {
                switch (request.Op)
                {
                    case FtOp.ListRoots:
                        writer.SendJson(MsgType.FtResponse, new FtResponseMsg(request.Id, true, null, ListDrives(), 0, false, null));
                        break;

                    case FtOp.List:
                        writer.SendJson(MsgType.FtResponse, new FtResponseMsg(request.Id, true, null, ListDir(request.Path), 0, false, null));
                        break;

                    case FtOp.CreateDir:
                        Directory.CreateDirectory(Require(request.Path));
                        writer.SendJson(MsgType.FtResponse, new FtResponseMsg(request.Id, true, null, null, 0, false, null));
                        break;

                    case FtOp.Delete:
                        DeletePath(Require(request.Path));
                        writer.SendJson(MsgType.FtResponse, new FtResponseMsg(request.Id, true, null, null, 0, false, null));
                        break;

                    case FtOp.Rename:
                        MovePath(Require(request.Path), Require(request.Path2));
                        writer.SendJson(MsgType.FtResponse, new FtResponseMsg(request.Id, true, null, null, 0, false, null));
                        break;

                    case FtOp.Download:
                        await StreamDownloadAsync(request.Id, Require(request.Path)).ConfigureAwait(false);
                        break;

                    case FtOp.UploadBegin:
                        // Starting a new upload discards any unfinished previous one along with
                        // its partial file.
                        CloseUpload(deletePartial: true);
                        uploadPath = Require(request.Path);
                        upload = new FileStream(uploadPath, FileMode.Create, FileAccess.Write,
                            FileShare.None, 1024 * 1024, useAsync: true);
                        // A negative declared size becomes 0, so no data is accepted for that
                        // upload.
                        uploadRemaining = Math.Max(0L, request.Size);
                        writer.SendJson(MsgType.FtResponse, new FtResponseMsg(request.Id, true, null, null, 0, false, null));
                        break;

                    case FtOp.UploadEnd:
                        // The file is kept even if fewer bytes arrived than declared.
                        CloseUpload(deletePartial: false);
                        writer.SendJson(MsgType.FtResponse, new FtResponseMsg(request.Id, true, null, null, 0, false, null));
                        break;

                    case FtOp.UploadCancel:
                        CloseUpload(deletePartial: true);
                        writer.SendJson(MsgType.FtResponse, new FtResponseMsg(request.Id, true, null, null, 0, false, null));
                        break;

                    default:
                        writer.SendJson(MsgType.FtResponse, new FtResponseMsg(request.Id, false, "Bilinmeyen işlem.", null, 0, false, null));
                        break;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                            or NotSupportedException or System.Security.SecurityException)
            {
                // Removes the file FileMode.Create may already have created, so a failed begin
                // leaves nothing behind.
                if (request.Op == FtOp.UploadBegin)
                {
                    CloseUpload(deletePartial: true);
                }
                writer.SendJson(MsgType.FtResponse, new FtResponseMsg(request.Id, false, FriendlyError(ex), null, 0, false, null));
            }
        }

        async Task StreamDownloadAsync(int id, string path)
        {
            var info = new FileInfo(path);
            // ReadWrite sharing allows downloading files other programs still have open for
            // writing. The length sent up front may then differ from the bytes actually streamed.
            await using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite, 1024 * 1024, useAsync: true);
            // Sends the "start" response with the total length before any data chunk. A failure
            // after this still produces an error response with the same id.
            writer.SendJson(MsgType.FtResponse, new FtResponseMsg(id, true, null, null, info.Length, false, "start"));
            byte[] buffer = new byte[256 * 1024];
            int read;
            while ((read = await file.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                writer.Send(MsgType.FtData, FtData.Frame(id, buffer.AsSpan(0, read)));
            }
            writer.SendJson(MsgType.FtResponse, new FtResponseMsg(id, true, null, null, info.Length, true, null));
        }

        try
        {
            while (!ct.IsCancellationRequested)
            {
                Msg msg = await reader.ReadAsync(266240, ct).ConfigureAwait(false);
                switch (msg.Type)
                {
                    case MsgType.FtRequest:
                        // Requests run one at a time. A download blocks reading any further
                        // messages until it finishes.
                        await HandleRequestAsync(msg.Json<FtRequestMsg>()).ConfigureAwait(false);
                        break;
                    case MsgType.FtData:
                    {
                        int count = 0;
                        // Data chunks arriving with no open upload are dropped silently.
                        if (upload != null)
                        {
                            if (FtData.TryParse(msg.Span, out _, out ReadOnlySpan<byte> data))
                            {
                                // Bytes beyond the declared size are dropped. For example, with
                                // 100 bytes remaining and a 256 KiB chunk, only 100 are written.
                                count = (int)Math.Min(data.Length, uploadRemaining);
                            }
                        }
                        if (count > 0)
                        {
                            await upload!.WriteAsync(msg.Buffer.AsMemory(4, count), ct).ConfigureAwait(false);
                            uploadRemaining -= count;
                        }
                        break;
                    }
                    default:
                        // Any other message type ends the whole file session and is logged below.
                        throw new ProtocolException($"Dosya oturumunda beklenmeyen mesaj: {(byte)msg.Type}");
                }
            }
        }
        catch (Exception ex) when (ex is IOException or EndOfStreamException or OperationCanceledException or ObjectDisposedException)
        {
            // Normal sonlanma
        }
        catch (Exception ex) when (ex is ProtocolException or JsonException)
        {
            RxcLog.Warn($"Dosya oturumu protokol hatası ({init.ViewerAddress}): {ex.Message}");
        }
        finally
        {
            // Runs on every exit path, so an upload without UploadEnd never leaves a partial file.
            CloseUpload(deletePartial: true);
        }
    }

    /// <summary>
    /// A whitespace-only path counts as missing. The ArgumentException becomes an error response,
    /// not a session end.
    /// </summary>
    private static string Require(string? path) =>
        string.IsNullOrWhiteSpace(path) ? throw new ArgumentException("Yol belirtilmedi.") : path;

    /// <summary>
    /// Drives that are not ready are skipped, because TotalSize throws on them.
    /// </summary>
    private static FtEntry[] ListDrives() => DriveInfo.GetDrives()
        .Where(d => d.IsReady)
        .Select(d => new FtEntry(d.Name, true, d.TotalSize, 0))
        .ToArray();

    private static FtEntry[] ListDir(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            // An empty path lists the drives, the same as ListRoots.
            return ListDrives();
        }
        var dir = new DirectoryInfo(path);
        var entries = new List<FtEntry>();
        foreach (DirectoryInfo d in dir.EnumerateDirectories())
        {
            if ((d.Attributes & FileAttributes.Hidden) == 0 || (d.Attributes & FileAttributes.System) == 0)
            {
                entries.Add(new FtEntry(d.Name, true, 0, ToUnix(d.LastWriteTimeUtc)));
            }
        }
        foreach (FileInfo f in dir.EnumerateFiles())
        {
            if ((f.Attributes & FileAttributes.Hidden) == 0 || (f.Attributes & FileAttributes.System) == 0)
            {
                entries.Add(new FtEntry(f.Name, false, f.Length, ToUnix(f.LastWriteTimeUtc)));
            }
        }
        return entries.ToArray();
    }

    private static void DeletePath(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive: true);
        }
        else
        {
            File.Delete(path);
        }
    }

    private static void MovePath(string from, string to)
    {
        if (Directory.Exists(from))
        {
            Directory.Move(from, to);
        }
        else
        {
            // An existing target fails with IOException and is reported to the viewer instead of
            // being replaced.
            File.Move(from, to, overwrite: false);
        }
    }

    /// <summary>
    /// Whole seconds since the Unix epoch; sub-second parts are truncated.
    /// </summary>
    private static long ToUnix(DateTime utc) => new DateTimeOffset(utc, TimeSpan.Zero).ToUnixTimeSeconds();

    private static string FriendlyError(Exception ex) => ex switch
    {
        UnauthorizedAccessException => "Erişim reddedildi (yetki yok).",
        FileNotFoundException => "Dosya bulunamadı.",
        DirectoryNotFoundException => "Klasör bulunamadı.",
        IOException io when io.Message.Contains("being used") => "Dosya başka bir program tarafından kullanılıyor.",
        _ => ex.Message,
    };
}
