using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace FendeTro.Tests;

/// <summary>
/// Before any test: the app's local folder goes to a fresh temporary folder (through
/// XDG_DATA_HOME, which LocalApplicationData follows here), web requests go to a closed port
/// on this machine so no test reaches the internet (those to a test's own server on this machine
/// go straight to it), and Windows' winsqlite3 is this machine's SQLite library.
/// </summary>
internal static class TestMachine
{
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "FendeTro.Tests." + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Prepare()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        Environment.SetEnvironmentVariable("HTTPS_PROXY", "http://127.0.0.1:9");
        Environment.SetEnvironmentVariable("HTTP_PROXY", "http://127.0.0.1:9");
        Environment.SetEnvironmentVariable("NO_PROXY", "127.0.0.1");
        NativeLibrary.SetDllImportResolver(typeof(FendeTro.Services.GeminiModelStore).Assembly, (name, assembly, path) =>
            name == "winsqlite3.dll" ? NativeLibrary.Load("libsqlite3.so.0") : IntPtr.Zero);
        // WinRT's half-built module object (no COM off Windows) throws again in its finalizer; only that is let pass.
        ExceptionHandling.SetUnhandledExceptionHandler(ex =>
            ex is DllNotFoundException && ex.Message.Contains("api-ms-win-core-com-l1-1-0.dll"));
    }
}
