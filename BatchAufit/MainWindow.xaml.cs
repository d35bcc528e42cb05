/*
 * Scans a chosen folder tree for .scp and .raw images and marks those that already have Aufit
 * output files for the current suffix. It then runs Aufit.exe on the rest, one at a time. A scan
 * resets _count, _done and _fileToProcessList, and Start, Clean and the progress display all read
 * that shared state, so a scan must come first; Start and Clean return at once while the list is
 * null. Scanning and each Aufit run happen on worker threads but are awaited in turn, so the list
 * is never touched by two threads at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Diagnostics;

namespace BatchAufit
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Number of entries found by the last scan; it is the progress bar's maximum.
        /// </summary>
        private int _count;
        /// <summary>
        /// Entries marked done. Scans and successful runs raise it, and Clean lowers it.
        /// </summary>
        private int _done;
        /// <summary>
        /// Null until the first scan; each scan replaces it with a new list.
        /// </summary>
        private List<FileToProcess> _fileToProcessList;
        /// <summary>
        /// True while Start's loop runs; Stop clears it so the loop ends after the current file.
        /// </summary>
        private bool _run;

        public MainWindow()
        {
            InitializeComponent();
            // Set Title
            Version ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // Build date from the version's build (days) and revision (2-second units)
            DateTime buildDate = new DateTime(2000, 1, 1).Add(new TimeSpan(ver.Build, 0, 0, 0)).Add(TimeSpan.FromSeconds(ver.Revision * 2));
            // Set the Title
            this.Title = ("Aufit Build " + ver.Major + "." + ver.Minor + " - " + buildDate);

            // Restore the last root folder and time limit saved in user settings.
            tbRootDirName.Text = Properties.Settings.Default.RootDirName;
            tbMaxProcessTime.Text = Properties.Settings.Default.MaxProcessTime.ToString();
        }

        /// <summary>
        /// Scans only the files directly in di, not its subdirectories. It adds one entry per .scp
        /// file but at most one for .raw files, because the loop stops at the first .raw file it
        /// meets. It increments _count for every entry and _done for entries whose output already
        /// exists.
        /// </summary>
        void ProcessDir(DirectoryInfo di, string suffix)
        {
            foreach (FileInfo fi in di.GetFiles())
            {
                if (fi.Extension == ".scp" || fi.Extension == ".raw")
                {
                    string filename;
                    // A .scp file's outputs sit beside it under its own name. A .raw file's
                    // outputs are named after its directory's path, so D:\img\disk1\track.raw
                    // gives the base D:\img\disk1.raw.
                    if (fi.Extension == ".scp")
                        filename = (fi.FullName);
                    else
                        filename = (fi.Directory + ".raw");
                    FileToProcess ftp = new FileToProcess();
                    ftp.Name = fi.FullName;
                    // Any one of the three outputs is enough to count as done, so a run that wrote
                    // only some of them is still skipped.
                    if (File.Exists(filename + ".disk_view." + suffix + ".png") ||
                        File.Exists(filename + ".image." + suffix + ".stx") ||
                        File.Exists(filename + ".protections." + suffix + ".txt"))
                    {
                        ftp.Done = true;
                        _done++;
                    }
                    else
                        ftp.Done = false;
                    _count++;
                    _fileToProcessList.Add(ftp);
                    if (fi.Extension == ".raw")
                        break;
                }
            }
        }

        /// <summary>
        /// Walks the tree below sDir depth first, scanning each subdirectory's files on a worker
        /// thread before descending into it. If sDir holds aufit.ignore.txt and has subdirectories,
        /// it returns false before scanning any of them. The files of sDir itself were already
        /// scanned by the caller.
        /// </summary>
        async Task<bool> ProcessSubDir(string sDir)
        {
            foreach (string d in Directory.GetDirectories(sDir))
            {
                if (File.Exists(System.IO.Path.Combine(sDir, "aufit.ignore.txt")))
                    return false;
                // Read the suffix here on the UI thread, since WPF controls cannot be read from
                // the worker that runs ProcessDir.
                string suffix = tbSuffix.Text;
                DirectoryInfo di = new DirectoryInfo(d);
                // Each worker is awaited before the next starts, so list and counter updates never
                // overlap.
                await Task.Run(() =>
                {
                    ProcessDir(di, suffix);
                    return;
                });
                await ProcessSubDir(d);
            }
            return true;
        }

        /// <summary>
        /// Lets the user pick the root folder, saves it as the new default and rescans it at once.
        /// </summary>
        private async void RootDirectoryClicked(object sender, RoutedEventArgs e)
        {
            Ookii.Dialogs.Wpf.VistaFolderBrowserDialog ofd = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog();
            ofd.Description = "Please select a folder.";
            ofd.UseDescriptionForTitle = true; // This applies to the Vista style dialog only, not the old dialog.
            if ((bool)ofd.ShowDialog(this))
            {
                String selectedDir = ofd.SelectedPath;
                Properties.Settings.Default.RootDirName = selectedDir;
                Properties.Settings.Default.Save();
                tbRootDirName.Text = selectedDir;
                await ProcessDir(selectedDir);
            }
        }

        async Task ProcessDir(string selectedDir)
        {
            pbProgress.IsIndeterminate = true;
            // Start and Clean walk the list, which the scan's worker fills, so they wait for it.
            btStart.IsEnabled = btClean.IsEnabled = false;
            tbResult.Clear();
            _count = 0;
            _done = 0;
            _fileToProcessList = new List<FileToProcess>();
            DirectoryInfo di = new DirectoryInfo(selectedDir);
            // The root's files are scanned here because ProcessSubDir only scans the
            // subdirectories it enumerates.
            ProcessDir(di, tbSuffix.Text);
            await ProcessSubDir(selectedDir);
            tbTotal.Text = _count.ToString();
            tbDone.Text = _done.ToString();
            foreach (FileToProcess ftp in _fileToProcessList)
            {
                tbResult.AppendText((ftp.Done ? "Done - " : "ToDo - ") + ftp.Name + "\n");
            }
            tbResult.ScrollToEnd();
            pbProgress.IsIndeterminate = false;
            pbProgress.Minimum = 0;
            pbProgress.Maximum = _count;
            pbProgress.Value = _done;
            btStart.IsEnabled = btClean.IsEnabled = true;
        }

        /// <summary>
        /// Rescans the saved root. It does nothing if no folder was saved or the folder no longer
        /// exists.
        /// </summary>
        async private void ReloadClicked(object sender, RoutedEventArgs e)
        {
            if (!Directory.Exists(Properties.Settings.Default.RootDirName))
                return;
            await ProcessDir(Properties.Settings.Default.RootDirName);
        }

        /// <summary>
        /// Runs Aufit.exe from the application's base directory and blocks until it exits, so
        /// callers run it through Task.Run. It returns the exit code, start and exit times, and CPU
        /// time of that run.
        /// </summary>
        ProcessInfo StartAufitAndWait(string arguments)
        {
            Process process = new Process();
            ProcessInfo processInfo;
            process.StartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "\\Aufit.exe";
            process.StartInfo.Arguments = arguments;
            process.Start();
            int maxTimeout = Properties.Settings.Default.MaxProcessTime;
            // -1 stays as it is because WaitForExit(-1) waits without limit. Any other value is
            // seconds, so 30 becomes 30000 ms.
            if (maxTimeout != -1)
                maxTimeout *= 1000; // sec to ms
            if (!process.WaitForExit(maxTimeout))
            {
                // After a timeout the process is killed and waited on again, so its exit code and
                // times can be read below.
                process.Kill();
                process.WaitForExit();
            }
            processInfo.exitCode = process.ExitCode;
            processInfo.exitTime = process.ExitTime;
            processInfo.startTime = process.StartTime;
            processInfo.processorTime = process.TotalProcessorTime;
            process.Dispose();
            return processInfo;
        }

        /// <summary>
        /// Wraps the value in double quotes using Windows command-line escaping. Backslashes before
        /// a quote are doubled and the quote is escaped, and trailing backslashes are doubled so
        /// they don't escape the closing quote. For example a"b becomes "a\"b", C:\dir\ becomes
        /// "C:\dir\\", and null gives "".
        /// </summary>
        static string QuoteArgument(string value)
        {
            string escaped = Regex.Replace(value ?? "", @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }

        async private void btStartClicked(object sender, RoutedEventArgs e)
        {
            if (_fileToProcessList == null)
                return;
            _run = true;
            // Shared options for every run; each file's path is appended in quotes per run below.
            string arguments ="-suffix "+ QuoteArgument(tbSuffix.Text) + " -scale " + QuoteArgument(tbScale.Text) + " ";
            if (cbDiskView.IsChecked == true)
                arguments += "-disk ";
            if (cbProt.IsChecked == true)
                arguments += "-protections ";
            if (cbSave.IsChecked == true)
                arguments += "-save stx ";
            pbProgress.IsIndeterminate = false;
            pbProgress.Minimum = 0;
            pbProgress.Maximum = _count;
            pbProgress.Value = _done;
            int processed = 0, succeed = 0, failed = 0;
            TimeSpan elapsed = new TimeSpan(0);
            TimeSpan cpu = new TimeSpan(0);
            TimeSpan maxElapsed = new TimeSpan();
            foreach (FileToProcess ftp in _fileToProcessList)
            {
                if (ftp.Done == false)
                {
                    tbResult.AppendText("Processing " + ftp.Name + "\n");
                    string full = arguments + "\"" + ftp.Name + "\"";
                    // The argument string is built on the UI thread, so the worker reads no
                    // controls.
                    ProcessInfo pi = await Task.Run(() => StartAufitAndWait(full));
                    processed++;
                    cpu += pi.processorTime;
                    TimeSpan elapsedPerImage = pi.exitTime - pi.startTime;
                    // Only successful runs add to elapsed and the maximum, so the average below
                    // covers successes only, while CPU time sums all runs.
                    if (pi.exitCode == 0)
                    {
                        if (elapsedPerImage > maxElapsed)
                            maxElapsed = elapsedPerImage;
                        elapsed += elapsedPerImage;
                        tbResult.AppendText("   Succeed - ");
                        ftp.Done = true;
                        _done++;
                        tbDone.Text = _done.ToString();
                        pbProgress.Value = _done;
                        succeed++;
                    }
                    else
                    {
                        tbResult.AppendText("   Failed=" + pi.exitCode.ToString() + " - ");
                        failed++;
                    }
                    tbResult.AppendText(" Started at " + pi.startTime);
                    tbResult.AppendText(String.Format(" - Time elapsed={0:F2}s CPU={1:F2}s\n", elapsedPerImage.TotalSeconds, pi.processorTime.TotalSeconds));
                    tbResult.ScrollToEnd();
                }
                // Checked after each entry, so a Stop takes effect once the current Aufit run
                // ends; the running process is not killed.
                if (_run == false)
                    break;
            }
            tbResult.AppendText(String.Format("***** {0} images processed - ({1} succeeded, {2} failed) *****\n", processed, succeed, failed));
            // When no run succeeded, the average is 0 divided by 0 and prints as NaN.
            tbResult.AppendText(String.Format("      Time elapsed = {0:F2}s (Max={1:F2}s Avg={2:F2}s) - CPU = {3:F2}s\n",
                elapsed.TotalSeconds, maxElapsed.TotalSeconds, elapsed.TotalSeconds / succeed, cpu.TotalSeconds));
            _run = false;
        }

        private void btStopClicked(object sender, RoutedEventArgs e)
        {
            if (_run == false)
                return;
            _run = false;
            tbResult.AppendText("   Stop Requested - Waiting for Aufit to finish\n");
            tbResult.ScrollToEnd();
        }

        private void btCleanClick(object sender, RoutedEventArgs e)
        {
            if (_fileToProcessList == null)
                return;
            String filename;
            foreach (FileToProcess ftp in _fileToProcessList)
            {
                if (ftp.Done == true)
                {
                    FileInfo fi = new FileInfo(ftp.Name);
                    if (fi.Extension == ".raw")
                        filename = fi.DirectoryName + ".raw";
                    else
                        filename = ftp.Name;
                    tbResult.AppendText("Cleaned " + filename);
                    tbResult.AppendText("\n");
                    File.Delete(filename + @".disk_view." + tbSuffix.Text + ".png");
                    File.Delete(filename + @".image." + tbSuffix.Text + ".stx");
                    File.Delete(filename + @".protections." + tbSuffix.Text + ".txt");
                    ftp.Done = false;
                    _done--;
                    tbDone.Text = _done.ToString();
                }
                tbResult.ScrollToEnd();
            }
        }

        private void btExitClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Saves the whole log text as shown, with the dialog starting in the root folder.
        /// </summary>
        private void SaveLogClicked(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.InitialDirectory = Properties.Settings.Default.RootDirName;
            saveFileDialog.RestoreDirectory = true;
            saveFileDialog.Filter = "Log file|*.txt|All Files|*.*";
            if (saveFileDialog.ShowDialog() == true)
                File.WriteAllText(saveFileDialog.FileName, tbResult.Text);
        }

        private void MaxProcessTimeChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire while the window is still being built, before this field is
            // set.
            if (tbMaxProcessTime == null)
                return;
            if (tbMaxProcessTime.Text == "")
                return;
            // Text that is not an integer is ignored, keeping the last saved limit; -1 means no
            // limit in StartAufitAndWait.
            try
            {
                Properties.Settings.Default.MaxProcessTime = int.Parse(tbMaxProcessTime.Text);
                Properties.Settings.Default.Save();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true only when the app is network-deployed through ClickOnce and an update is
        /// available. When showMessage is set, the user must also confirm with OK. Each failure of
        /// the check is shown in a message box and returns false. The not-ClickOnce message appears
        /// even when showMessage is false.
        /// </summary>
        private bool checkForUpdate(bool showMessage)
        {
            bool result = false;
            System.Deployment.Application.UpdateCheckInfo info = null;
            if (System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed)
            {
                System.Deployment.Application.ApplicationDeployment ad = System.Deployment.Application.ApplicationDeployment.CurrentDeployment;
                try
                {
                    info = ad.CheckForDetailedUpdate();
                }
                catch (System.Deployment.Application.DeploymentDownloadException dde)
                {
                    System.Windows.MessageBox.Show("A new version of the application cannot be downloaded at this time. \n\nPlease check your network connection, or try again later. Error: " + dde.Message);
                    return false;
                }
                catch (System.Deployment.Application.InvalidDeploymentException ide)
                {
                    System.Windows.MessageBox.Show("Cannot check for a new version of the application. The ClickOnce deployment is corrupt. Please redeploy the application and try again. Error: " + ide.Message);
                    return false;
                }
                catch (InvalidOperationException ioe)
                {
                    System.Windows.MessageBox.Show("This application cannot be updated. It is likely not a ClickOnce application. Error: " + ioe.Message);
                    return false;
                }
                if (info.UpdateAvailable)
                {
                    result = true;
                    if (showMessage && System.Windows.MessageBox.Show("An update is available. Would you like to update the application now?", "Update Available", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.OK) != MessageBoxResult.OK)
                        result = false;
                }
                else if (showMessage)
                {
                    System.Windows.MessageBox.Show("No Update Available at this time");
                }
            }
            else
            {
                System.Windows.MessageBox.Show("This application is not a ClickOnce application");
            }
            return result;
        }

        /// <summary>
        /// Applies the update, then starts the updated application and shuts this one down. It is
        /// called only after checkForUpdate returns true, which requires a network deployment, so
        /// CurrentDeployment is available.
        /// </summary>
        private void InstallUpdate()
        {
            System.Deployment.Application.ApplicationDeployment ad = System.Deployment.Application.ApplicationDeployment.CurrentDeployment;
            try
            {
                ad.Update();
                System.Windows.MessageBox.Show("The application has been updated and will be restarted");
                System.Diagnostics.Process.Start(System.Deployment.Application.ApplicationDeployment.CurrentDeployment.UpdatedApplicationFullName);
                System.Windows.Application.Current.Shutdown();
            }
            catch (System.Deployment.Application.DeploymentDownloadException dde)
            {
                System.Windows.MessageBox.Show("Cannot install the latest version of the application. \n\nPlease check your network connection, or try again later. Error: " + dde);
            }
        }

        private void updateClicked(object sender, RoutedEventArgs e)
        {
            if (checkForUpdate(true))
                InstallUpdate();
        }

    }
}
