namespace CybeRen.Pilot;
// What the .NET 6+ Windows Forms SDK generates; net48 needs it written out. Its SystemAware DPI mode comes from app.manifest.
internal static class ApplicationConfiguration{public static void Initialize(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);}}
