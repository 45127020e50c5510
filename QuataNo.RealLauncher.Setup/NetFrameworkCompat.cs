// Members the given code calls that .NET 5+ has and Mono's .NET Framework 4.8 assemblies lack.
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;

namespace System.Runtime.CompilerServices
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal static class IsExternalInit
    {
    }
}

namespace System
{
    internal static class NetFrameworkCompat
    {
        extension(Environment)
        {
            /// <summary>
            /// The entry assembly's own file: under Mono the process is the mono binary, but the
            /// program copies and restarts itself. Hosted by another program, it is this assembly.
            /// </summary>
            public static string? ProcessPath =>
                (Assembly.GetEntryAssembly() ?? typeof(NetFrameworkCompat).Assembly).Location;
        }

        public static void ReadExactly(this Stream stream, byte[] buffer)
        {
            var offset = 0;
            while (offset < buffer.Length)
            {
                var read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read == 0) throw new EndOfStreamException();
                offset += read;
            }
        }

        public static void Kill(this Process process, bool entireProcessTree) => process.Kill();
    }
}
