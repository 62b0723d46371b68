/*
 * Runs the built tool under mono on the SampleCom sample and its SampleBase dependency, then reads
 * back the registry values Mono keeps under each test's own folder. One test registers and then
 * unregisters both files in the same folder. The other checks that a file that is not an assembly
 * stops the run before any later file is tried.
 */
using System.IO;
using Xunit;

namespace RegAsmIntuit.Tests
{
    public class AssemblyTests
    {
        /// <summary>
        /// Matches the Guid attribute on SampleCom.Thing, written in the upper-case braced form
        /// used for CLSID key names.
        /// </summary>
        private const string Clsid = "{6E1C4B0A-3F2D-4C5E-9A7B-1D2E3F405162}";
        private static readonly string Sample = Path.Combine(Exe.Samples, "SampleCom/bin/Debug/net48/SampleCom.dll");
        private static readonly string Dependency = Path.Combine(Exe.Samples, "SampleCom/bin/Debug/net48/SampleBase.dll");

        [Fact]
        public void RegistersAndUnregistersSeveralAssemblies()
        {
            var folder = Exe.NewFolder();
            var (output, exitCode) = Exe.Run(folder, "", Sample, Dependency);
            Assert.Contains("Attempting to register: " + Sample, output);
            Assert.Contains("Attempting to register: " + Dependency, output);
            Assert.Equal(0, exitCode);
            Assert.Equal("SampleCom.Thing", Exe.RegistryValue(folder, @"CLSID\" + Clsid + @"\InprocServer32", "Class"));
            Assert.Equal("file://" + Sample, Exe.RegistryValue(folder, @"CLSID\" + Clsid + @"\InprocServer32", "CodeBase"));
            Assert.Equal(Clsid, Exe.RegistryValue(folder, @"SampleCom.Thing\CLSID", ""));

            (output, exitCode) = Exe.Run(folder, "", "-u", Sample, Dependency);
            Assert.Contains("Attempting to unregister: " + Sample, output);
            Assert.Contains("Attempting to unregister: " + Dependency, output);
            Assert.Equal(0, exitCode);
            // Mono stores each key as a folder with a lower-case name, so the removed CLSID key is
            // looked for in lower case.
            Assert.False(Directory.Exists(Path.Combine(folder, "ClassesRoot", "clsid", Clsid.ToLowerInvariant())));
            Assert.Null(Exe.RegistryValue(folder, @"SampleCom.Thing\CLSID", ""));
        }

        [Fact]
        public void FailedRegistrationEndsTheRun()
        {
            var folder = Exe.NewFolder();
            var notAnAssembly = Path.Combine(folder, "notes.dll");
            File.WriteAllText(notAnAssembly, "not an assembly");
            var (output, exitCode) = Exe.Run(folder, "", notAnAssembly, Sample);
            Assert.Contains("Registering the provided assembly has failed: (" + notAnAssembly + ") - ", output);
            Assert.NotEqual(0, exitCode);
            // Sample comes after the bad file, so neither its attempt line nor its ProgId key
            // should appear.
            Assert.DoesNotContain("Attempting to register: " + Sample, output);
            Assert.Null(Exe.RegistryValue(folder, @"SampleCom.Thing\CLSID", ""));
        }
    }
}
