// Stand-in for the .NET Framework's COM registration of assemblies (RegistrationServices), which
// Mono leaves unimplemented. It writes the COM class registration into Mono's registry store.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace System.Runtime.InteropServices
{
	public class RegistrationServices
	{
		public bool RegisterAssembly(Assembly assembly, AssemblyRegistrationFlags flags)
		{
			var registered = false;
			foreach (var type in GetCreatableComTypes(assembly))
			{
				var clsid = GetClsid(type);
				// Unlike the .NET Framework's RegistrationServices, which also sets ThreadingModel
				// to Both and adds a version subkey, this stub writes only these values and calls
				// no [ComRegisterFunction] method.
				using (var key = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + clsid + @"\InprocServer32"))
				{
					key.SetValue("", "mscoree.dll");
					key.SetValue("Class", type.FullName);
					key.SetValue("Assembly", assembly.FullName);
					key.SetValue("RuntimeVersion", assembly.ImageRuntimeVersion);
					if ((flags & AssemblyRegistrationFlags.SetCodeBase) != 0)
						key.SetValue("CodeBase", assembly.CodeBase);
				}
				using (var key = Registry.ClassesRoot.CreateSubKey(Marshal.GenerateProgIdForType(type) + @"\CLSID"))
					key.SetValue("", clsid);
				registered = true;
			}
			return registered;
		}

		public bool UnregisterAssembly(Assembly assembly)
		{
			var removed = false;
			foreach (var type in GetCreatableComTypes(assembly))
			{
				foreach (var name in new[] { @"CLSID\" + GetClsid(type), Marshal.GenerateProgIdForType(type) })
				{
					using (var key = Registry.ClassesRoot.OpenSubKey(name))
					{
						if (key == null)
							continue;
					}
					Registry.ClassesRoot.DeleteSubKeyTree(name);
					removed = true;
				}
			}
			return removed;
		}

		private static string GetClsid(Type type)
		{
			return Marshal.GenerateGuidForType(type).ToString("B").ToUpperInvariant();
		}

		// Public, not abstract, with a public parameterless constructor, and COM-visible: the
		// class's [ComVisible], else the assembly's, else visible.
		private static IEnumerable<Type> GetCreatableComTypes(Assembly assembly)
		{
			return assembly.GetTypes().Where(type => type.IsPublic && type.IsClass && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null
				&& ((ComVisibleAttribute)Attribute.GetCustomAttribute(type, typeof(ComVisibleAttribute), false)
					?? (ComVisibleAttribute)Attribute.GetCustomAttribute(assembly, typeof(ComVisibleAttribute))
					?? new ComVisibleAttribute(true)).Value);
		}
	}
}
