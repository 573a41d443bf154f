using System;
using SOLRATIA.dakota.Variante;
using SOLRATIA.dakota.ProgramBase;
using SOLRATIA.dakota.ProgArg;

namespace dakota30
{
    // this is the main entry point of the program
    static class Dakota30Programm
    {
        /// <summary>
        /// Main thread runs in a single-threaded COM apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            ProgramBase progbase = new ProgramBase(Variante.DakotaLE, ProgramKind.cmdline);
            // Core's return value becomes the process exit code.
            return progbase.Execute(args);
        }
    }
}
