// Stand-in for System.Security.AccessControl.FileSecurity, FileSystemAccessRule, FileSystemRights and the
// System.IO.FileSystemAclExtensions the code calls, on a host whose files have Unix modes, not ACLs:
// a file's rules are its owner's access and, unless protected, the group's and others' bits it had;
// SetAccessControl writes them back as the file's mode (the owner's bits from the rules for the current user).
using System.Security.Principal;

namespace System.Security.AccessControl
{
    public enum FileSystemRights
    {
        FullControl = 0x1F01FF
    }

    public sealed class FileSystemAccessRule
    {
        public FileSystemAccessRule(string identity, FileSystemRights rights, AccessControlType type)
        {
            (Identity, Rights, Type) = (identity, rights, type);
        }

        public string Identity { get; }
        public FileSystemRights Rights { get; }
        public AccessControlType Type { get; }
    }

    public sealed class FileSecurity
    {
        private readonly List<FileSystemAccessRule> _rules = new();

        internal FileSecurity(UnixFileMode mode)
        {
            Mode = mode;
        }

        internal UnixFileMode Mode { get; private set; }

        public void SetAccessRuleProtection(bool isProtected, bool preserveInheritance)
        {
            if (isProtected && !preserveInheritance)
            {
                Mode &= ~(UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute |
                          UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute);
            }
        }

        public List<FileSystemAccessRule> GetAccessRules(bool includeExplicit, bool includeInherited, Type targetType) => _rules.ToList();

        public bool RemoveAccessRule(FileSystemAccessRule rule) => _rules.Remove(rule);

        public void AddAccessRule(FileSystemAccessRule rule) => _rules.Add(rule);

        internal UnixFileMode ModeToWrite()
        {
            using var current = WindowsIdentity.GetCurrent();
            var full = _rules.Any(r => r.Identity == current.Name && r.Type == AccessControlType.Allow && r.Rights == FileSystemRights.FullControl);
            var owner = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
            return full ? (Mode & ~owner) | owner : Mode;
        }
    }
}

namespace System.IO
{
    public static class FileSystemAclExtensions
    {
        public static Security.AccessControl.FileSecurity GetAccessControl(this FileInfo file) => new(File.GetUnixFileMode(file.FullName));

        public static void SetAccessControl(this FileInfo file, Security.AccessControl.FileSecurity security) =>
            File.SetUnixFileMode(file.FullName, security.ModeToWrite());
    }
}
