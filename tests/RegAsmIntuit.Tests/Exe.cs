using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace RegAsmIntuit.Tests
{
    /// <summary>Runs the built RegAsmIntuit.exe with mono, as a user would.</summary>
    internal static class Exe
    {
        public static readonly string Folder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src/bin/Debug/net48"));
        public static readonly string Samples = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../Samples"));

        /// <summary>A new empty folder for one test's trace file and registry.</summary>
        public static string NewFolder()
        {
            return Directory.CreateTempSubdirectory("RegAsmIntuit").FullName;
        }

        /// <summary>Runs the exe with TMPDIR and MONO_REGISTRY_PATH pointed at folder.</summary>
        public static (string Output, int ExitCode) Run(string folder, string input, params string[] args)
        {
            return RunFrom(Folder, folder, input, args);
        }

        /// <summary>Runs the exe that lies in exeFolder, as Run does.</summary>
        public static (string Output, int ExitCode) RunFrom(string exeFolder, string folder, string input, params string[] args)
        {
            var startInfo = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            startInfo.ArgumentList.Add(Path.Combine(exeFolder, "RegAsmIntuit.exe"));
            foreach (var arg in args)
                startInfo.ArgumentList.Add(arg);
            startInfo.Environment["MONO_IOMAP"] = "all";
            startInfo.Environment["TMPDIR"] = folder;
            startInfo.Environment["MONO_REGISTRY_PATH"] = folder;
            using var process = Process.Start(startInfo)!;
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (output + error.Result, process.ExitCode);
        }

        /// <summary>A value of a ClassesRoot key in the registry store that Mono keeps in folder, or null.</summary>
        public static string? RegistryValue(string folder, string key, string name)
        {
            var file = Path.Combine(folder, "ClassesRoot", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
            return File.Exists(file) ? XDocument.Load(file).Root!.Elements("value").FirstOrDefault(value => (string?)value.Attribute("name") == name)?.Value : null;
        }
    }
}
