/*
 * Runs a ProgramBase set up for the DakotaAG variant and AbiturAnmeldung kind, and returns its
 * Execute result as the exit code.
 */
using SOLRATIA.dakota.ProgArg;
using SOLRATIA.dakota.ProgramBase;
using SOLRATIA.dakota.Variante;
using System;

namespace dakota20
{
    static class Dakota20Programm
    {
        /// <summary>
        /// STAThread puts the main thread in a single-threaded COM apartment, as COM-based UI
        /// components need.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            return new ProgramBase(
                Variante.DakotaAG,
                ProgramKind.AbiturAnmeldung).Execute(args);
        }
    }
}
