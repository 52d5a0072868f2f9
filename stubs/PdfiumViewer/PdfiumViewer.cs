// Stand-in for the PdfiumViewer library (NuGet does not serve it here), written from
// the program's callers: pages are rendered by pdfium through Docnet.Core.
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;

namespace PdfiumViewer;

public enum PdfPrintMode { ShrinkToMargin }

public enum PdfViewerZoomMode { FitWidth, FitBest }

public sealed class PdfDocument : IDisposable
{
    readonly byte[] _bytes;
    IDocReader? _reader;
    double _scale;

    internal SizeF[] Sizes { get; } // in points

    PdfDocument(byte[] bytes)
    {
        _bytes = bytes;
        var r = Reader(1);
        Sizes = Enumerable.Range(0, r.GetPageCount()).Select(i =>
        {
            using var p = r.GetPageReader(i);
            return new SizeF(p.GetPageWidth(), p.GetPageHeight());
        }).ToArray();
    }

    public static PdfDocument Load(IWin32Window owner, Stream stream)
    {
        var copy = new MemoryStream();
        stream.CopyTo(copy);
        return new(copy.ToArray());
    }

    IDocReader Reader(double scale)
    {
        if (_reader is null || _scale != scale)
        {
            _reader?.Dispose();
            _reader = DocLib.Instance.GetDocReader(_bytes, new PageDimensions(_scale = scale));
        }
        return _reader;
    }

    // Page i at scale pixels per point, on white.
    internal Bitmap Render(int i, double scale)
    {
        using var p = Reader(scale).GetPageReader(i);
        int w = p.GetPageWidth(), h = p.GetPageHeight();
        var bgra = p.GetImage(RenderFlags.RenderAnnotations);
        using var img = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        var data = img.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, img.PixelFormat);
        for (var y = 0; y < h; y++)
        {
            Marshal.Copy(bgra, y * w * 4, data.Scan0 + y * data.Stride, w * 4);
        }
        img.UnlockBits(data);
        var page = new Bitmap(w, h);
        using var g = Graphics.FromImage(page);
        g.Clear(Color.White);
        g.DrawImage(img, 0, 0, w, h);
        return page;
    }

    public PrintDocument CreatePrintDocument(PdfPrintMode mode)
    {
        var doc = new PrintDocument();
        var i = 0;
        doc.BeginPrint += (_, _) => i = 0;
        doc.PrintPage += (_, e) =>
        {
            // k: hundredths of an inch per point; drawn at 200 dpi.
            var s = Sizes[i];
            var m = e.MarginBounds;
            var k = Math.Min(100f / 72, Math.Min(m.Width / s.Width, m.Height / s.Height));
            using var bmp = Render(i, k * 2);
            e.Graphics.DrawImage(bmp, m.X + (m.Width - s.Width * k) / 2, m.Y + (m.Height - s.Height * k) / 2, s.Width * k, s.Height * k);
            e.HasMorePages = ++i < Sizes.Length;
        };
        return doc;
    }

    public void Dispose()
    {
        _reader?.Dispose();
        _reader = null;
    }
}

public class PdfViewer : UserControl
{
    public PdfViewer() => Controls.Add(Renderer);

    public PdfRenderer Renderer { get; } = new() { Dock = DockStyle.Fill };

    public PdfDocument? Document { get => Renderer.Document; set => Renderer.Document = value; }

    public PdfViewerZoomMode ZoomMode { get => Renderer.Mode; set => Renderer.Mode = value; }

    /// <summary>
    /// In this stub nothing reads ShowToolbar; in PdfiumViewer it shows or hides the viewer's
    /// toolbar.
    /// </summary>
    public bool ShowToolbar { get; set; }

    /// <summary>
    /// In this stub nothing reads ShowBookmarks; in PdfiumViewer it shows or hides the bookmarks
    /// pane.
    /// </summary>
    public bool ShowBookmarks { get; set; }

    public PdfPrintMode DefaultPrintMode { get; set; }
}

public class PdfRenderer : ScrollableControl
{
    const int Gap = 10;
    readonly Dictionary<int, Bitmap> _cache = new();
    PdfDocument? _doc;
    PdfViewerZoomMode _mode;
    bool _fit = true;
    double _zoom = 1;

    public PdfRenderer()
    {
        AutoScroll = true;
        DoubleBuffered = true;
    }

    internal PdfDocument? Document
    {
        get => _doc;
        set { _doc = value; Clear(); AutoScrollPosition = Point.Empty; Fit(); }
    }

    internal PdfViewerZoomMode Mode
    {
        get => _mode;
        set { _mode = value; _fit = true; Fit(); }
    }

    public void ZoomIn() => Zoom(_zoom * 1.25);

    public void ZoomOut() => Zoom(_zoom / 1.25);

    void Zoom(double z)
    {
        _fit = false;
        Apply(z);
    }

    void Fit()
    {
        if (_doc is null || !_fit || _doc.Sizes.Length == 0)
        {
            Apply(_zoom);
            return;
        }
        var z = (Width - SystemInformation.VerticalScrollBarWidth - 2.0 * Gap) / _doc.Sizes.Max(s => s.Width);
        if (_mode == PdfViewerZoomMode.FitBest)
        {
            z = Math.Min(z, (Height - 2.0 * Gap) / _doc.Sizes.Max(s => s.Height));
        }
        Apply(z);
    }

    void Apply(double z)
    {
        z = Math.Max(0.05, Math.Min(5, z));
        var p = AutoScrollPosition;
        var f = z / _zoom;
        if (z != _zoom) Clear();
        _zoom = z;
        var sizes = _doc?.Sizes.Select(Px).ToArray() ?? [];
        AutoScrollMinSize = sizes.Length == 0 ? Size.Empty
            : new Size(sizes.Max(s => s.Width) + 2 * Gap, sizes.Sum(s => s.Height + Gap) + Gap);
        AutoScrollPosition = new Point((int)(-p.X * f), (int)(-p.Y * f));
        Invalidate();
    }

    Size Px(SizeF s) => new((int)(s.Width * _zoom), (int)(s.Height * _zoom));

    void Clear()
    {
        foreach (var b in _cache.Values) b.Dispose();
        _cache.Clear();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        if (_fit) Fit();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        base.OnMouseDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_doc is null) return;
        var o = AutoScrollPosition;
        var width = Math.Max(ClientSize.Width, AutoScrollMinSize.Width);
        var y = o.Y + Gap;
        for (var i = 0; i < _doc.Sizes.Length; i++)
        {
            var s = Px(_doc.Sizes[i]);
            var r = new Rectangle(o.X + (width - s.Width) / 2, y, s.Width, s.Height);
            if (r.IntersectsWith(e.ClipRectangle))
            {
                if (!_cache.TryGetValue(i, out var b)) _cache[i] = b = _doc.Render(i, _zoom);
                e.Graphics.DrawImage(b, r);
            }
            y += s.Height + Gap;
        }
    }
}
