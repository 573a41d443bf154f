// Converts an HTML file to a PDF file:
//   dotnet run --project 001_PdfPecker/example -- in.html out.pdf
using PdfPecker;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: PdfPecker.Example <in.html> <out.pdf>");
    return 1;
}

// Images and style sheets the HTML names are read from the folder that holds it.
HtmlToPdf.ConvertFile(args[0], args[1], new PdfOptions { AllowFileAccess = true });
Console.WriteLine($"Wrote {args[1]}");
return 0;
