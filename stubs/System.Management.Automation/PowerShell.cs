// Stand-in for the PowerShell engine (System.Management.Automation), which does not run under Mono:
// only the members that this back end calls. A script is run as ';'-separated statements:
// "Import-Module Name" loads the assembly Name, "$Name.Property = 'text'" sets a property of the public
// static member Name of a loaded module, "Verb-Noun -Param value -Switch" calls its public static method VerbNoun.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Reflection;

namespace System.Management.Automation
{
    /// <summary>
    /// Runs scripts in a runspace and collects their output and errors
    /// </summary>
    public class PowerShell : IDisposable
    {
        private readonly List<string> scripts = new List<string>();

        public Runspace Runspace { get; set; } = new Runspace(new InitialSessionState());

        public PSDataStreams Streams { get; } = new PSDataStreams();

        public static PowerShell Create() => new PowerShell();

        public PowerShell AddScript(string script)
        {
            scripts.Add(script);
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            var output = new Collection<PSObject>();
            foreach (var statement in string.Join(";", scripts).Split(';').Select(s => s.Trim()).Where(s => s.Length > 0))
            {
                try
                {
                    var result = Runspace.Run(statement);
                    if (result != null)
                    {
                        output.Add(new PSObject { BaseObject = result });
                    }
                }
                catch (Exception e)
                {
                    Streams.Error.Add(new ErrorRecord((e as TargetInvocationException)?.InnerException?.Message ?? e.Message));
                }
            }
            return output;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The output and message streams of a run
    /// </summary>
    public class PSDataStreams
    {
        public List<ErrorRecord> Error { get; } = new List<ErrorRecord>();

        public List<object> Progress { get; } = new List<object>();

        public List<object> Debug { get; } = new List<object>();
    }

    /// <summary>
    /// An error of a statement; its text is the message
    /// </summary>
    public class ErrorRecord
    {
        private readonly string message;

        public ErrorRecord(string message)
        {
            this.message = message;
        }

        public override string ToString() => message;
    }

    /// <summary>
    /// An object that a statement output
    /// </summary>
    public class PSObject
    {
        public object BaseObject { get; internal set; }

        public override string ToString() => BaseObject.ToString();
    }

    /// <summary>
    /// Script authorization of a shell
    /// </summary>
    public class AuthorizationManager
    {
        public AuthorizationManager(string shellId)
        {
        }
    }
}

namespace System.Management.Automation.Host
{
    /// <summary>
    /// Base of the program that hosts a runspace
    /// </summary>
    public abstract class PSHost
    {
    }
}

namespace System.Management.Automation.Runspaces
{
    /// <summary>
    /// Modules and authorization that a runspace starts with
    /// </summary>
    public class InitialSessionState
    {
        internal List<string> Modules { get; } = new List<string>();

        public AuthorizationManager AuthorizationManager { get; set; }

        public static InitialSessionState CreateDefault() => new InitialSessionState();

        public void ImportPSModule(string[] name) => Modules.AddRange(name);
    }

    /// <summary>
    /// Creates runspaces
    /// </summary>
    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(Host.PSHost host, InitialSessionState initialSessionState) => new Runspace(initialSessionState);
    }

    /// <summary>
    /// Holds the loaded modules and runs statements against them
    /// </summary>
    public class Runspace : IDisposable
    {
        private const BindingFlags PublicStatic = BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase;

        private readonly InitialSessionState sessionState;

        private readonly List<Assembly> modules = new List<Assembly>();

        internal Runspace(InitialSessionState sessionState)
        {
            this.sessionState = sessionState;
        }

        public void Open() => sessionState.Modules.ForEach(m => Run("Import-Module " + m));

        public void CreatePipeline()
        {
        }

        public void Dispose() => modules.Clear();

        internal object Run(string statement)
        {
            var words = statement.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(w => w.Trim('\'', '"')).ToArray();
            if (words[0].Equals("Import-Module", StringComparison.OrdinalIgnoreCase))
            {
                modules.Add(Assembly.Load(words[1]));
                return null;
            }
            var types = modules.SelectMany(m => m.GetExportedTypes()).ToList();
            if (words[0].StartsWith("$"))
            {
                var names = words[0].Substring(1).Split('.');
                var member = types.Select(t => t.GetProperty(names[0], PublicStatic)).FirstOrDefault(p => p != null)
                    ?? throw new Exception($"The variable '${names[0]}' cannot be found.");
                var target = member.GetValue(null);
                target.GetType().GetProperty(names[1]).SetValue(target, words[2]);
                return null;
            }
            var command = types.Select(t => t.GetMethod(words[0].Replace("-", ""), PublicStatic)).FirstOrDefault(m => m != null)
                ?? throw new Exception($"The term '{words[0]}' is not recognized as the name of a cmdlet.");
            var arguments = command.GetParameters().Select(p =>
            {
                var i = Array.FindIndex(words, w => w.Equals("-" + p.Name, StringComparison.OrdinalIgnoreCase));
                if (i < 0)
                {
                    return p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null;
                }
                return i + 1 < words.Length && !words[i + 1].StartsWith("-") ? words[i + 1] : (object)true;
            });
            return command.Invoke(null, arguments.ToArray());
        }
    }
}
