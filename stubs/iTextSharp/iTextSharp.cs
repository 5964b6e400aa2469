// Stand-in for iTextSharp 5 (not served by NuGet here): only the types and members that
// src/DevPDFMerge/Program.cs uses, in the same namespaces, handing the work to PdfPig.
using System;
using System.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Writer;

namespace iTextSharp.text
{
    public class Rectangle
    {
        public Rectangle(float width, float height) { Width = width; Height = height; }
        public float Width { get; }
        public float Height { get; }
    }

    public class Document : IDisposable
    {
        public Document(Rectangle pageSize) { PageSize = pageSize; }
        public Rectangle PageSize { get; }
        /// <summary>
        /// Open and Close do nothing in this stub, unlike iTextSharp, where closing the Document
        /// writes the copy; here only PdfCopy.Close or Dispose writes it.
        /// </summary>
        public void Open() { }
        public void Close() { }
        public void Dispose() { }
    }
}

namespace iTextSharp.text.pdf
{
    public class PdfReader : IDisposable
    {
        public static bool unethicalreading;
        internal PdfDocument Pdf;

        public PdfReader(string filename) { Pdf = PdfDocument.Open(filename); }
        public int NumberOfPages => Pdf.NumberOfPages;

        public Rectangle GetPageSizeWithRotation(int index)
        {
            var page = Pdf.GetPage(index);
            return page.Rotation.SwapsAxis ? new Rectangle((float)page.Height, (float)page.Width) : new Rectangle((float)page.Width, (float)page.Height);
        }

        public void Close() { Pdf.Dispose(); }
        public void Dispose() { Pdf.Dispose(); }
    }

    public class PdfImportedPage
    {
        internal PdfReader Reader;
        internal int PageNumber;
    }

    public class PdfCopy : IDisposable
    {
        private readonly PdfDocumentBuilder builder = new PdfDocumentBuilder();
        private Stream output;

        public PdfCopy(Document document, Stream os) { output = os; }
        public PdfImportedPage GetImportedPage(PdfReader reader, int pageNumber) => new PdfImportedPage { Reader = reader, PageNumber = pageNumber };
        public void AddPage(PdfImportedPage page) { builder.AddPage(page.Reader.Pdf, page.PageNumber); }

        public void Close()
        {
            if (output == null) return;
            var bytes = builder.Build();
            output.Write(bytes, 0, bytes.Length);
            output.Dispose();
            output = null;
        }

        public void Dispose() { Close(); }
    }
}

namespace iTextSharp.text.pdf.parser
{
    public interface ITextExtractionStrategy { }

    public class SimpleTextExtractionStrategy : ITextExtractionStrategy { }

    public static class PdfTextExtractor
    {
        public static string GetTextFromPage(PdfReader reader, int pageNumber, ITextExtractionStrategy strategy)
        {
            // The strategy argument is ignored in this stub, unlike iTextSharp, which extracts the
            // text through it.
            return ContentOrderTextExtractor.GetText(reader.Pdf.GetPage(pageNumber), true);
        }
    }
}
