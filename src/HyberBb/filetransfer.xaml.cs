/*
 * Drives a WPF tab that offloads files from a serial-connected instrument into a local folder,
 * deletes files on the instrument, and browses the local destination folder. Listing, offloading
 * and deleting each claim the serialLineFree flag, disable the other main-window tabs and confirm
 * the instrument prompt through getPrompt. They then hand the long serial work to a background
 * task and marshal UI changes back through the Dispatcher before freeing the flag and re-enabling
 * the tabs. The instrument listing is kept in files, which is both the ListView source and the
 * lookup that turns selected rows into names and sizes. items plays the same role for the local
 * folder, and updateDir is the only place that fills that list and remembers the folder for the
 * next launch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing;
using SequoiaComms;
using static SequoiaComms.SQComms;
using static SequoiaComms.WakeFromSleep;
using static HyberBb.MainWindow;
using System.Timers;

namespace HyberBb
{
    /// <summary>
    /// Interaction logic for FileTransfer.xaml
    /// </summary>
    public partial class FileTransfer : UserControl
    {
        /// <summary>
        /// Raised by OnPropertyChanged whenever serialLineFree changes; listeners on this control
        /// (its own DataContext) are told to refresh.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Instrument file listing filled by SQComms.getFileNames; Offload and Delete map selected
        /// ListView rows back into it by index, so it must stay the ItemsSource of Files_ListView
        /// while a selection is used.
        /// </summary>
        List<FileStats> files;
        /// <summary>
        /// Entries of the local folder currently shown, directories first and then files, in the
        /// same order as Files_Local so SelectedIndex can index it directly.
        /// </summary>
        List<FileStats> items;
        /// <summary>
        /// Prompt text passed to every prompt check, instrument search and the wake dialog.
        /// </summary>
        string[] prompt = new string[] { "Hyper-bb:>" };
        /// <summary>
        /// Replies passed alongside the prompt to SQComms.checkForPrompt and SearchForInstrument.
        /// </summary>
        string[] sleep = new string[] { "zzz", "Instrument is not in External Interface Mode" };
        /// <summary>
        /// Folder the local list shows; it may hold a path that no longer exists, which updateDir
        /// shows with the missing-folder message.
        /// </summary>
        string currentDir;
        /// <summary>
        /// Ticks every 50 ms on a thread-pool thread, which is why Spin goes through the
        /// Dispatcher.
        /// </summary>
        System.Timers.Timer SpinTimer; // For the rotating logo
        /// <summary>
        /// Set by cancelTransfer_Click and read by the offload loop after each GetFile returns;
        /// reset to false at the start and end of each offload.
        /// </summary>
        bool Cancel; // For cancelling offload or delete

        /// <summary>
        /// Backing field for serialLineFree; true when no listing, offload or delete owns the
        /// serial port.
        /// </summary>
        bool _serialLineFree;
        // Held while serialLineFree is tested and claimed, so two threads cannot both claim it.
        readonly object serialLineLock = new object();
        /// <summary>
        /// Setting it, even to its current value, raises PropertyChanged, so bindings on this
        /// control track whether the line is busy.
        /// </summary>
        public bool serialLineFree
        {
            get
            {
                return _serialLineFree;
            }
            set
            {
                _serialLineFree = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Created anew for each offload and kept so the Cancel button can reach the transfer in
        /// progress; null until the first offload starts.
        /// </summary>
        YModem YM;
        /// <summary>
        /// Text such as "3 file(s) found" built by the numFiles callback and reused by the
        /// selection label.
        /// </summary>
        string numFilesFound;
        /// <summary>
        /// Shell call used by updateDir to fetch each entry's small icon and type name in one
        /// request.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);
        /// <summary>
        /// Releases the icon handle that SHGetFileInfo returns once its image has been copied.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr hIcon);
        /// <summary>
        /// Managed layout of the shell file-info structure; the two fixed-length strings are
        /// marshalled as inline character buffers of 260 and 80 characters.
        /// </summary>
        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            public IntPtr iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        /// <summary>
        /// Starts with Offload and Delete disabled because nothing on the instrument is selected
        /// yet, and shows the last remembered folder if it still exists, else the user's documents
        /// folder.
        /// </summary>
        public FileTransfer()
        {
            InitializeComponent();
            DataContext = this;

            cancelTransfer.Visibility = Visibility.Hidden;
            Offload.IsEnabled = false;
            OffloadIcon.Opacity = 0.5;
            Delete_Button.IsEnabled = false;
            DeleteIcon.Opacity = 0.5;
            serialLineFree = true;
            // The timer is only wired here; RefreshInstrFiles starts and stops it.
            SpinTimer = new System.Timers.Timer(50);
            SpinTimer.Elapsed += Spin;

            string defaultDir = Properties.Settings.Default.DefaultDir;

            if (!string.IsNullOrEmpty(defaultDir) && Directory.Exists(defaultDir))
            {
                updateDir(defaultDir);
            }
            else
            {
                // If the documents folder cannot be resolved or listed, the control is left with
                // an empty local list instead of failing to load.
                try
                {
                    updateDir(Environment.GetFolderPath(System.Environment.SpecialFolder.Personal));
                }
                catch
                {
                    return;
                }
            }
        }
        /// <summary>
        /// Each time the tab becomes visible the instrument listing is refreshed on a background
        /// task; if the line is busy the refresh returns at once.
        /// </summary>
        void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                RefreshInstrFilesInBackground();
            }
        }
        private void WindowClosing(object sender, EventArgs e)
        {
            
        }
        /// <summary>
        /// A null property name in PropertyChangedEventArgs tells WPF that all properties may have
        /// changed.
        /// </summary>
        protected void OnPropertyChanged()
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(null));
            }
        }
        /// <summary>
        /// Shows dir in the local list. A missing folder clears the list and shows a message but
        /// still becomes currentDir. A folder that cannot be written keeps the previous folder, and
        /// a readable one is listed and saved as the default.
        /// </summary>
        void updateDir(string dir)
        {
            if (!Directory.Exists(dir))
            {
                // An empty string as ItemsSource enumerates no characters, so the list shows
                // nothing.
                Files_Local.ItemsSource = "";
                noDirMessage.Visibility = Visibility.Visible;
                currentDir = dir;
                
                currentDirText.Text = currentDir;
                currentDirText.ToolTip = currentDir;
                return;
            }
            noDirMessage.Visibility = Visibility.Hidden;
            // Folders that cannot be written are refused because offloaded files are written into
            // currentDir.
            if (!CheckFolderPermission(dir))
            {
                MessageBox.Show("You do not have access to this folder or the folder is write protected.","Unauthorized Access", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                // Re-shows the previous folder. Before any folder has been shown currentDir is
                // null, Directory.Exists returns false for it, and the missing-folder view
                // appears.
                updateDir(currentDir);
                return;
            }
            currentDir = dir;
            currentDirText.Text = currentDir;
            currentDirText.ToolTip = currentDir;
            SHFILEINFO shfi = new SHFILEINFO();
            const uint SHGFI_ICON = 0x000000100;     // get icon
            const uint SHGFI_SMALLICON = 0x000000001;     // get small icon
            const uint SHGFI_TYPENAME = 0x000000400;     // get type name

            items = new List<FileStats>();

            //finding and getting file types and icons
            string[] fileArray = Directory.GetFiles(dir);
            // Directories are copied in first so folders sort above files; double-clicking relies
            // on the same order in items.
            string[] directoryArray = Directory.GetDirectories(dir);
            string[] allFiles = new string[fileArray.Length + directoryArray.Length];
            directoryArray.CopyTo(allFiles, 0);
            fileArray.CopyTo(allFiles, directoryArray.Length);

            for (int i = 0; i < allFiles.Length; i++)
            {
               // One shell call per entry fills shfi with the small icon handle and the type name;
               // the struct is reused across the loop, so each pass overwrites the last.
               SHGetFileInfo(allFiles[i], 0, ref shfi, (uint)Marshal.SizeOf(shfi), SHGFI_ICON | SHGFI_SMALLICON | SHGFI_TYPENAME);
               System.Windows.Media.ImageSource imageSource = null;

                // A failed icon conversion leaves imageSource null and the entry is still listed
                // without an icon.
                try
                {
                    imageSource = Imaging.CreateBitmapSourceFromHIcon(Icon.FromHandle(shfi.hIcon).Handle,
                                                              Int32Rect.Empty,
                                                              System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                }
                catch { }
                // The icon belongs to the caller once copied, so it is destroyed here.
                DestroyIcon(shfi.hIcon);
                // Cleared so a stale handle is not kept in the reused struct.
                shfi.hIcon = IntPtr.Zero;

                string filename = Path.GetFileName(allFiles[i]);
                items.Add(new FileStats
                {
                    Name = filename,
                    icon = imageSource,
                    Type = shfi.szTypeName
                });
            }

            Files_Local.ItemsSource = items;
            // The folder is saved only after it was listed successfully, so the constructor
            // restores a readable folder next time.
            Properties.Settings.Default.DefaultDir = dir;
            Properties.Settings.Default.Save();
        }
        /// <summary>
        /// Runs the refresh on a task so the serial search and the spinner fades do not block the
        /// UI thread.
        /// </summary>
        void RefreshInstrFilesInBackground()
        {
            Task.Factory.StartNew(() => RefreshInstrFiles());
        }
        /// <summary>
        /// Lists the instrument's files while the spinner turns. The line is claimed under
        /// serialLineLock, so a second refresh or an offload started meanwhile returns at once, and
        /// it is freed at the end only if this call claimed it.
        /// </summary>
        void RefreshInstrFiles()
        {
            lock (serialLineLock)
            {
                if (!serialLineFree)
                    return;
                serialLineFree = false;
            }
            // The main window and its tabs belong to the UI thread, so they are reached through
            // Dispatcher.Invoke from this background task.
            this.Dispatcher.Invoke(() =>
            {
                MainWindow mw = (MainWindow)Window.GetWindow(this);
                mw.CollectDataTab.IsEnabled = false;
                mw.TerminalTab.IsEnabled = false;
                mw.CalibrationTab.IsEnabled = false;
                mw.SettingsTab.IsEnabled = false;
            });
            this.Dispatcher.Invoke(() =>
            {
                Offload.IsEnabled = false;
                OffloadIcon.Opacity = 0.5;
                Delete_Button.IsEnabled = false;
                DeleteIcon.Opacity = 0.5;
                // The old listing is cleared and NotFound reset to fully transparent so getPrompt
                // can fade it in from 0 if the instrument is missing.
                Files_ListView.ItemsSource = null;
                NotFound.Opacity = 0;
                NotFound.Visibility = Visibility.Hidden;

                Spinner.Visibility = Visibility.Visible; // Show the spinner
                SpinTimer.Start(); // Start loading animation
            });

            // Replaces the shared SQComms callback each refresh so counts reported during this
            // listing update this tab's label; it always runs on the UI thread through the
            // Dispatcher.
            SQComms.numFiles = delegate (int num)
            {
                Dispatcher.Invoke(() =>
                {
                    numFilesFound = num + " file(s) found";
                    NumSelected_Label.Content = numFilesFound;
                });
            };
            
            // Passing true lets getPrompt rescan the ports when the current port does not answer;
            // on failure getPrompt has already cleared the list and shown NotFound.
            if (getPrompt(true))
            {
                this.Dispatcher.Invoke(() =>
                {
                    // Placeholder shown until the numFiles callback reports a count.
                    NumSelected_Label.Content = "0 file(s) found";
                    
                });

                // files is passed by ref and becomes the new listing that Offload and Delete index
                // into.
                if (SQComms.getFileNames(port, ref files))
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        Files_ListView.ItemsSource = files;
                        // The "; 0 Selected" suffix matches the format
                        // Files_ListView_SelectionChanged writes.
                        NumSelected_Label.Content = numFilesFound + "; 0 Selected";
                    });
                }
                else
                {
                    // A failed listing is handled by calling the whole refresh again rather than
                    // returning. The line is freed first so the call can claim it, and that call
                    // does the closing steps below.
                    serialLineFree = true;
                    // On return from the inner call this frame must not repeat the fade or
                    // re-enable the tabs, hence the return below.
                    RefreshInstrFiles();
                    return;
                }
            }
            
            // Reached both when the listing succeeded and when no instrument answered; in every
            // case the spinner stops, the line is freed and the tabs come back.
            fadeOutSpinner();
            SpinTimer.Stop();
            serialLineFree = true;
            this.Dispatcher.Invoke(() =>
            {
                MainWindow mw = (MainWindow)Window.GetWindow(this);
                mw.CollectDataTab.IsEnabled = true;
                mw.TerminalTab.IsEnabled = true;
                mw.CalibrationTab.IsEnabled = true;
                mw.SettingsTab.IsEnabled = true;
            });
        }
        /// <summary>
        /// 95 steps of 3 ms take opacity from 1 to about 0.05 and the size from 125 to 30 before it
        /// is hidden, then restored to full size and opacity for the next refresh.
        /// </summary>
        void fadeOutSpinner() // Fades and shrinks the spinner, then hides it and restores its size.
        {
            for (int i = 0; i < 95; i ++)
            {
                this.Dispatcher.Invoke(() =>
                {
                    Spinner.Opacity -= 0.01;
                    Spinner.Height += -1;
                    Spinner.Width += -1;
                });
                System.Threading.Thread.Sleep(3);
            }
            this.Dispatcher.Invoke(() =>
            {
                Spinner.Visibility = Visibility.Hidden;
                Spinner.Opacity = 1;
                Spinner.Height = 125;
                Spinner.Width = 125;
            });
            
        }
        /// <summary>
        /// Returns true when the instrument answers with the prompt. With AutoSearch the current
        /// port is tried whatever its name; otherwise only when its name equals the user-set COM
        /// port. A failed check is followed by a full search only when search is true; Offload and
        /// Delete pass false.
        /// </summary>
        bool getPrompt(bool search)
        {
            string LastCom;
            if (Properties.Settings.Default.AutoSearch)
            {
                LastCom = Properties.Settings.Default.LastCom;
                
                if (SQComms.checkForPrompt(port, prompt, sleep))
                    return true;
            }
            else
            {
                LastCom = Properties.Settings.Default.UserSetCom;

                // The nested checks also cover a null port, which skips straight to the search or
                // the failure display.
                if (port != null)
                    if (LastCom == port.PortName)
                        if (SQComms.checkForPrompt(port, prompt, sleep))
                            return true;
            }
            // If that doesn't work, search for the instrument
            if (search)
            {
                if (port != null)
                {
                    // The old port is closed and disposed before the search because
                    // SearchForInstrument hands back a port through ref.
                    port.Close();
                    port.Dispose();
                }

                // LastCom goes in as the remembered or user-set port name and comes back as the
                // port where the instrument was found; only 9600 baud is tried.
                if (SQComms.SearchForInstrument(ref port, new int[] { 9600 }, ref LastCom, Properties.Settings.Default.AutoSearch, prompt, sleep))
                {
                    // Save the results to the settings file
                    Properties.Settings.Default.LastCom = LastCom;
                    Properties.Settings.Default.Save();

                    this.Dispatcher.Invoke(() =>
                    {
                        comLabel.Content = "Connected on " + LastCom;
                    });

                    return true;
                }
            }
            
            // Failure path: the listing and selection controls are cleared and Offload and Delete
            // disabled, since nothing on the instrument can be acted on.
            this.Dispatcher.Invoke(() =>
            {
                comLabel.Content = "";
                Files_ListView.ItemsSource = null;
                NumSelected_Label.Content = "";
                Offload.IsEnabled = false;
                OffloadIcon.Opacity = 0.5;
                Delete_Button.IsEnabled = false;
                DeleteIcon.Opacity = 0.5;
            });
            
            fadeOutSpinner();
            
            // Fades NotFound in over 100 steps of 0.01, ending at full opacity when it started
            // from 0.
            for (int i = 0; i < 100; i ++)
            {
                this.Dispatcher.Invoke(() =>
                {
                    NotFound.Visibility = Visibility.Visible;
                    NotFound.Opacity += 0.01;
                });
                System.Threading.Thread.Sleep(3);
            }
            
            return false;
        }
        /// <summary>
        /// Tests write access by creating a randomly named file that is deleted when its stream
        /// closes; any exception, including a missing folder, counts as no permission.
        /// </summary>
        bool CheckFolderPermission(string path)
        {
            try
            {
                string filepath = Path.Combine(path, Path.GetRandomFileName());
                // Draws new random names until one does not exist, so no existing file is opened.
                while (File.Exists(filepath))
                {
                    filepath = Path.Combine(path, Path.GetRandomFileName());
                }
                // filepath is already rooted in path, and Path.Combine returns a rooted second
                // argument unchanged; a buffer size of 1 avoids allocating a write buffer for the
                // empty file.
                using (FileStream fs = File.Create(Path.Combine(path, filepath), 1, FileOptions.DeleteOnClose))
                {
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Adds 22.5 degrees per tick, so at 50 ms per tick the logo turns once every 16 ticks, or
        /// 800 ms. The first tick finds no RotateTransform and starts at 22.5.
        /// </summary>
        void Spin(object sender, ElapsedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                RotateTransform rotationTransform;

                if ((Spinner.RenderTransform as RotateTransform) == null)
                {
                    rotationTransform = new RotateTransform(22.5);
                }
                else
                {
                    rotationTransform = new RotateTransform(22.5 + (Spinner.RenderTransform as RotateTransform).Angle);
                }
                // Rotating around (0.5, 0.5) turns the logo about its centre rather than its
                // top-left corner.
                Spinner.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
                Spinner.RenderTransform = rotationTransform;
            });
        }
        // ------------------------- INTERFACE FUNCTIONS -------------------------
        private void Files_Local_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // SelectedIndex indexes items because updateDir built items and the list source from
            // the same array.
            int i = Files_Local.SelectedIndex;
            if (i >= 0)
            {
                string filename = System.IO.Path.Combine(currentDir, items[i].Name);
                // Double-clicking a file does nothing; only folders are opened.
                if (Directory.Exists(filename)) //Make sure it's not a file
                {
                    updateDir(filename);
                }
            }
        }
        /// <summary>
        /// Runs its checks on the UI thread, then offloads the selected files one by one on a
        /// background task. Every early return frees the line it claimed, and the task's final
        /// Dispatcher block re-enables the controls and frees it after success, failure or cancel.
        /// </summary>
        private void Offload_Click(object sender, RoutedEventArgs e)
        {
            lock (serialLineLock)
            {
                if (!serialLineFree)
                    return;
                serialLineFree = false;
            }

            if (!Directory.Exists(currentDir))
            {
                MessageBox.Show("You must select a valid offload directory first.", "Invalid Directory", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                serialLineFree = true;
                return;
            }
            if (!CheckFolderPermission(currentDir))
            {
                MessageBox.Show("You do not have permission to write to this destination directory.", "Write Permission", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                serialLineFree = true;
                return;
            }

            // false stops getPrompt from rescanning ports; if the instrument does not answer, the
            // offload is abandoned.
            if (!getPrompt(false))
            {
                serialLineFree = true;
                return;
            }
            
            // Get the files to offload, and make sure it doesn't overwrite any existing files
            List<int> selectedItemIndexes = new List<int>();
            string fileOverwriteList = null;
            string extraFilesToOverwrite = null;
            int numExtraFiles = 0;
            // Row positions in the ListView are mapped back into files, which is its ItemsSource.
            foreach (var item in Files_ListView.SelectedItems)
            {
                selectedItemIndexes.Add(Files_ListView.Items.IndexOf(item));
                if (File.Exists(Path.Combine(currentDir, files[selectedItemIndexes.Last()].Name)))
                {
                    numExtraFiles++;
                    // At most ten existing names are listed. With 13 clashes the dialog shows ten
                    // names and "+ 3 more files...", as the summary line is rewritten on each
                    // extra clash.
                    if (numExtraFiles < 11)
                    {
                        fileOverwriteList = fileOverwriteList + "\n" + files[selectedItemIndexes.Last()].Name;
                    }
                    else
                    {
                        extraFilesToOverwrite = "\n\n + " + (numExtraFiles - 10).ToString() + " more files...";
                    }
                }
            }

            // Checked after the loop, which simply does nothing when nothing is selected.
            if (selectedItemIndexes.Count == 0)
            {
                serialLineFree = true;
                MessageBox.Show("No files selected.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // Answering Yes lets GetFile write over the existing files; No frees the line and
            // returns before any transfer.
            if (!string.IsNullOrEmpty(fileOverwriteList))
            {
                if (MessageBox.Show("The following files already exist. Would you like to overwrite them?\n" + fileOverwriteList + extraFilesToOverwrite, "Overwrite?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    serialLineFree = true;
                    return;
                }
            }

            // Disable all controls to prevent premature action. THIS GETS RE-ENABLED AT THE END OF THE BACKGROUND WORKER
            Offload.IsEnabled = false;
            OffloadIcon.Opacity = 0.5;
            Refresh_Button.IsEnabled = false;
            RefreshIcon.Opacity = 0.5;
            Delete_Button.IsEnabled = false;
            DeleteIcon.Opacity = 0.5;
            NewDir.IsEnabled = false;
            NewDirIcon.Opacity = 0.5;
            upDir.IsEnabled = false; 
            upDirIcon.Opacity = 0.5;
            Files_Local.IsEnabled = false;
            Files_ListView.IsEnabled = false;
            cancelTransfer.Visibility = Visibility.Visible;
            currentDirText.IsEnabled = false;
            this.Dispatcher.Invoke(() =>
            {
                MainWindow mw = (MainWindow)Window.GetWindow(this);
                mw.CollectDataTab.IsEnabled = false;
                mw.TerminalTab.IsEnabled = false;
                mw.CalibrationTab.IsEnabled = false;
                mw.SettingsTab.IsEnabled = false;
            });

            // Cleared before the task starts so a cancel left from an earlier offload cannot stop
            // this one.
            Cancel = false;

            Task.Factory.StartNew(() =>
            {
                // As a background thread it does not keep the process alive if the application
                // exits mid-transfer.
                Thread.CurrentThread.IsBackground = true;
                // The YModem is bound to whatever port getPrompt left open.
                YM = new YModem(port);
                List<int> fileSizeArray = new List<int>();
                int totalSize = 0;
                int totalTransfered = 0;
                int previousTransfer = 0;
                int fileIndex = 0;
                int val;

                // Make an array for file sizes, and add their size to totalSize for percentage
                foreach (int num in selectedItemIndexes)
                {
                    // Sizes come from the instrument listing as text and may contain thousands
                    // separators. With the invariant culture, "1,024" parses to 1024.
                    // A size that does not parse counts as 0, so the list keeps one entry for each
                    // selected file.
                    if (Int32.TryParse(files[num].Size, NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out val))
                    {
                        fileSizeArray.Add(val);
                        totalSize += val;
                    }
                    else
                        fileSizeArray.Add(0);
                }
                // Progress handler: totalTransfered grows by the change in filePosition since the
                // last event. With sizes 1000 and 3000 (total 4000), file 2 at position 1500 gives
                // 1000 + 1500 = 2500, so overall shows 62 % and the file bar 50 %.
                YM.BytesTransfered += (object o, EventArgs a) =>
                {
                    totalTransfered += YM.filePosition - previousTransfer; // re-add the transfers since last count
                    previousTransfer = YM.filePosition;

                    // A total of 0, as when no size parsed, shows 0 % instead of dividing by zero.
                    float overallRatio = totalSize == 0 ? 0 : (float)totalTransfered / totalSize * 100;
                    // fileIndex only advances after a file is received, so it points at the size
                    // of the file currently being offloaded. A size of 0 shows 0 %.
                    float fileRatio = fileSizeArray[fileIndex] == 0 ? 0 : (float)YM.filePosition / fileSizeArray[fileIndex] * 100;

                    this.Dispatcher.Invoke(() =>
                    {
                        OverallPB.Value = overallRatio;
                        OverallProgressText.Content = ((int)overallRatio).ToString() + " %";
                        FilePB.Value = fileRatio;
                        FileProgressText.Content = ((int)fileRatio).ToString() + " %";
                    });
                };

                foreach (int i in selectedItemIndexes)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        CurrentFileLabel.Content = "Offloading File '" + files[i].Name + "'";
                    });
                    // OffloadBaud holds the index chosen in the settings dialog and is passed to
                    // GetFile as is; the file is written into currentDir under its instrument
                    // name.
                    bool fileReceived = YM.GetFile(files[i].Name, currentDir, Properties.Settings.Default.OffloadBaud);

                    // A cancel stops before the counters advance and before the failure message,
                    // so a cancelled offload shows no error.
                    if (Cancel)
                        break;

                    if (!fileReceived)
                    {
                        MessageBox.Show("The file offload could not be completed. Ensure the instrument has not lost power or connection to the computer.", "Offload Aborted", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        break;
                    }
                    // Reset so the next file's positions are measured from zero in the progress
                    // handler.
                    previousTransfer = 0;
                    fileIndex++;
                    this.Dispatcher.Invoke(() =>
                    {
                        // Refreshes the local list after each file so the new file appears while
                        // the rest are still transferring.
                        updateDir(currentDir);
                        FilePB.Value = 0;
                        FileProgressText.Content = "0 %";
                    });
                }

                // Cleared so a cancel pressed during the last file does not affect a later
                // offload.
                Cancel = false;

                this.Dispatcher.Invoke(() =>
                {
                    updateDir(currentDir);
                    cancelTransfer.Visibility = Visibility.Hidden;
                    OverallPB.Value = 0;
                    OverallProgressText.Content = "0 %";
                    FilePB.Value = 0;
                    FileProgressText.Content = "0 %";
                    CurrentFileLabel.Content = "Offloading File ''";
                    Offload.IsEnabled = true;
                    OffloadIcon.Opacity = 1;
                    Refresh_Button.IsEnabled = true;
                    RefreshIcon.Opacity = 1;
                    Delete_Button.IsEnabled = true;
                    DeleteIcon.Opacity = 1;
                    NewDir.IsEnabled = true;
                    NewDirIcon.Opacity = 1;
                    upDir.IsEnabled = true;
                    upDirIcon.Opacity = 1;
                    Files_Local.IsEnabled = true;
                    Files_ListView.IsEnabled = true;
                    currentDirText.IsEnabled = true;
                    // The line is freed inside this Dispatcher block, after every control has been
                    // re-enabled.
                    serialLineFree = true;
                    MainWindow mw = (MainWindow)Window.GetWindow(this);
                    mw.CollectDataTab.IsEnabled = true;
                    mw.TerminalTab.IsEnabled = true;
                    mw.CalibrationTab.IsEnabled = true;
                    mw.SettingsTab.IsEnabled = true;
                });
            });
            
        }
        /// <summary>
        /// Opens the first PDF found in the application folder; with several PDFs the one listed
        /// first by Directory.GetFiles is used.
        /// </summary>
        private void OpenHelp_Click(object sender, RoutedEventArgs e)
        {
            string[] pdf = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.pdf");
            if (pdf.Length == 0)
            {
                MessageBox.Show("Could not locate the LISST File Transfer PDF.", "Help File Missing", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            System.Diagnostics.Process.Start(pdf[0]);
        }
        /// <summary>
        /// Deletes the selected instrument files on a background task, then frees the line and
        /// lists the instrument again on that same task.
        /// </summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // A busy line returns at once, before the selection and confirmation checks.
            if (!serialLineFree)
                return;
            
            if (Files_ListView.SelectedItems.Count == 0)
            {
                MessageBox.Show("No files selected.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            if (MessageBox.Show("Are you sure you want to delete the selected files?", "Delete", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                return;

            serialLineFree = false;

            // The prompt is checked without a port search, as for Offload.
            if (!getPrompt(false))
            {
                serialLineFree = true;
                return;
            }

            Offload.IsEnabled = false;
            OffloadIcon.Opacity = 0.5;
            Refresh_Button.IsEnabled = false;
            RefreshIcon.Opacity = 0.5;
            Delete_Button.IsEnabled = false;
            DeleteIcon.Opacity = 0.5;
            Files_ListView.IsEnabled = false;
            
            this.Dispatcher.Invoke(() =>
            {
                MainWindow mw = (MainWindow)Window.GetWindow(this);
                mw.CollectDataTab.IsEnabled = false;
                mw.TerminalTab.IsEnabled = false;
                mw.CalibrationTab.IsEnabled = false;
                mw.SettingsTab.IsEnabled = false;
            });

            // Get the file names
            string[] names = new string[Files_ListView.SelectedItems.Count];
            int i = 0;
            foreach (var item in Files_ListView.SelectedItems)
            {
                int index = Files_ListView.Items.IndexOf(item);
                names[i] = files[index].Name;
                i++;
            }

            // Shows 1 % and the first name before SQComms reports anything, so the bar moves at
            // once.
            OverallPB.Value = 1;
            OverallProgressText.Content = "1 %";
            CurrentFileLabel.Content = "Deleting File '" + names[0] + "'";
            // num is the count deleted so far: with 4 names, num 1 shows 25 % and names[1] as the
            // next file. When num reaches names.Length the label is left unchanged, avoiding an
            // index past the end.
            SQComms.numFilesDeleted = delegate (int num)
            {
                Dispatcher.Invoke(() => 
                {
                    float overallRatio = (float)num / names.Length * 100;
                    OverallPB.Value = overallRatio;
                    OverallProgressText.Content = ((int)overallRatio).ToString() + " %";
                    if (num < names.Length)
                        CurrentFileLabel.Content = "Deleting File '" + names[num] + "'";
                });
            };
            
            Task.Factory.StartNew(() => 
            {
                SQComms.deleteFiles(port, names);
                // Waits a second after deleteFiles returns before the controls are re-enabled and
                // the instrument is listed again.
                Thread.Sleep(1000);
                Dispatcher.Invoke(() => 
                {
                    OverallPB.Value = 0;
                    OverallProgressText.Content = "0 %";
                    CurrentFileLabel.Content = "Offloading File ''";
                    Offload.IsEnabled = true;
                    OffloadIcon.Opacity = 1;
                    Refresh_Button.IsEnabled = true;
                    RefreshIcon.Opacity = 1;
                    Delete_Button.IsEnabled = true;
                    DeleteIcon.Opacity = 1;
                    Files_ListView.IsEnabled = true;
                    MainWindow mw = (MainWindow)Window.GetWindow(this);
                    mw.CollectDataTab.IsEnabled = true;
                    mw.TerminalTab.IsEnabled = true;
                    mw.CalibrationTab.IsEnabled = true;
                    mw.SettingsTab.IsEnabled = true;
                });
                // Freed before RefreshInstrFiles because that method claims the line itself and
                // returns at once if it is taken.
                serialLineFree = true;
                RefreshInstrFiles();
            });
        }
        /// <summary>
        /// Opens the port settings dialog. The current settings are passed in and also used as the
        /// starting values of the ref arguments, so anything the dialog leaves unchanged is saved
        /// back as it was.
        /// </summary>
        private void ComWindow_Click(object sender, RoutedEventArgs e)
        {
            if (!serialLineFree) // Don't let the user change the port settings while the serial line is busy.
                return;
            ComSettings connectWindow = new ComSettings(Properties.Settings.Default.AutoSearch, Properties.Settings.Default.UserSetCom, Properties.Settings.Default.OffloadBaud);
            var dialogResult = connectWindow.ShowDialog();
            if (dialogResult == true)
            {
                bool autoSearch = Properties.Settings.Default.AutoSearch;
                string userSetPort = Properties.Settings.Default.UserSetCom;
                int selectedBaudIndex;

                connectWindow.getComSelection(ref autoSearch, ref userSetPort);
                selectedBaudIndex = connectWindow.getBaudSelection();

                // A negative index keeps the stored offload baud.
                if (selectedBaudIndex >= 0)
                    Properties.Settings.Default.OffloadBaud = selectedBaudIndex;


                Properties.Settings.Default.AutoSearch = autoSearch;
                Properties.Settings.Default.UserSetCom = userSetPort;
                Properties.Settings.Default.Save();

            }
        }
        /// <summary>
        /// Uses the Windows Forms folder picker; cancelling it leaves the current folder shown.
        /// </summary>
        private void New_Dir_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
            var result = fbd.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                updateDir(fbd.SelectedPath);
            }
        }
        private void Refresh_Button_Click(object sender, RoutedEventArgs e)
        {
            RefreshInstrFilesInBackground();
        }
        /// <summary>
        /// Enter navigates to the typed path. A path that does not exist is still taken as
        /// currentDir and shows the missing-folder message.
        /// </summary>
        private void currentDirText_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                updateDir(currentDirText.Text);
            }
        }
        /// <summary>
        /// Sets Cancel and then stops the YModem receive, so the offload loop sees the flag as soon
        /// as GetFile returns.
        /// </summary>
        private void cancelTransfer_Click(object sender, RoutedEventArgs e)
        {
            // Cancel is only set when a YModem exists. The loop reads it after GetFile returns,
            // so it is set before the receive is cut short.
            if (YM != null)
            {
                Cancel = true;
                YM.CancelOffload();
            }
        }
        private void Up_Dir_Click(object sender, RoutedEventArgs e)
        {
            // Works on backslash-separated paths. "C:\Data" has one backslash and goes to "C:\",
            // keeping the root's slash. "C:\Data\Run" goes to "C:\Data". At "C:\" the result is
            // "C:\" again, and a path with no backslash is left as it is.
            int numSlashes = currentDir.Count(x => x == '\\');
            if (numSlashes == 1)
            {
                int cutIndex = currentDir.LastIndexOf("\\");
                updateDir(currentDir.Substring(0, cutIndex + 1));
            }
            else if (numSlashes > 1)
            {
                int cutIndex = currentDir.LastIndexOf("\\");
                updateDir(currentDir.Substring(0, cutIndex));
            }
        }
        private void createNewFolder_Click(object sender, RoutedEventArgs e)
        {
            // A missing current folder is reported instead of creating the new folder under it.
            if (Directory.Exists(currentDir))
            {
                TextInputDialog newFolderNameWindow = new TextInputDialog();
                newFolderNameWindow.Question.Content = "Enter the name of the new folder:";
                newFolderNameWindow.Title = "New Folder Name";
                newFolderNameWindow.ShowDialog();
                if (newFolderNameWindow.DialogResult == true)
                {
                    // An empty or cancelled answer creates nothing.
                    if (!string.IsNullOrEmpty(newFolderNameWindow.Answer))
                    {
                        try
                        {
                            string path = Path.Combine(currentDir, newFolderNameWindow.Answer);
                            if (!Directory.Exists(path))
                            {
                                Directory.CreateDirectory(path);
                                // The list is redrawn so the new folder shows at once.
                                updateDir(currentDir);
                            }
                            else
                            {
                                MessageBox.Show("That folder already exists.", "Invalid Name", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            }
                        }
                        catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException)
                        {
                            // Characters that are not allowed in a path are refused here.
                            MessageBox.Show("That folder name is not valid.", "Invalid Name", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        }
                    }
                }
            }
            else
            {
                MessageBox.Show("The current directory does not exist.", "Invalid Directory", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
        }
        /// <summary>
        /// Keeps the "found; selected" label current. Offload and Delete are enabled when something
        /// is selected; clearing the selection leaves them as they are, and both handlers report an
        /// empty selection themselves.
        /// </summary>
        private void Files_ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int numSelected = Files_ListView.SelectedItems.Count;
            NumSelected_Label.Content = numFilesFound + "; " + numSelected + " Selected";

            if (numSelected > 0)
            {
                Offload.IsEnabled = true;
                OffloadIcon.Opacity = 1;
                Delete_Button.IsEnabled = true;
                DeleteIcon.Opacity = 1;
            }
        }
        /// <summary>
        /// Opens the wake dialog centred on the main window with the same prompt text used
        /// elsewhere.
        /// </summary>
        private void WakeInstrumentClicked(object sender, RoutedEventArgs e)
        {
            WakeFromSleep wakeWindow = new WakeFromSleep(prompt);
            wakeWindow.Owner = Application.Current.MainWindow;
            wakeWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var result = wakeWindow.ShowDialog();

            if (result == true)
            {
                // A successful wake lists the instrument's files through the normal background
                // refresh.
                Refresh_Button_Click(null, null); //automatically checks for the prompt and updates the file list
            }
            else
            {
                // A closed dialog that was not cancelled means the instrument was not found, so
                // only that case is reported.
                if (!wakeWindow.getCancelStatus())
                {
                    MessageBox.Show("No instrument found", "Wake Failed", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
        }
    }
}
