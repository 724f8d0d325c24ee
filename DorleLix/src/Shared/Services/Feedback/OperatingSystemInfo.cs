using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace DorleLix.Modules.Shared.Services.Feedback
{
    /// <summary>
    /// Names the operating system on the machine the app is running on.
    /// </summary>
    public static class OperatingSystemInfo
    {
        // Where the registry says what Windows is, in the words the OS itself uses.
        private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        // The first Windows 11 build. The ProductName below can still read
        // "Windows 10" on a Windows 11 install, so the build decides which name
        // gets said, and the release decides what the name says once it has.
        private const int FirstWindows11Build = 22000;

        /// <summary>
        /// Example: name "Windows 11 Pro", release "23H2", version 10.0.22631 on X64 gives "Windows
        /// 11 Pro 23H2 (10.0.22631) x64".
        /// </summary>
        public static string Describe()
        {
            var v = Environment.OSVersion.Version;
            // Off Windows the registry gives nothing, so the runtime description names the OS and
            // no release is appended.
            var name = ProductName(v.Build)
                       ?? RuntimeInformation.OSDescription.Trim(); // keep non-Windows OSes named
            var release = ReadValue("DisplayVersion");
            var prefix = string.IsNullOrWhiteSpace(release) ? name : $"{name} {release}";
            // The version numbers come from the runtime, not the registry, so they appear even
            // when the registry read fails.
            return $"{prefix} ({v.Major}.{v.Minor}.{v.Build}) {Architecture()}";
        }

        // The operating system's CPU architecture.
        internal static string Architecture() => RuntimeInformation.OSArchitecture switch
        {
            System.Runtime.InteropServices.Architecture.X64 => "x64",
            System.Runtime.InteropServices.Architecture.X86 => "x86",
            System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
            System.Runtime.InteropServices.Architecture.Arm => "arm",
            var other => other.ToString().ToLowerInvariant()
        };

        // Pure: named here so the only part that touches the registry is the one reading it.
        internal static string NormalizeProductName(string productName, int build)
        {
            // Example: "Windows 10 Pro" at build 22631 becomes "Windows 11 Pro", while at build
            // 19045 it stays as read.
            if (build < FirstWindows11Build || !productName.StartsWith("Windows 10", StringComparison.OrdinalIgnoreCase))
            {
                return productName;
            }
            return string.Concat("Windows 11", productName.AsSpan("Windows 10".Length));
        }

        private static string? ProductName(int build)
        {
            var name = ReadValue("ProductName");
            return string.IsNullOrWhiteSpace(name) ? null : NormalizeProductName(name.Trim(), build);
        }

        [SupportedOSPlatform("windows")]
        private static string? ReadRegistry(string valueName)
        {
            using var key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey);
            // A missing key or a non-string value both give null.
            return key?.GetValue(valueName) as string;
        }

        // There is no registry off Windows to read, so this path answers null
        // and Describe() keeps the runtime string.
        private static string? ReadValue(string valueName)
        {
            // This check also satisfies the platform analyzer for ReadRegistry's windows-only
            // attribute.
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }
            // Any registry failure reads as an absent value, so it never stops a report from being
            // built.
            try
            {
                return ReadRegistry(valueName);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
