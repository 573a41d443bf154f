/*
 * Starts the program through a ProgramBase set up for the DakotaAG variant as a graphical
 * application, returning its exit code.
 */
using SOLRATIA.dakota.ProgramBase.Interfaces;

using System;

namespace ZertProfile
{
    internal static class ZertProfileProgramm
    {
        /// <summary>
        /// The main thread runs in a single-threaded COM apartment, which Windows UI frameworks
        /// require.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            return new SOLRATIA.dakota.ProgramBase.ProgramBase(SOLRATIA.dakota.Variante.Variante.DakotaAG, SOLRATIA.dakota.ProgArg.ProgramKind.GRAPHICALUSERINTERFACE).Execute(args);
        }
    }
}
