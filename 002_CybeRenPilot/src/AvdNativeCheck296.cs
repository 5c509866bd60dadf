/*
 * Prepares the WebView2 native loader and checks that a WebView2 runtime can be found. Loader
 * forces the lazy setup once per process. Run calls it, asks for the installed runtime version and
 * writes a JSON result to output, returning 0 on success and 1 after any exception.
 */
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;

namespace CybeRen.Pilot;

internal static class AvdNativeCheck296
{
    /// <summary>
    /// The program is one file, so it carries the WebView2 loader of each process architecture and, before
    /// the first WebView2 call, writes the one it needs to the user's own folder and loads it from there.
    /// </summary>
    static readonly Lazy<string> loader = new(() =>
    {
        // The folder includes the product version, so each product version writes and uses its own
        // copy of the loader.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrameRixConnect", "WebView2Loader", ProductSetup.Version);
        var file = Path.Combine(folder, "WebView2Loader.dll");
        var data = ProductSetup.Resource("WebView2Loader." + RuntimeInformation.ProcessArchitecture);
        // The file is rewritten only when it is missing or its bytes differ from the embedded
        // resource for this process architecture.
        if (!File.Exists(file) || !File.ReadAllBytes(file).AsSpan().SequenceEqual(data)) { Directory.CreateDirectory(folder); File.WriteAllBytes(file, data); }
        // This has to run before any other WebView2 call, because the loader is located when it is
        // first needed.
        CoreWebView2Environment.SetLoaderDllFolderPath(folder);
        return folder;
    });
    /// <summary>
    /// Lazy's default thread-safe mode runs the setup once even with concurrent callers, and it
    /// caches an exception from the setup, so later calls rethrow it.
    /// </summary>
    public static void Loader() => _ = loader.Value;

    public static int Run(string output)
    {
        try
        {
            Loader();
            var version = CoreWebView2Environment
                .GetAvailableBrowserVersionString();
            if (string.IsNullOrWhiteSpace(version))
                { throw new IOException("WebView2 runtime version missing."); }
            // The parent directory of output is created first, so the result file can be written
            // even when its folder does not exist yet.
            var full = Path.GetFullPath(output);
            var folder = Path.GetDirectoryName(full)!;
            Directory.CreateDirectory(folder);
            File.WriteAllText(output,
                Wire.Serialize(new
                {
                    Passed = true,
                    ProductVersion = ProductSetup.Version,
                    WebView2RuntimeVersion = version,
                    NativeLoaderInvoked = true,
                    AdjacentLoaderPresent = File.Exists(
                        Path.Combine(AppContext.BaseDirectory,
                            "WebView2Loader.dll")),
                    NoBrowserProfileNetworkOrServiceChanges = true
                }));
            return 0;
        }
        catch (Exception error)
        {
            File.WriteAllText(output,
                Wire.Serialize(new
                {
                    Passed = false,
                    ExceptionType = error.GetType().Name,
                    HResult = error.HResult,
                    NoBrowserProfileNetworkOrServiceChanges = true
                }));
            return 1;
        }
    }
}
