namespace CybeRen.Pilot;
// What the .NET 6+ Windows Forms SDK generates; net48 needs it written out.
internal static class ApplicationConfiguration{public static void Initialize(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);}}
