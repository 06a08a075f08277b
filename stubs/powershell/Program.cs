// Stand-in for powershell.exe: runs the text after -command through the PowerShell engine stand-in,
// prints each error and exits 1 if there was one.
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Reflection;

namespace PowerShellStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Started as <windir>\system32\..., Mono looks for the assemblies beside it in a folder named with backslashes
            var folder = Path.GetDirectoryName(typeof(Program).Assembly.Location.Replace('\\', '/'));
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => Assembly.LoadFrom(Path.Combine(folder, new AssemblyName(e.Name).Name + ".dll"));
            return Run(args);
        }

        private static int Run(string[] args)
        {
            using (var ps = PowerShell.Create())
            {
                ps.AddScript(string.Join(" ", args.SkipWhile(a => a != "-command").Skip(1)));
                ps.Invoke();
                ps.Streams.Error.ForEach(Console.Error.WriteLine);
                return ps.Streams.Error.Count > 0 ? 1 : 0;
            }
        }
    }
}
