/*
 * Runs every program project named in this assembly's metadata and checks what each one prints and
 * its exit code. Attributes whose key ends in ".csproj" map the project folder name to the value
 * handed to dotnet. The set of folders must equal Expected's keys, so adding or dropping a program
 * without updating Expected fails.
 */
using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace Programs.Tests;

public class ProgramStartTests
{
    // What each program's Main hands on to ProgramBase, as the stand-in prints it.
    private static readonly Dictionary<string, string> Expected = new()
    {
        ["002_dakota30"] = "Variante=DakotaLE ProgramKind=cmdline",
        ["003_dakota20"] = "Variante=DakotaAG ProgramKind=AbiturAnmeldung",
        ["004_Assistent"] = "Variante=DakotaAG ProgramKind=GUI",
        ["005_ZertProfileLe"] = "Variante=DakotaLE ProgramKind=ZertProfileLe",
        ["006_ZertProfile"] = "Variante=DakotaAG ProgramKind=GUI",
        ["007_Assistent"] = "Variante=DakotaLE ProgramKind=Assistent",
    };

    [Fact]
    public void EachProgramPrintsItsVariantAndKindAndExitsWithExecutesResult()
    {
        var programs = typeof(ProgramStartTests).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .Where(attribute => attribute.Key.EndsWith(".csproj"))
            .ToDictionary(
                attribute => Path.GetFileName(Path.GetDirectoryName(attribute.Key))!,
                attribute => attribute.Value!);

        Assert.Equal(Expected.Keys.Order(), programs.Keys.Order());

        foreach (var (folder, variantAndKind) in Expected)
        {
            var startInfo = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add(programs[folder]);
            startInfo.ArgumentList.Add("a");
            // ArgumentList quotes "b c", so it arrives as one argument, as the expected "Args=[a,
            // b c]" shows.
            startInfo.ArgumentList.Add("b c");

            using var process = Process.Start(startInfo)!;
            // Standard output is read to the end before waiting, so a full pipe cannot block the
            // child while the test waits on it.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            // The folder is part of both tuples so that a failure names the program.
            Assert.Equal(
                (folder, $"{variantAndKind} Args=[a, b c]", 0),
                (folder, output.Trim(), process.ExitCode));
        }
    }
}
