// Stand-in for System.DirectoryServices.AccountManagement, which works on Windows only: only the members that
// this back end calls. Both contexts read this machine's accounts through the name service (getent), which also
// serves a directory that the machine is joined to; Save adds members with gpasswd.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine,
        Domain
    }

    /// <summary>
    /// The store that principals are looked up in
    /// </summary>
    public class PrincipalContext
    {
        public PrincipalContext(ContextType contextType)
        {
            ContextType = contextType;
        }

        public ContextType ContextType { get; }
    }

    /// <summary>
    /// A user or group account: the fields of its getent line
    /// </summary>
    public abstract class Principal
    {
        protected string[] Fields { get; private set; }

        protected static T Find<T>(string database, string name) where T : Principal, new()
        {
            var line = Run("getent", $"{database} {name}");
            return line.Length == 0 ? null : new T { Fields = line.Trim().Split(':') };
        }

        protected static string Run(string fileName, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode == 0 ? output : "";
            }
        }

        public override string ToString() => Fields[0];
    }

    /// <summary>
    /// A user account (name:password:uid:gid:...)
    /// </summary>
    public class UserPrincipal : Principal
    {
        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue) => Find<UserPrincipal>("passwd", identityValue);

        public bool IsMemberOf(GroupPrincipal group) => group.Has(this) || Fields[3] == group.Id;
    }

    /// <summary>
    /// A group account (name:password:gid:members)
    /// </summary>
    public class GroupPrincipal : Principal
    {
        public List<Principal> Members { get; } = new List<Principal>();

        internal string Id => Fields[2];

        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue) => Find<GroupPrincipal>("group", identityValue);

        internal bool Has(Principal member) => Fields[3].Split(',').Contains(member.ToString());

        public void Save() => Members.ForEach(m => Run("gpasswd", $"-a {m} {this}"));
    }
}
