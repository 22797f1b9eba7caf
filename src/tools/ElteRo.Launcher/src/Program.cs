/*
 * Picks the launcher's mode from the command line, matching flags case-insensitively.
 * --verify-update downloads and validates the manifest and lets any error end the process. The two
 * render flags draw the launcher or settings form into the PNG path given as the second argument.
 * Any other arguments start the interactive launcher.
 */
namespace ElteRo.Launcher;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if (args.Length == 1 && string.Equals(args[0], "--verify-update", StringComparison.OrdinalIgnoreCase))
        {
            using var updater = new UpdaterService(AppContext.BaseDirectory);
            updater.GetManifestAsync(CancellationToken.None).GetAwaiter().GetResult();
        }
        else if (args.Length == 2 && string.Equals(args[0], "--render-preview", StringComparison.OrdinalIgnoreCase))
        {
            using var form = new LauncherForm(false);
            // Show and DoEvents create and lay out the controls before DrawToBitmap, and the
            // output folder is created if needed.
            form.Show(); Application.DoEvents();
            using var bitmap = new Bitmap(form.Width, form.Height);
            form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[1]))!);
            bitmap.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
            form.Close();
        }
        else if (args.Length == 2 && string.Equals(args[0], "--render-settings-preview", StringComparison.OrdinalIgnoreCase))
        {
            using var form = new LauncherSettingsForm(AppContext.BaseDirectory);
            form.Show(); Application.DoEvents();
            using var bitmap = new Bitmap(form.Width, form.Height);
            form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[1]))!);
            bitmap.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
            form.Close();
        }
        else Application.Run(new LauncherForm(true));
    }
}
