using System;
using SOLRATIA.dakota.Variante;
using SOLRATIA.dakota.ProgArg;
using SOLRATIA.dakota.ProgramBase;

namespace Assistent
{
  internal static class AssistentProgrammAG
  {
    /// <summary>
    /// Der Einstiegspunkt für den Programmstart der AG-Gewinnung.
    /// </summary>
    /// <param name="args">
    /// Die Kommandozeilenparameter.
    /// </param>
    /// <returns>
    /// Der Returncode.
    /// </returns>
    [STAThread]
    static int Main(string[] args)
    {
      // Execute's result is returned from Main, so it becomes the process exit code.
      return new ProgramBase(SOLRATIA.dakota.Variante.Variante.DakotaAG, ProgramKind.GUI).Execute(args);
    }
  }
}
