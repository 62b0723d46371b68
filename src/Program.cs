using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Permissions;
using System.Text;

using Intuit.Tax.ProfileSupport.Util;

namespace RegAsmIntuit
{
	/// <summary>
	///   This is a very simple version of RegAsm, with some missing features compared to the original one shipped with the .NET framework.
	///     .
	///   The original RegAsm tool reads the attributes of the assembly to determine a set of options while registering the type libraries.
	///   Our specific requirements do not have any special registration options (other than the requirement to specify a unique location
	///   for the type library).
	///   For those reasons we simplified the tool considerably, to only take the path where the library should be located and a flag to determine
	///   if we require a type library or a .net assembly. It also allows for the specification of a "silent" flag which can be used to
	///   log output to our internal trace file instead of writing to the console (especially helpful for auto deployment scenarios).
	/// </summary>
	[PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
	internal class Program
	{
        /// <summary>
        /// These flags are static because LogOutput and the type library path read them outside
        /// Main.
        /// </summary>
        private static bool _silent = false;
        private static bool _isTlb = false;
        private static bool _isCas = false;

        //Load the TypeLibrary
        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern int LoadTypeLib(string fileName, out ITypeLib typeLib);

        //The method to register the Type Library
        [DllImport("oleaut32.dll")]
        private static extern int RegisterTypeLib(ITypeLib ptlib, [MarshalAs(UnmanagedType.BStr)] string szFullPath, [MarshalAs(UnmanagedType.BStr)] string szHelpDir);

        //The method to un-register the Type Library
        [DllImport("oleaut32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int UnRegisterTypeLib(ref Guid libID, Int16 wVerMajor, Int16 wVerMinor, int lCID, System.Runtime.InteropServices.ComTypes.SYSKIND tSysKind);

		private static string _loadFromPath = string.Empty;
		private static readonly List<string> Filenames = new List<string>();

		private static void Main(string[] args)
		{
			var isUnreg = false;

			// With no arguments, only the usage text is printed and nothing is registered.
			if (args.Length <= 0)
			{
                LogOutput("The required parameters were not provided. Please use the following format where -tlb specifies action on type libraries, -u unregister, -s silent, and -p pause :");
                LogOutput("\tRegAsmIntuit [-tlb] [-u] [-s] [-p] <path to assembly> [<path to assembly> ...]");
                LogOutput("OR");
                LogOutput("\tRegAsmIntuit [-cas]");
                return;
			}

			// Switches are applied wherever they appear in the list. -p pauses at the moment it is
			// parsed, before any work starts. Every unrecognised argument is treated as a path and
			// made absolute against the current directory.
			foreach (var arg in args)
			{
                if (arg.Equals("-cas")) 
                {
                    _isCas = true;
                }
                else if (arg.Equals("-tlb"))
                {
                    _isTlb = true;
                }
                else if (arg.Equals("-u")) 
                {
                    isUnreg = true;
                }
                else if (arg.Equals("-s")) 
                {
                    _silent = true;
                }
                else if (arg.Equals("-p"))
				{
					Console.Write(@"Press enter to close this application: ");
					Console.ReadLine();
				}
				else
				{
					// GetFullPath throws for a malformed path, which ends the run before any file
					// is processed.
					Filenames.Add(Path.GetFullPath(arg));
				}
			}
            
            // When -cas is given, any file names are ignored.
            if (_isCas)
            {
                try
                {
                    var RunPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    if (!_silent) 
                    {
                        Console.WriteLine(@"Attemping to run caspol on: " + RunPath);
                    }

                    var DotNetLoc = GetDotNetInstallationFolder();
                    if (!RunCasPolProcess(DotNetLoc, RunPath))
                    {
                        LogOutput("Running Code Access Security failed on " + RunPath + "; .NET=" + DotNetLoc);
                    }
                }
                catch (Exception e)
                {
                    LogOutput("CasPol Exception: " + e.Message + "\n" + e.StackTrace);
                }
                
            }

            else if (Filenames.Count > 0)
            {
                foreach (var filename in Filenames)
                {
                    // A missing file is logged and skipped, and the remaining files are still
                    // processed.
                    if (File.Exists(filename))
                    {
                        if (!_silent) 
                        {
                            Console.WriteLine(@"Attempting to " + (isUnreg ? "un" : "") + "register: " + filename);
                        }
                        try
                        {
                            if (_isTlb)
                            {
                                RegTypeLibrary(filename, isUnreg);
                            }
                            else
                            {
                                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomainAssemblyResolve;
                                // This must be set before LoadFile, because the resolver reads it
                                // while the assembly and its dependencies load and register.
                                _loadFromPath = Path.GetDirectoryName(filename);
                                // LoadFile loads this exact file even when an assembly with the
                                // same identity is already loaded from elsewhere.
                                var asm = Assembly.LoadFile(filename);
                                var regAsm = new RegistrationServices();
                                if (isUnreg)
                                {
                                    regAsm.UnregisterAssembly(asm);
                                }
                                else
                                {
                                    // SetCodeBase records the file location in the registry so COM
                                    // clients can find an assembly that is not in the GAC.
                                    regAsm.RegisterAssembly(asm, AssemblyRegistrationFlags.SetCodeBase);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogOutput("Registering the provided assembly has failed: (" + filename + ") - " + ex.Message);
                            LogOutput(ex.StackTrace);
                            // Rethrowing ends the whole run. Files earlier in the list stay
                            // registered and later files are never attempted.
                            throw;
                        }
                    }
                    else
                        LogOutput("The path to the file provided does not exist (" + filename + ")");
                }
            }

            else
                LogOutput("You must provide at least one file name as an argument to the program.");
        }

        static void LogOutput(string output)
        {
            // In silent mode, messages go only to the trace log and nothing is written to the
            // console.
            if (_silent)
                LogUtils.WriteLog(output);
            else
                Console.WriteLine(output);
        }

	    private static Assembly CurrentDomainAssemblyResolve(object sender, ResolveEventArgs args)
		{
			var name = new AssemblyName(args.Name);
			// Dependencies are looked up only in the folder of the assembly currently being
			// registered, as a file named after the simple assembly name plus ".dll".
			var path = _loadFromPath + @"\" + name.Name + ".dll";
			return File.Exists(path) ? Assembly.LoadFrom(path) : null;
		}

        // Simple function you can put in for displaying error messages.
        private static void ProcessCOMError(int error, string messageOnError)
        {
            HRESULT hr = HRESULT.S_FALSE;
            if (Enum.IsDefined(typeof(HRESULT), hr))
            {
                hr = (HRESULT)error;
            }
            // The format string receives the raw HRESULT as {0} and the enum name as {1}. The name
            // is null for values the enum does not list, and it formats as empty.
            LogOutput(string.Format(messageOnError, error, Enum.GetName(typeof(HRESULT), hr)));
        }

        /// <summary>
        /// Register or Unregister a type library, based on the unregister flag.
        /// </summary>
        /// <param name="fileName">Full path of the typelibrary</param>
        /// <param name="unregister">True if you want to unregister, false if you want to register.</param>
        public static void RegTypeLibrary(string fileName, bool unregister)
        {
            //Check whether file exist
            if (!File.Exists(fileName))
                throw new Exception("Type library " + fileName + " not found");

            ITypeLib typeLib;
            // A failing HRESULT is logged and the method returns without throwing, so processing
            // moves on to the next file.
            int hr = LoadTypeLib(fileName, out typeLib);
            if (hr != 0)
            {
                ProcessCOMError(hr, "The following error loading the Type Library " + fileName + " has occured HRESULT [ {0}, {1} ]");
                return;
            }

            if (unregister)
            {
                IntPtr pLib;
                typeLib.GetLibAttr(out pLib);
                // The GUID, version, LCID and syskind together identify the registration to
                // remove, so they are read from the library itself.
                var libAttribute = (System.Runtime.InteropServices.ComTypes.TYPELIBATTR)Marshal.PtrToStructure(pLib, typeof(System.Runtime.InteropServices.ComTypes.TYPELIBATTR));
                typeLib.ReleaseTLibAttr(pLib);
                hr = UnRegisterTypeLib(ref libAttribute.guid, libAttribute.wMajorVerNum, libAttribute.wMinorVerNum, libAttribute.lcid, libAttribute.syskind);
                if (hr != 0)
                {
                    ProcessCOMError(hr, "The following error unregistering the Type Library " + fileName + " has occured HRESULT [ {0}, {1} ]");
                }
            }
            else
            {
                //Get the name and the documentation string for the type library
                String name;
                String docString;
                int helpContext;
                String helpFile;
                // An index of -1 asks for the documentation of the library as a whole rather than
                // of one of its types.
                typeLib.GetDocumentation(-1, out name, out docString, out helpContext, out helpFile);
                // A relative help file path is resolved against the current directory, not against
                // the folder of the type library.
                string helpFileName = helpFile == null ? null : Path.GetFullPath(helpFile);
                //Register the type library
                hr = RegisterTypeLib(typeLib, fileName, helpFileName);
                if (hr != 0)
                {
                    ProcessCOMError(hr, "The following error registering the Type Library " + fileName + " has occured HRESULT [ {0}, {1} ]");
                    return;
                }
            }
        }

        private static string GetDotNetInstallationFolder()
        {
            // Will return .NET 4 if it's installed, because it always runs on the highest .NET version installed:
            Version version = new Version(2, 0, 50727, 5456);

            StringBuilder pDirectory = new StringBuilder(512);
            StringBuilder pVersion = new StringBuilder(32);
            uint dwDirectory;
            uint dwLength;
            // ToString(3) drops the revision, so the request is for "v2.0.50727". UpgradeVersion
            // allows a newer installed runtime to be returned instead, and DontShowErrorDialog
            // keeps a silent run from blocking on a dialog.
            int hr = GetRequestedRuntimeInfo(null, "v" + version.ToString(3), null, 0, RuntimeInfo.UpgradeVersion | RuntimeInfo.DontShowErrorDialog, pDirectory, (uint)pDirectory.Capacity, out dwDirectory, pVersion, (uint)pVersion.Capacity, out dwLength);
            // This throws for a failing HRESULT, and the -cas handler then logs the exception.
            Marshal.ThrowExceptionForHR(hr);
            // The result is the framework root joined with the returned version folder, for
            // example root plus "v4.0.30319".
            return Path.Combine(pDirectory.ToString(), pVersion.ToString());
        }

        private static bool RunCasPolProcess(string dotNetfolder, string profileFolder)
        {
            try
            {
                var StartInfo = new ProcessStartInfo();
                {
                    StartInfo.FileName = Path.Combine(dotNetfolder, "caspol.exe");
                    // -q suppresses the confirmation prompt. The call adds a machine-level code
                    // group under group 1 that grants FullTrust to every file under the folder.
                    StartInfo.Arguments = string.Format("-q -machine -addgroup 1 -url \"file://{0}/*\" FullTrust", profileFolder);
                    // Output is redirected and shell execution is off, so StandardOutput can be
                    // read once the process is started.
                    StartInfo.CreateNoWindow = false;
                    StartInfo.WorkingDirectory = dotNetfolder;
                    StartInfo.RedirectStandardError = true;
                    StartInfo.RedirectStandardOutput = true;
                    StartInfo.UseShellExecute = false;
            }
            
                var CasProc = Process.Start(StartInfo);
                // The output is split on '\r'. When it ends in a line break, the last element is
                // only "\n", so the second-to-last element holds the final status line. Empty
                // output yields a single element and an index of -1, so the exception handler
                // returns false.
                var Result = CasProc.StandardOutput.ReadToEnd().Split('\r');
                var Index = Result.GetUpperBound(0) - 1;
                return Result[Index].Contains("Success");
            }
            catch (Exception e)
            {
                LogOutput("RunCasPolProcess Exception: " + dotNetfolder + "\n" + profileFolder + "\n" + e.Message + "\n" + e.StackTrace);
                return false;
            }
        }
        
        /// <summary>
        /// HRESULT values reported by the type library functions
        /// </summary>
        enum HRESULT
        {
            S_FALSE = 1,
            S_OK = 0,
            E_INVALIDARG = unchecked((int)0x80070057),
            E_OUTOFMEMORY = unchecked((int)0x8007000E),
            E_IOERROR = unchecked((int)0x80028CA2),
            E_REGISTRYACCESS = unchecked((int)0x8002801C),
            E_INVALIDSTATE = unchecked((int)0x80028029),
        }

        [Flags]
        private enum RuntimeInfo
        {
            UpgradeVersion = 0x0001,
            RequestIa64 = 0x0002,
            RequestAmd64 = 0x0004,
            RequestX86 = 0x0008,
            DontReturnDirectory = 0x0010,
            DontReturnVersion = 0x0020,
            DontShowErrorDialog = 0x0040
        }

        [DllImport("mscoree.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int GetRequestedRuntimeInfo(string pExe, string pwszVersion, string pConfigurationFile, uint startupFlags, RuntimeInfo runtimeInfoFlags, StringBuilder pDirectory, uint dwDirectory, out uint dwDirectoryLength, StringBuilder pVersion, uint cchBuffer, out uint dwLength);
    }
}
