namespace Assistent
{
    using SOLRATIA.dakota.ProgArg;
    using SOLRATIA.dakota.ProgramBase;
    using SOLRATIA.dakota.Variante;
    using System;

    /// <summary>
    /// Klasse Hauptprogramm.
    /// </summary>
    static class AssistentProgrammLE
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        [STAThread]
       static int Main(string[] args)
        {
            // The value returned by Execute becomes the process exit code, so callers and scripts
            // see the core's result directly.
            return new ProgramBase(Variante.DakotaLE, ProgramKind.Assistent).Execute(args);
        }
    }
}
