// A stand-in replacing Syncfusion.Pdf: documents, their page settings and pages, handing on to
// PDFsharp's PdfDocument (writing, saving, merging).
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using Syncfusion.Drawing;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf;

public enum PdfPageOrientation { Portrait, Landscape }

public static class PdfPageSize
{
    public static SizeF Letter => new(612, 792);
    public static SizeF Legal => new(612, 1008);
    public static SizeF A4 => new(595, 842);
}

public class PdfMargins
{
    /// <summary>The margin on every side, in points.</summary>
    public float All { get; set; } = 40;
}

/// <summary>What each page added from now on takes: size, orientation and margins.</summary>
public class PdfPageSettings
{
    public SizeF Size { get; set; } = PdfPageSize.A4;
    public PdfPageOrientation Orientation { get; set; }
    public PdfMargins Margins { get; } = new();
}

public class PdfPage
{
    private readonly SizeF _size;

    internal PdfPage(PdfDocument document, PdfSharp.Pdf.PdfPage inner, SizeF size, float margin)
    {
        Document = document;
        Inner = inner;
        _size = size;
        Margin = margin;
        Graphics = new PdfGraphics(this);
    }

    internal PdfDocument Document { get; }
    internal PdfSharp.Pdf.PdfPage Inner { get; }
    internal float Margin { get; }
    public PdfGraphics Graphics { get; }

    /// <summary>The size inside the margins, where the page's graphics draw.</summary>
    public SizeF GetClientSize() =>
        new(_size.Width - 2 * Margin, _size.Height - 2 * Margin);
}

public class PdfPageCollection
{
    private readonly PdfDocument _document;
    private readonly List<PdfPage> _pages = [];

    internal PdfPageCollection(PdfDocument document) => _document = document;

    public int Count => _pages.Count;
    public PdfPage this[int index] => _pages[index];
    public int IndexOf(PdfPage page) => _pages.IndexOf(page);

    public PdfPage Add()
    {
        var settings = _document.PageSettings;
        var size = settings.Orientation == PdfPageOrientation.Landscape
            ? new SizeF(Math.Max(settings.Size.Width, settings.Size.Height), Math.Min(settings.Size.Width, settings.Size.Height))
            : settings.Size;
        return Add(_document.Inner.AddPage(), size, settings.Margins.All);
    }

    internal PdfPage Add(PdfSharp.Pdf.PdfPage inner, SizeF size, float margin)
    {
        inner.Width = XUnit.FromPoint(size.Width);
        inner.Height = XUnit.FromPoint(size.Height);
        var page = new PdfPage(_document, inner, size, margin);
        _pages.Add(page);
        return page;
    }

    /// <summary>The page after the given one, added when there is none yet.</summary>
    internal PdfPage After(PdfPage page)
    {
        var index = _pages.IndexOf(page);
        return index >= 0 && index + 1 < _pages.Count ? _pages[index + 1] : Add();
    }

    public IEnumerator<PdfPage> GetEnumerator() => _pages.GetEnumerator();
}

public class PdfDocument : IDisposable
{
    public PdfDocument()
    {
        Inner = new PdfSharp.Pdf.PdfDocument();
        Pages = new PdfPageCollection(this);
    }

    internal PdfSharp.Pdf.PdfDocument Inner { get; }
    public PdfPageSettings PageSettings { get; } = new();
    public PdfPageCollection Pages { get; }

    public void Save(Stream stream)
    {
        foreach (var page in Pages)
            page.Graphics.Close();
        Inner.Save(stream, false);
    }

    /// <summary>Appends every page of each source PDF to the destination document.</summary>
    public static void Merge(PdfDocument destination, Stream[] sources)
    {
        foreach (var source in sources)
        {
            using var imported = PdfReader.Open(source, PdfDocumentOpenMode.Import);
            foreach (var page in imported.Pages)
            {
                var added = destination.Inner.AddPage(page);
                destination.Pages.Add(added, new SizeF((float)added.Width.Point, (float)added.Height.Point), 0);
            }
        }
    }

    public void Dispose() => Inner.Dispose();
}
