/*
 * Builds fixed paths to Windows executables, picking the folder that reaches the native system
 * directory from either a 32-bit or a 64-bit process.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Stratus.WindowsClient.Resources;

public static class WindowsPaths
    {
        /// <summary>
        /// Must stay first: the fields below call GetSysNativePath, which reads it during static
        /// initialisation.
        /// </summary>
        public static readonly string WindowsPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        public static readonly string SshPath = Path.Combine(GetSysNativePath(), "openssh", "ssh.exe");

        public static readonly string PowerShellPath = Path.Combine(GetSysNativePath(), 
            "WindowsPowerShell", "v1.0", "powershell.exe");

        public static string GetSysNativePath()
        {
            // Only a 32-bit process on 64-bit Windows uses sysnative, which gets past the
            // redirection of system32; every other case uses system32.
            return !(!Environment.Is64BitProcess && Environment.Is64BitOperatingSystem) ? 
                Path.Combine(WindowsPath, "system32") : 
                Path.Combine(WindowsPath, "sysnative");
        }
    }
