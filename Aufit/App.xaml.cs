using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GlobalPackage;
using KFReaderPackage;
using PastiPackage;
using SCPReaderPackage;

namespace Aufit
{
    /// <summary>
    /// With no argument the program opens its window. With the arguments the batch program passes,
    /// e.g. -suffix "v2" -scale "0.5" -disk -protections -save stx "D:\img\game.scp", it reads the
    /// image, writes the outputs asked for without showing a window and ends with exit code 0 when
    /// all went well.
    /// </summary>
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            if (e.Args.Length == 0)
            {
                new MainWindow().Show();
                return;
            }

            // No window is shown, so only Shutdown may end the run.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            int code = 1;
            try
            {
                if (await runBatch(e.Args))
                    code = 0;
            }
            catch (Exception)
            {
                // Any failure leaves the exit code at 1.
            }
            // The generated Main returns nothing, so the process takes its exit code from here.
            Environment.ExitCode = code;
            Shutdown(code);
        }

        /// <summary>
        /// Returns true when the image was read and every output asked for was written.
        /// </summary>
        static async Task<bool> runBatch(string[] args)
        {
            string suffix = "";
            string scale = "";
            bool disk = false;
            bool protections = false;
            bool stx = false;
            // The image path comes last.
            string path = args[args.Length - 1];

            for (int i = 0; i < args.Length - 1; i++)
            {
                switch (args[i])
                {
                    case "-suffix":
                        suffix = args[++i];
                        break;
                    case "-scale":
                        scale = args[++i];
                        break;
                    case "-disk":
                        disk = true;
                        break;
                    case "-protections":
                        protections = true;
                        break;
                    case "-save":
                        if (args[++i] != "stx")
                            return false;
                        stx = true;
                        break;
                    default:
                        return false;
                }
            }

            if (!File.Exists(path))
                return false;

            Global.resetDisk();
            TextBox infoBox = new TextBox();
            string baseName;
            string title;

            switch (Path.GetExtension(path))
            {
                case ".scp":
                    if (!await SCPReader.readScpAsync(path, infoBox))
                        return false;
                    baseName = path;
                    title = Path.GetFileNameWithoutExtension(path);
                    break;
                case ".raw":
                    // A stream file stands for its folder, which holds one file per track and side.
                    string dir = Path.GetDirectoryName(Path.GetFullPath(path));
                    if (!await readStreamFolder(dir, Path.GetFileName(path)))
                        return false;
                    baseName = dir + ".raw";
                    title = new DirectoryInfo(dir).Name;
                    break;
                default:
                    return false;
            }

            if (disk && !await writeDiskView(baseName + ".disk_view." + suffix + ".png", title, scale))
                return false;

            if (protections)
                File.WriteAllText(baseName + ".protections." + suffix + ".txt", await checkProtectionAsync());

            if (stx && !new PastiWriter(null).writePasti(baseName + ".image." + suffix + ".stx", false))
                return false;

            return true;
        }

        /// <summary>
        /// Reads the stream files of the folder as the window does; true when at least one track
        /// was read.
        /// </summary>
        static async Task<bool> readStreamFolder(string dir, string fileName)
        {
            // Stream files are named root + two-digit track + "." + side + ".raw".
            string root = fileName.Remove(fileName.Length - 8, 8);
            bool anyRead = false;

            for (int s = 0; s < 2; s++)
            {
                for (int t = 0; t < 84; t++)
                {
                    string file = string.Format("{0}\\{1}{2:D2}.{3}.raw", dir, root, t, s);
                    if (await ProcessStream.readStreamTrackAsync(file, t, s))
                        anyRead = true;
                }
            }
            return anyRead;
        }

        /// <summary>
        /// Draws the disk layout in a window that is never shown and saves its content as a PNG,
        /// scaled by the scale given (1 when empty).
        /// </summary>
        static async Task<bool> writeDiskView(string fileName, string title, string scale)
        {
            double factor = (scale == "") ? 1 : double.Parse(scale, CultureInfo.InvariantCulture);

            DiskWindow diskWindow = new DiskWindow();
            await diskWindow.drawDiskLayout(title);

            // The window is not shown, so its content is laid out here.
            FrameworkElement content = (FrameworkElement)diskWindow.Content;
            content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            content.Arrange(new Rect(content.DesiredSize));
            content.UpdateLayout();

            // A resolution of 96 dpi renders one pixel a unit, so 96 * factor scales the picture.
            RenderTargetBitmap bitmap = new RenderTargetBitmap(
                (int)Math.Round(content.ActualWidth * factor), (int)Math.Round(content.ActualHeight * factor),
                96 * factor, 96 * factor, PixelFormats.Pbgra32);
            bitmap.Render(content);

            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream file = File.Create(fileName))
                encoder.Save(file);
            return true;
        }

        /// <summary>
        /// Decodes revolution 1 of every track and gathers the protection report of all of them,
        /// side 0 first, as the window's Protections button does.
        /// </summary>
        static async Task<string> checkProtectionAsync()
        {
            StringBuilder report = new StringBuilder();
            for (int s = 0; s < 2; s++)
            {
                for (int t = 0; t < 84; t++)
                {
                    await DiskWindow.decodeAndReadAsync(t, s, 1);
                    report.Append(Protections.protectionReport(t, s));
                }
            }
            return report.ToString();
        }
    }
}
