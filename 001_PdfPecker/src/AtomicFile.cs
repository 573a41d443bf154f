using System.Text;

namespace PdfPecker;

internal static class AtomicFile
{
    /// <summary>
    /// Crea un archivo temporal en el MISMO directorio (nunca en el directorio temporal del sistema:
    /// escribirlo allí y luego moverlo puede cruzar dispositivos y no ser atómico) con un nombre
    /// distintivo (.nombre.<guid>.tmp, oculto en Unix). Sólo tras cerrarlo por completo se mueve sobre
    /// el destino. Si la escritura, el cierre o el movimiento falla, el parcial se borra: jamás queda
    /// un archivo a medias con el nombre esperado. Escrituras paralelas sobre la misma salida no se
    /// pisan entre sí.
    /// </summary>
    public static void Write(string path, Action<Stream> write)
    {
        if (path is null)
        {
            throw new ArgumentNullException(nameof(path));
        }

        string full = Path.GetFullPath(path);
        string temp = Path.Combine(Path.GetDirectoryName(full)!,
            "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
        try
        {
            // CreateNew garantiza un archivo fresco y propio: si ya existiera uno con el mismo nombre,
            // falla en lugar de reutilizarlo.
            using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536))
            {
                write(stream);
            }

            File.Move(temp, full, overwrite: true);
        }
        catch
        {
            try
            {
                File.Delete(temp);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            throw;
        }
    }

    /// <summary>
    /// Versiones para bytes y texto: mismo truco atómico que Write; el texto va en UTF-8 sin BOM.
    /// </summary>
    public static void WriteAllBytes(string path, byte[] bytes)
    {
        Write(path, output => output.Write(bytes, 0, bytes.Length));
    }

    public static void WriteAllText(string path, string text)
    {
        WriteAllBytes(path, new UTF8Encoding(false).GetBytes(text));
    }
}
