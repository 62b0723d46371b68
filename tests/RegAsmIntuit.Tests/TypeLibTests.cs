/*
 * Registers the sample type library with -tlb, checks its TypeLib keys in the per-test registry
 * folder, and unregisters it. The second test shows that a load failure is reported while later
 * files still register, and that unregistering from an empty registry reports an error.
 */
using System.IO;
using Xunit;

namespace RegAsmIntuit.Tests
{
    public class TypeLibTests
    {
        /// <summary>
        /// Key of the sample library's GUID and version 1.2; its subkeys hold the library path and
        /// the help folder.
        /// </summary>
        private const string VersionKey = @"TypeLib\{3B7A52C1-9D04-4E6F-8A21-5C0D7E9F1B34}\1.2";
        private static readonly string Sample = Path.Combine(Exe.Samples, "TypeLib/Sample.tlb");

        [Fact]
        public void RegistersAndUnregistersTypeLibrary()
        {
            var folder = Exe.NewFolder();
            var (output, exitCode) = Exe.Run(folder, "", "-tlb", Sample);
            Assert.Equal("Attempting to register: " + Sample + "\n", output);
            Assert.Equal(0, exitCode);
            Assert.Equal(Sample, Exe.RegistryValue(folder, VersionKey + @"\409\win64", ""));
            // The help folder is expected as Sample.chm resolved against the working directory,
            // not beside the .tlb file.
            Assert.Equal(Path.GetFullPath("Sample.chm"), Exe.RegistryValue(folder, VersionKey + @"\HELPDIR", ""));

            (output, exitCode) = Exe.Run(folder, "", "-tlb", "-u", Sample);
            Assert.Equal("Attempting to unregister: " + Sample + "\n", output);
            Assert.False(Directory.Exists(Path.Combine(folder, "ClassesRoot", VersionKey.ToLowerInvariant().Replace('\\', '/'))));
        }

        [Fact]
        public void FailuresAreLoggedAndTheRunGoesOn()
        {
            var folder = Exe.NewFolder();
            var notATypeLib = Path.Combine(folder, "notes.tlb");
            File.WriteAllText(notATypeLib, "not a type library");
            var (output, exitCode) = Exe.Run(folder, "", "-tlb", notATypeLib, Sample);
            Assert.Contains("The following error loading the Type Library " + notATypeLib + " has occured HRESULT [ -2147312566, ", output);
            Assert.Equal(Sample, Exe.RegistryValue(folder, VersionKey + @"\409\win64", ""));
            Assert.Equal(0, exitCode);

            // A fresh folder holds no TypeLib keys, so there is nothing to unregister.
            output = Exe.Run(Exe.NewFolder(), "", "-tlb", "-u", Sample).Output;
            Assert.Contains("The following error unregistering the Type Library " + Sample + " has occured HRESULT [ -2147319780, E_REGISTRYACCESS ]", output);
        }
    }
}
