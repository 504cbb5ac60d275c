using System.Buffers.Binary;

namespace EvroNex.Core.Protocol;

/// <summary>Dosya aktarım kanalındaki istek türleri.</summary>
public enum FtOp : byte { ListRoots, List, CreateDir, Delete, Rename, Download, UploadBegin, UploadEnd, UploadCancel }

/// <summary>Viewer->Host: dosya isteği.</summary>
public sealed record FtRequestMsg(int Id, FtOp Op, string? Path, string? Path2, long Size);

/// <summary>Host->Viewer: isteğin sonucu; indirmede "start" ve Done ile iki kez gelir.</summary>
public sealed record FtResponseMsg(int Id, bool Ok, string? Error, FtEntry[]? Entries, long Size, bool Done, string? Stage);

/// <summary>Klasör listesinde tek kayıt; Modified Unix saniyesi.</summary>
public sealed record FtEntry(string Name, bool IsDir, long Size, long Modified);

/// <summary>Dosya verisi parçası: [id i32 LE][veri].</summary>
public static class FtData
{
    public static byte[] Frame(int id, ReadOnlySpan<byte> data)
    {
        var b = new byte[4 + data.Length];
        BinaryPrimitives.WriteInt32LittleEndian(b, id);
        data.CopyTo(b.AsSpan(4));
        return b;
    }

    public static bool TryParse(ReadOnlySpan<byte> s, out int id, out ReadOnlySpan<byte> data)
    {
        id = 0;
        data = default;
        if (s.Length < 4) return false;
        id = BinaryPrimitives.ReadInt32LittleEndian(s);
        data = s[4..];
        return true;
    }
}
