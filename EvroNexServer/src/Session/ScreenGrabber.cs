using System.Drawing.Imaging;
using static EvroNex.Server.Native.Win32;

namespace EvroNex.Server.Session;
/// <summary>
/// GDI ile ekran yakalama ve karo bazlı değişiklik algılama.
/// </summary>
internal sealed class ScreenGrabber : IDisposable
{
    private const int Tile = 64;
    const int MaxRegionHeight = 256;

    /// <summary>
    /// First throws at type initialisation if no JPEG encoder is installed.
    /// </summary>
    private static readonly ImageCodecInfo JpegCodec = ImageCodecInfo.GetImageEncoders().First(encoder => encoder.FormatID == ImageFormat.Jpeg.Guid);

    private nint _screenDc, _memDc, _dib, _oldBitmap;
    private unsafe byte* _bits;          // DIB arabelleği (üst-aşağı, 32-bit BGRX)
    private byte[] _prev = [];           // Fark algılamak için önceki karenin kopyası

    public Rectangle Bounds { get; private set; }
    public int Width => Bounds.Width;
    public int Height => Bounds.Height;
    /// <summary>
    /// Each pixel takes 4 bytes and rows need no padding, so a width of 1920 gives a stride of
    /// 7680.
    /// </summary>
    public int Stride => Bounds.Width * 4;

    public void EnsureSize(Rectangle bounds)
    {
        // On a size change, the previous copy is replaced by a new zeroed buffer. Tiles that are
        // black on the next frame are therefore not reported as changed.
        if (bounds == Bounds && _dib != 0) return;
        ReleaseGdi();
        Bounds = bounds;
        CreateGdi();
        _prev = new byte[Stride * Height];
    }

    /// <summary>GDI nesnelerini aynı boyutta yeniden oluşturur; önceki kare kopyası korunur.</summary>
    public void Reset()
    {
        if (Bounds.IsEmpty) return;
        ReleaseGdi();
        CreateGdi();
    }

    private unsafe void CreateGdi()
    {
        _screenDc = GetDC(IntPtr.Zero);
        _memDc = CreateCompatibleDC(_screenDc);
        var header = new BITMAPINFOHEADER
        {
            biSize = sizeof(BITMAPINFOHEADER), biWidth = Width, biHeight = -Height, // negatif = üstten-aşağı
            biPlanes = 1, biBitCount = 32, biCompression = BI_RGB
        };
        _dib = CreateDIBSection(_memDc, ref header, 0, out var bits, IntPtr.Zero, 0);
        // The DCs already obtained are released before throwing.
        if (_dib == 0) { ReleaseGdi(); throw new InvalidOperationException("Ekran arabelleği oluşturulamadı."); }
        _bits = (byte*)bits;
        _oldBitmap = SelectObject(_memDc, _dib);
    }

    private unsafe void ReleaseGdi()
    {
        if (_memDc != 0)
        {
            // The original bitmap is reselected so the DIB is no longer selected into a DC when it
            // is deleted.
            if (_oldBitmap != 0) SelectObject(_memDc, _oldBitmap);
            DeleteDC(_memDc);
        }
        if (_dib != 0) DeleteObject(_dib);
        if (_screenDc != 0) ReleaseDC(IntPtr.Zero, _screenDc);
        _memDc = _dib = _screenDc = _oldBitmap = 0;
        _bits = null;
    }

    /// <returns>Yakalama başarılıysa true; arabellek yoksa ya da kopyalama başarısızsa false.</returns>
    public bool Capture(bool drawCursor)
    {
        if (_dib == 0) return false;
        if (!BitBlt(_memDc, 0, 0, Width, Height, _screenDc, Bounds.X, Bounds.Y, SRCCOPY))
        {
            return false;
        }
        if (drawCursor) DrawCursor();
        return true;
    }

    private unsafe void DrawCursor()
    {
        var ci = new CURSORINFO { cbSize = sizeof(CURSORINFO) };
        if (!GetCursorInfo(ref ci) || (ci.flags & CURSOR_SHOWING) == 0 || ci.hCursor == 0) return;
        if (!GetIconInfo(ci.hCursor, out var icon)) return;
        try
        {
            int x = ci.ptScreenPos.X - icon.xHotspot - Bounds.X;
            int y = ci.ptScreenPos.Y - icon.yHotspot - Bounds.Y;
            // The -64 allowance lets a cursor hanging off the left or top edge still be drawn
            // partly.
            if (x > -64 && y > -64 && x < Width && y < Height)
                DrawIconEx(_memDc, x, y, ci.hCursor, 0, 0, 0, 0, DI_NORMAL);
        }
        finally
        {
            // GetIconInfo creates these bitmaps, and the caller must delete them.
            if (icon.hbmMask != 0) DeleteObject(icon.hbmMask);
            if (icon.hbmColor != 0) DeleteObject(icon.hbmColor);
        }
    }

