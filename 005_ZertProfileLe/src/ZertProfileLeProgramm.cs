/*
 * Entry point that creates a ProgramBase for variant DakotaLE and kind ZertProfileLe, then runs it
 * with the command-line arguments.
 */
using SOLRATIA.dakota.ProgramBase;
using System;

namespace ZertProfileLe
{
    class ZertProfileLeProgramm
    {
        [STAThread]
        static int Main(string[] args)
        {
            ProgramBase m_program = new ProgramBase(SOLRATIA.dakota.Variante.Variante.DakotaLE, SOLRATIA.dakota.ProgArg.ProgramKind.ZertProfileLe);
            // Execute's return value becomes the process exit code.
            return m_program.Execute(args);
        }


    }
}
