// Stand-in for the dakota core. The core is a whole host program that is not part of this
// repository; this file holds only what the six program starts (002..007) use, so that they
// build and run. Execute writes one line naming the variant, the kind and the arguments.
using System;

namespace SOLRATIA.dakota.Variante
{
    public enum Variante
    {
        DakotaLE,
        DakotaAG
    }
}

namespace SOLRATIA.dakota.ProgArg
{
    public enum ProgramKind
    {
        cmdline,
        AbiturAnmeldung,
        GUI,
        ZertProfileLe,
        Assistent,
        GRAPHICALUSERINTERFACE = GUI
    }
}

namespace SOLRATIA.dakota.ProgramBase
{
    public class ProgramBase
    {
        private readonly SOLRATIA.dakota.Variante.Variante variante;
        private readonly SOLRATIA.dakota.ProgArg.ProgramKind programKind;

        public ProgramBase(SOLRATIA.dakota.Variante.Variante variante, SOLRATIA.dakota.ProgArg.ProgramKind programKind)
        {
            this.variante = variante;
            this.programKind = programKind;
        }

        public int Execute(string[] args)
        {
            Console.WriteLine($"Variante={variante} ProgramKind={programKind} Args=[{string.Join(", ", args)}]");
            return 0;
        }
    }
}

namespace SOLRATIA.dakota.ProgramBase.Interfaces
{
    // C# has no empty namespaces: a namespace exists only through a type in it. 006 imports this
    // namespace, so this placeholder keeps it existing; nothing uses the type itself.
    internal interface INamespacePlaceholder
    {
    }
}
