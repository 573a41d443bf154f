using System.Globalization;
using System.Text;
using PdfPecker.Barcodes;

namespace PdfPecker;

/// <summary>API pública para generar códigos de barras como SVG vectorial.</summary>
public static class Barcode
{
    /// <summary>Genera un código QR (versiones 1–40, bytes UTF-8) como SVG.</summary>
    /// <exception cref="PdfPeckerException">El texto no cabe en un QR.</exception>
    public static string QrCode(string text, BarcodeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        options ??= new BarcodeOptions();
        bool[,] modules = QrEncoder.Encode(text, options.ErrorCorrection, maxVersion: 40);
        return QrSvg(modules, options);
    }

    /// <summary>
    /// Genera un QR con el formato EPC SEPA (nivel M, versiones 1–13) como SVG: el código bidimensional
    /// estándar de la transferencia bancaria en la zona euro, que las apps de pago leen rellenando el
    /// beneficiario, el importe y el concepto.
    /// </summary>
    /// <exception cref="PdfPeckerException">Los datos del pago no caben en un QR de versión 13.</exception>
    public static string EpcQrCode(EpcPayment payment, BarcodeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(payment);
        options ??= new BarcodeOptions();
        bool[,] modules = QrEncoder.Encode(payment.ToPayload(), QrErrorCorrection.Medium, maxVersion: 13);
        return QrSvg(modules, options);
    }

    /// <summary>Genera un Code 128 como SVG.</summary>
    /// <exception cref="PdfPeckerException">El texto tiene caracteres fuera de ASCII.</exception>
    public static string Code128(string text, BarcodeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        options ??= new BarcodeOptions();
        bool[] modules = LinearEncoder.Code128(text);

        return LinearSvg(modules, 10, 10, options, (s, height, left, bars) =>
        {
            // Los caracteres de control no tienen representación de texto, así que se sustituyen por
            // espacios en la línea legible.
            StringBuilder visible = new(text.Length);
            foreach (char c in text)
            {
                visible.Append(c < 0x20 || c == 0x7F ? ' ' : c);
            }

            // El texto legible va centrado bajo las barras (no bajo la zona tranquila) con un ligero
            // desplazamiento hacia abajo para no chocar con el código.
            Text(s, visible.ToString(), left + bars / 2f, height + 10f, options, "middle");
        }, 0);
    }

    /// <summary>
    /// Genera un EAN-13 como SVG. <paramref name="digits"/> puede llevar 12 dígitos (se calcula el
    /// dígito de control) o 13 (se verifica).
    /// </summary>
    public static string Ean13(string digits, BarcodeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(digits);
        options ??= new BarcodeOptions();
        string full = LinearEncoder.Ean13Digits(digits);
        bool[] modules = LinearEncoder.Ean13(full);

        // Guardas del EAN-13 (inicio, centro y fin) en módulos: 3 + 42 + 5 + 42 + 3 = 95. El dígito
        // líder se codifica por la paridad del primer bloque: se escribe a la izquierda, fuera de las
        // guardas.
        ValueTuple<int, int>[] guards = { (0, 3), (45, 5), (92, 3) };

        return LinearSvg(modules, 11, 7, options, (s, height, left, _) =>
        {
            float textTop = height + 9f;
            Text(s, full[..1], left - 1, textTop, options, "end");
            Text(s, full.Substring(1, 6), left + 3 + 21, textTop, options, "middle");
            Text(s, full.Substring(7), left + 50 + 21, textTop, options, "middle");
        }, guardDepth: 5, guards: guards);
    }

    /// <summary>Empaqueta un SVG como data URI (<c>data:image/svg+xml;base64,…</c>).</summary>
    public static string ToDataUri(string svg)
    {
        ArgumentNullException.ThrowIfNull(svg);
        return "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(svg));
    }

    private static string QrSvg(bool[,] modules, BarcodeOptions options)
    {
        int n = modules.GetLength(0);
        int quiet = options.QuietZone ? 4 : 0;
        int size = n + 2 * quiet;
        // The symbol is square, so a set height fixes the module size as well.
        float module = options.Height > 0 ? options.Height / size : options.ModuleSize > 0 ? options.ModuleSize : 3f;
        StringBuilder sb = new(n * n * 4 + 256);
        Open(sb, size, size, module, options);
        sb.Append("<path fill=\"").Append(Escape(options.Color)).Append("\" d=\"");
        for (int r = 0; r < n; r++)
        {
            int c = 0;
            while (c < n)
            {
                if (!modules[r, c])
                {
                    c++;
                    continue;
                }

                int start = c;
                while (c < n && modules[r, c])
                {
                    c++;
                }

                sb.Append(CultureInfo.InvariantCulture, $"M{start + quiet} {r + quiet}h{c - start}v1h-{c - start}z");
            }
        }

        return sb.Append("\"/></svg>").ToString();
    }

    private static string LinearSvg(
        bool[] modules,
        int quietLeft,
        int quietRight,
        BarcodeOptions options,
        Action<StringBuilder, float, int, int> drawText,
        int guardDepth,
        ValueTuple<int, int>[]? guards = null)
    {
        if (!options.QuietZone)
        {
            quietLeft = quietRight = 0;
        }

        float module = options.ModuleSize > 0 ? options.ModuleSize : 1.5f;
        float height = options.Height > 0 ? options.Height / module : 60f;
        int width = modules.Length + quietLeft + quietRight;
        int textRoom = options.ShowText ? 11 : 0;
        StringBuilder sb = new(modules.Length * 24 + 256);
        Open(sb, width, height + textRoom, module, options);
        sb.Append("<path fill=\"").Append(Escape(options.Color)).Append("\" d=\"");
        int i = 0;
        while (i < modules.Length)
        {
            if (!modules[i])
            {
                i++;
                continue;
            }

            int start = i;
            while (i < modules.Length && modules[i])
            {
                i++;
            }

            // Los guardas del EAN se alargan ligeramente hacia abajo como en el estándar.
            float barHeight = height;
            if (options.ShowText && guards is not null && Array.Exists(guards, g => start >= g.Item1 && start < g.Item1 + g.Item2))
            {
                barHeight += guardDepth;
            }

            sb.Append(CultureInfo.InvariantCulture, $"M{start + quietLeft} 0h{i - start}v{Number(barHeight)}h-{i - start}z");
        }

        sb.Append("\"/>");
        if (options.ShowText)
        {
            drawText(sb, height, quietLeft, modules.Length);
        }

        return sb.Append("</svg>").ToString();
    }

    private static void Open(StringBuilder sb, float width, float height, float moduleSize, BarcodeOptions options)
    {
        sb.Append(CultureInfo.InvariantCulture, $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{Number(width * moduleSize)}\" height=\"{Number(height * moduleSize)}\" viewBox=\"0 0 {Number(width)} {Number(height)}\" shape-rendering=\"crispEdges\">");
        if (!string.IsNullOrEmpty(options.Background))
        {
            sb.Append(CultureInfo.InvariantCulture, $"<rect width=\"{Number(width)}\" height=\"{Number(height)}\" fill=\"{Escape(options.Background)}\"/>");
        }
    }

    private static void Text(StringBuilder sb, string text, float x, float y, BarcodeOptions options, string anchor)
    {
        sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{Number(x)}\" y=\"{Number(y)}\" font-family=\"monospace\" font-size=\"10\" text-anchor=\"{anchor}\" fill=\"{Escape(options.Color)}\">{Escape(text)}</text>");
    }

    private static string Number(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    private static string Escape(string value) =>
        value.Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);
}
