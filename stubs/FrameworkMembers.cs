// Stand-in: members of newer .NET and Windows Forms that net48 and Mono lack, written as C# 14
// extension members so that the agent's own calls compile and run unchanged on net48 under Mono.
using System.Runtime.CompilerServices;

namespace System.Windows.Forms
{
    /// <summary>Stand-in for .NET's DPI modes; Mono's Windows Forms has none.</summary>
    internal enum HighDpiMode
    {
        SystemAware = 1,
    }
}

namespace System
{
    internal static class FrameworkMembers
    {
        private static readonly ConditionalWeakTable<Windows.Forms.TextBox, string> Placeholders = new();

        extension(Windows.Forms.Application)
        {
            /// <summary>Mono has no DPI modes, so nothing is changed and false is returned.</summary>
            public static bool SetHighDpiMode(Windows.Forms.HighDpiMode highDpiMode) => false;
        }

        extension(Windows.Forms.TextBox textBox)
        {
            /// <summary>Mono's TextBox draws no cue text; the value is only kept.</summary>
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(textBox, out var text) ? text : string.Empty;
                set { Placeholders.Remove(textBox); Placeholders.Add(textBox, value); }
            }
        }

        extension(Convert)
        {
            /// <summary>Uppercase hexadecimal, two digits a byte, as .NET gives it.</summary>
            public static string ToHexString(byte[] inArray) => BitConverter.ToString(inArray).Replace("-", string.Empty);
        }

        extension(Security.Cryptography.SHA256)
        {
            public static byte[] HashData(byte[] source)
            {
                using var sha256 = Security.Cryptography.SHA256.Create();
                return sha256.ComputeHash(source);
            }
        }

        extension(Environment)
        {
            /// <summary>The path of the running executable (under Mono, the program's .exe).</summary>
            public static string? ProcessPath => Reflection.Assembly.GetEntryAssembly()?.Location;

            /// <summary>Milliseconds since the machine started, on Environment.TickCount's clock, without its wrap.</summary>
            public static long TickCount64 => Diagnostics.Stopwatch.GetTimestamp() / (Diagnostics.Stopwatch.Frequency / 1000);
        }
    }
}
