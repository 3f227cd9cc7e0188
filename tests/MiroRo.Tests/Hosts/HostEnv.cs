// Settings for the host stand-ins, set for managed code and for the native stand-ins alike.
using System;
using System.Runtime.InteropServices;

namespace MiroRo.Tests.Hosts
{
    /// <summary>
    /// .NET on Linux keeps its own copy of the environment, so a variable set through Environment is not seen by
    /// the native stand-ins (stubs/win32), which read theirs with getenv; both copies are set here.
    /// </summary>
    internal static class HostEnv
    {
        [DllImport("libc", EntryPoint = "setenv")]
        private static extern int NativeSet(string name, string value, int overwrite);

        [DllImport("libc", EntryPoint = "unsetenv")]
        private static extern int NativeUnset(string name);

        public static void Set(string name, string value)
        {
            Environment.SetEnvironmentVariable(name, value);
            if (value == null) NativeUnset(name);
            else NativeSet(name, value, 1);
        }
    }
}
