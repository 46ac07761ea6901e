// A stand-in replacing Syncfusion.Pdf.Parsing: opens an existing PDF and extracts each page's
// text, handing on to PdfPig.
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace Syncfusion.Pdf.Parsing;

public class PdfLoadedDocument : IDisposable
{
    private readonly UglyToad.PdfPig.PdfDocument _document;

    public PdfLoadedDocument(Stream stream)
    {
        _document = UglyToad.PdfPig.PdfDocument.Open(stream);
        Pages = new PdfLoadedPageCollection(_document);
    }

    public PdfLoadedPageCollection Pages { get; }

    public void Dispose() => _document.Dispose();
}

public class PdfLoadedPageCollection
{
    private readonly UglyToad.PdfPig.PdfDocument _document;

    internal PdfLoadedPageCollection(UglyToad.PdfPig.PdfDocument document) => _document = document;

    public int Count => _document.NumberOfPages;
    public PdfLoadedPage this[int index] => new(_document.GetPage(index + 1));
}

public class PdfLoadedPage
{
    private readonly UglyToad.PdfPig.Content.Page _page;

    internal PdfLoadedPage(UglyToad.PdfPig.Content.Page page) => _page = page;

    public string ExtractText() => ContentOrderTextExtractor.GetText(_page);
}
