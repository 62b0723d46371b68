/*
 * Drives the built tool's command-line options through Exe.Run and checks console output, exit
 * codes and side files. Each test uses a fresh folder, which Exe.Run sets as TMPDIR, so the trace
 * file lands there. The -cas test edits the security.config inside the exe folder itself, then
 * repeats on a copy whose path holds a space.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RegAsmIntuit.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            var (output, exitCode) = Exe.Run(Exe.NewFolder(), "");
            Assert.Contains("\tRegAsmIntuit [-tlb] [-u] [-s] [-p] <path to assembly> [<path to assembly> ...]", output);
            Assert.Contains("\tRegAsmIntuit [-cas]", output);
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void SilentWritesToTraceFileOnly()
        {
            var folder = Exe.NewFolder();
            var (output, _) = Exe.Run(folder, "", "-s", "nosuch.dll");
            Assert.Equal("", output);
            // The tool runs in this process's working directory, so the relative name resolves to
            // the same full path that it logs.
            Assert.Contains("does not exist (" + Path.GetFullPath("nosuch.dll") + ")", File.ReadAllText(Path.Combine(folder, "ProfileSupport.log")));
        }

        [Fact]
        public void PauseWaitsForEnter()
        {
            // The newline answers the pause prompt, and the prompt must come before the usage
            // message.
            var (output, exitCode) = Exe.Run(Exe.NewFolder(), "\n", "-p", "-u");
            Assert.StartsWith("Press enter to close this application: ", output);
            Assert.Contains("You must provide at least one file name", output);
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void MissingFilesAreSkippedAndNoFileIsReported()
        {
            var folder = Exe.NewFolder();
            var (output, exitCode) = Exe.Run(folder, "", Path.Combine(folder, "a.dll"), Path.Combine(folder, "b.dll"));
            Assert.Contains("The path to the file provided does not exist (" + Path.Combine(folder, "a.dll") + ")", output);
            Assert.Contains("The path to the file provided does not exist (" + Path.Combine(folder, "b.dll") + ")", output);
            Assert.Equal(0, exitCode);
            // Output includes stderr, so this exact match also shows that nothing else is printed
            // when -u is the only argument.
            Assert.Equal("You must provide at least one file name as an argument to the program.\n", Exe.Run(folder, "", "-u").Output);
        }

        [Fact]
        public void CasGrantsFullTrustToTheExeFolder()
        {
            var (output, exitCode) = Exe.Run(Exe.NewFolder(), "", "-cas");
            Assert.Equal("Attemping to run caspol on: " + Exe.Folder + "\n", output);
            Assert.Equal(0, exitCode);
            Assert.Contains("url=file://" + Exe.Folder + "/* permissionset=FullTrust", File.ReadAllText(Path.Combine(Exe.Folder, "Framework/v4.0.30319/security.config")));

            // A folder whose path holds a space.
            var tool = Path.Combine(Exe.NewFolder(), "tool folder");
            // The copy carries its own Framework folder, so the second run edits the copied
            // security.config rather than the original.
            Process.Start("cp", new[] { "-r", Exe.Folder, tool }).WaitForExit();
            output = Exe.RunFrom(tool, Exe.NewFolder(), "", "-cas").Output;
            Assert.Equal("Attemping to run caspol on: " + tool + "\n", output);
            Assert.Contains("url=file://" + tool + "/* permissionset=FullTrust", File.ReadAllText(Path.Combine(tool, "Framework/v4.0.30319/security.config")));
        }
    }
}