    /// <summary>Kareyi önceki kopyayla karşılaştırıp değişen dikdörtgenleri döndürür (full ise tüm ekranı).
    /// Kopyayı güncellemek için ardından <see cref="Commit"/> çağrılır.</summary>
    public List<Rectangle> Diff(bool full)
    {
        var rects = new List<Rectangle>();
        int width = Width, height = Height;
        if (full)
        {
            // A full frame is split into strips of at most 256 rows. A height of 1080 gives four
            // strips of 256 and one of 56.
            for (int yoffset = 0; yoffset < height; yoffset += MaxRegionHeight)
                rects.Add(new Rectangle(0, yoffset, width, Math.Min(MaxRegionHeight, height - yoffset)));
            return rects;
        }

        // Ceiling division: 1920×1080 gives 30 columns and 17 rows, and the last row is 56 pixels
        // tall.
        int columns = (width + Tile - 1) / Tile;
        int rows = (height + Tile - 1) / Tile;
        var rowDirty = new bool[columns];
        var aboveBlocks = new Dictionary<(int X, int W), int>();
        var rowBlocks = new Dictionary<(int X, int W), int>();
        for (int r = 0; r < rows; r++)
        {
            int y = r * Tile, tileHeight = Math.Min(Tile, height - y);
            for (int c = 0; c < columns; c++)
                rowDirty[c] = TileDirty(c * Tile, y, Math.Min(Tile, width - c * Tile), tileHeight);

            rowBlocks.Clear();
            for (int start = 0; start < columns;)
            {
                if (!rowDirty[start]) { start++; continue; }
                int run = start;
                while (start < columns && rowDirty[start]) start++;
                // Adjacent dirty tiles in a row become one run, clipped to the frame width at the
                // right edge.
                int x = run * Tile, w = Math.Min(start * Tile, width) - x;
                // Üst satırdaki aynı konum ve genişlikteki dikdörtgeni aşağı doğru uzatıyoruz
                if (aboveBlocks.TryGetValue((x, w), out int upIndex) && rects[upIndex].Height + tileHeight <= MaxRegionHeight)
                {
                    var grow = rects[upIndex];
                    grow.Height += tileHeight;
                    rects[upIndex] = grow;
                    rowBlocks[(x, w)] = upIndex;
                }
                else
                {
                    rects.Add(new Rectangle(x, y, w, tileHeight));
                    rowBlocks[(x, w)] = rects.Count - 1;
                }
            }
            (aboveBlocks, rowBlocks) = (rowBlocks, aboveBlocks);
        }
        return rects;
    }

    private unsafe bool TileDirty(int x, int y, int w, int h)
    {
        int stride = Stride; int rowBytes = w * 4;
        fixed (byte* prev = _prev)
        {
            for (int row = y; row < y + h; row++)
            {
                int off = row * stride + x * 4;
                // The comparison stops at the first differing row.
                if (!new ReadOnlySpan<byte>(_bits + off, rowBytes).SequenceEqual(new ReadOnlySpan<byte>(prev + off, rowBytes)))
                    return true;
            }
        }
        return false;
    }

    /// <summary>Verilen dikdörtgenleri önceki kare kopyasına yazar.</summary>
    public unsafe void Commit(List<Rectangle> rects)
    {
        int stride = Stride;
        fixed (byte* prev = _prev)
        {
            // Only the given rectangles are copied. Areas left out keep comparing against old
            // content and stay dirty.
            foreach (var r in rects)
            {
                int rowBytes = r.Width * 4;
                for (int y = r.Y; y < r.Bottom; y++)
                {
                    int off = y * stride + r.X * 4;
                    Buffer.MemoryCopy(_bits + off, prev + off, rowBytes, rowBytes);
                }
            }
        }
    }

    /// <summary>DIB arabelleğindeki bölgeyi kopyalamadan JPEG olarak kodlar.</summary>
    public unsafe byte[] EncodeJpeg(Rectangle r, int quality)
    {
        // The Bitmap wraps the DIB memory directly with the full-frame stride. Format32bppRgb
        // ignores the fourth byte.
        nint ptr = (nint)(_bits + r.Y * Stride + r.X * 4);
        using var bmp = new Bitmap(r.Width, r.Height, Stride, PixelFormat.Format32bppRgb, ptr);
        bmp.SetResolution(96, 96);
        // The initial capacity is a quarter of the pixel count, so a 64×64 tile starts at 1024
        // bytes.
        using var ms = new MemoryStream(r.Width * r.Height / 4);
        using var param = new EncoderParameters(1);
        param.Param[0] = new EncoderParameter(Encoder.Quality, quality);
        bmp.Save(ms, JpegCodec, param);
        return ms.ToArray();
    }
    public void Dispose() => ReleaseGdi();
}
