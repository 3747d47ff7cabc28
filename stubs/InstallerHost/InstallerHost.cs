/*
 * STAND-IN for Windows Installer running an installer custom action (007, 008). It loads the
 * installer assembly named first on the command line, creates each [RunInstaller(true)] Installer
 * in it, gives it an InstallContext with the /key=value arguments that follow, as the setup passes
 * its parameters (Mono's InstallContext does not split them, so they are split here), and calls
 * Install and then Commit with one state dictionary.
 * Usage: InstallerHost.exe Installer.dll /assemblypath=dir\Installer.dll [/key=value ...]
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

namespace InstallerHost
{
	public class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length == 0)
			{
				Console.WriteLine("Usage: InstallerHost.exe Installer.dll [/key=value ...]");
				return 2;
			}
			InstallContext context = new InstallContext();
			for (int i = 1; i < args.Length; i++)
			{
				string sArg = args[i].TrimStart('/', '-');
				int iEquals = sArg.IndexOf('=');
				if (iEquals == -1) context.Parameters[sArg] = "";
				else context.Parameters[sArg.Substring(0, iEquals)] = sArg.Substring(iEquals + 1);
			}

			foreach (Type type in Assembly.LoadFrom(args[0]).GetTypes())
			{
				RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
				if (run == null || !run.RunInstaller || !typeof(Installer).IsAssignableFrom(type)) continue;

				Installer installer = (Installer)Activator.CreateInstance(type);
				installer.Context = context;
				IDictionary state = new Hashtable();
				installer.Install(state);
				installer.Commit(state);
				Console.WriteLine(type.FullName + ": committed");
			}
			return 0;
		}
	}
}
