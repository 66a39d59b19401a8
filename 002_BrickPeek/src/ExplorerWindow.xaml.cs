/*
 * Browses the folders and files of a connected EV3 brick under its lms2012 directory and lets the
 * user view, download, upload, delete files and create folders. Brick calls go through the
 * BrickHelper set by either constructor and run on a pool task, while the window disables its
 * controls and shows a wait cursor until the awaited result returns to the UI thread. The folder
 * tree loads lazily: each unloaded node holds one placeholder child, and after its first listing
 * the node keeps that listing in its Tag so later selections and expansions can redraw the file
 * pane without asking the brick again. The file pane records the folder it shows in lstFiles.Tag,
 * and the toolbar handlers read that path to decide what they may do and where. Retry settings
 * come from and go back to application settings, and the connection's COM port and IP address are
 * written to disk only when the close button saves options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Lego.Ev3.Desktop;
using Microsoft.Win32;

namespace BrickPeek
{
    /// <summary>
    /// Interaction logic for ExplorerWindow.xaml
    /// </summary>
    public partial class ExplorerWindow : Window
    {
        /// <summary>
        /// Subtracted from the scroll viewer's width before sizing the grid columns of each list
        /// row.
        /// </summary>
        private const int DefaultListviewMargin = 16;
        /// <summary>
        /// Header of the placeholder child put under each unloaded folder node, so WPF shows an
        /// expander before the real children are known; such placeholders have no ToolTip, which is
        /// how the selection handler tells them apart.
        /// </summary>
        private const string NodeDummyText = "Loading items...";
        /// <summary>
        /// Relative resource URI prefix that every icon file name is appended to.
        /// </summary>
        private const string ImagePath = "/BrickPeek;component/Images/";

        /// <summary>
        /// Absolute brick paths of the root and its five fixed subfolders; each becomes a node's
        /// ToolTip, and sys, apps, source and tools are also matched exactly to refuse folder
        /// creation, delete and upload there.
        /// </summary>
        private const string RootDirPath = "/home/root/lms2012";
        private const string AppsDirPath = "/home/root/lms2012/apps";
        private const string PrjsDirPath = "/home/root/lms2012/prjs";
        private const string ToolsDirPath = "/home/root/lms2012/tools";
        private const string SysDirPath = "/home/root/lms2012/sys";
        private const string SourceDirPath = "/home/root/lms2012/source";
        private const string RootDirPrefix = "/home/root";
        /// <summary>
        /// Text shown on the root tree node in place of its full path.
        /// </summary>
        private const string RootDirAlias = "lms2012";

        private BrickHelper _brickHelper;


        /// <summary>
        /// Loaded by LoadOptions and changed by the options dialog; when retries are not allowed,
        /// maxRetries is forced to 1 before being passed to every ListFiles and GetBrickFileContent
        /// call.
        /// </summary>
        private bool allowRetries = true;
        private int maxRetries = 10;
        private string _firmwareVersion = string.Empty;

        /// <summary>
        /// The fixed root and first-level nodes built by InitializeTree, kept so Collapse all can
        /// reach them directly.
        /// </summary>
        private TreeViewItem _tvRoot = null;
        private TreeViewItem _tvApps = null;
        private TreeViewItem _tvPrjs = null;
        private TreeViewItem _tvTools = null;
        private TreeViewItem _tvSys = null;
        private TreeViewItem _tvSource = null;

        /// <summary>
        /// Single file viewer reused across View clicks; set back to null when that window closes.
        /// </summary>
        private FileViewerWindow _fileViewerDlg = null;

        /// <summary>
        /// Asks for a connection first; only when the dialog returns true are options loaded, the
        /// tree built and the chosen port and address stored in settings, which are persisted later
        /// by SaveOptions.
        /// </summary>
        public ExplorerWindow()
        {
            InitializeComponent();

            var dlg = new ConnectDialog();

            dlg.DefaultComPort = Properties.Settings.Default.DefaultComPort;
            dlg.DefaultIpAddress = Properties.Settings.Default.DefaultIpAddress;

            dlg.ShowDialog();
            if (dlg.DialogResult == true)
            {
                _brickHelper = dlg.Connection;
                LoadOptions();
                InitializeTree();

                Properties.Settings.Default.DefaultComPort = dlg.DefaultComPort;
                Properties.Settings.Default.DefaultIpAddress = dlg.DefaultIpAddress;
            }
            else
            {
                // Cancelling the connect dialog closes this window before it is shown, as there is
                // no brick to browse.
                this.Close();
            }
        }

        /// <summary>
        /// Uses an already open connection, skipping the connect dialog and leaving the saved port
        /// and address untouched.
        /// </summary>
        public ExplorerWindow(BrickHelper brick)
        {
            _brickHelper = brick;
            InitializeComponent();
            LoadOptions();
            InitializeTree();
        }

        /// <summary>
        /// With retries allowed the stored count is used; otherwise 1 is passed to the brick calls.
        /// </summary>
        private void LoadOptions()
        {
            this.allowRetries = Properties.Settings.Default.AllowRetries;
            if (this.allowRetries)
                this.maxRetries = Properties.Settings.Default.MaxRetries;
            else
                this.maxRetries = 1;
        }
        /// <summary>
        /// Settings.Save writes all settings, including the port and address stored by the first
        /// constructor.
        /// </summary>
        private void SaveOptions()
        {
            Properties.Settings.Default.AllowRetries = this.allowRetries;
            Properties.Settings.Default.MaxRetries = this.maxRetries;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Rebuilds the tree from scratch, discarding every cached listing, then fetches the root
        /// listing for the file pane; async void, so callers resume at the first await and cannot
        /// wait for it.
        /// </summary>
        private async void InitializeTree()
        {
            treeFolders.Items.Clear();

            // The root starts expanded with its five fixed children; its own expansion never
            // triggers a lazy load because tv_Expanded skips RootDirPath.
            _tvRoot = CreateTreeNode(RootDirAlias, RootDirPath, "FolderOpen.png");
            _tvRoot.IsExpanded = true;

            _tvApps = CreateTreeNode("apps", AppsDirPath, "FolderClosed.png");
            _tvApps.Items.Add(new TreeViewItem() { Header = NodeDummyText });

            _tvPrjs = CreateTreeNode("prjs", PrjsDirPath, "FolderClosed.png");
            _tvPrjs.Items.Add(new TreeViewItem() { Header = NodeDummyText });

            _tvTools = CreateTreeNode("tools", ToolsDirPath, "FolderClosed.png");
            _tvTools.Items.Add(new TreeViewItem() { Header = NodeDummyText });

            _tvSys = CreateTreeNode("sys", SysDirPath, "FolderClosed.png");
            _tvSys.Items.Add(new TreeViewItem() { Header = NodeDummyText });

            _tvSource = CreateTreeNode("source", SourceDirPath, "FolderClosed.png");
            _tvSource.Items.Add(new TreeViewItem() { Header = NodeDummyText });

            _tvRoot.Items.Add(_tvApps);
            _tvRoot.Items.Add(_tvPrjs);
            _tvRoot.Items.Add(_tvTools);
            _tvRoot.Items.Add(_tvSys);
            _tvRoot.Items.Add(_tvSource);

            treeFolders.Items.Add(_tvRoot);

            //Populate file list of root dir
            SetUiStateDisabled();
            string[] list = new string[0];

            // ListFiles(...).Result blocks, so it runs on a pool task; the await brings control
            // back to the UI thread before controls are touched again.
            var task = Task.Factory.StartNew(() => list = _brickHelper.ListFiles(RootDirPath, maxRetries).Result);
            await task;

            // A null listing means the brick did not answer; the method returns with only the
            // cursor reset, leaving tree, list and toolbars disabled.
            if (list == null)
            {
                this.ShowMessage("Brick initialization error", "Please verify the brick is turned on and ready to communicate.");
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                return;
            }

            this.PopulateFilePane(RootDirPath, list);

            SetUiStateEnabled();
        }

        /// <summary>
        /// DragMove needs the left button held down, hence the state check.
        /// </summary>
        private void WindowMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                this.DragMove();
        }

        private void BtnMinimizeClick(object sender, RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Minimized;
        }

        /// <summary>
        /// Normal and maximize buttons swap visibility so only the one that changes the current
        /// state is shown.
        /// </summary>
        private void BtnNormalSizeClick(object sender, RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Normal;
            btnNormalSize.Visibility = System.Windows.Visibility.Hidden;
            btnMaximize.Visibility = System.Windows.Visibility.Visible;
        }

        private void BtnMaximizeClick(object sender, RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Maximized;
            btnMaximize.Visibility = System.Windows.Visibility.Hidden;
            btnNormalSize.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Options are saved only on this path, not when the window closes in other ways.
        /// </summary>
        private void BtnCloseAppClick(object sender, RoutedEventArgs e)
        {
            this.SaveOptions();
            this.Close();
        }

        /// <summary>
        /// Paired with SetUiStateDisabled around every brick operation so the user cannot start a
        /// second request while one is pending.
        /// </summary>
        private void SetUiStateEnabled()
        {
            treeFolders.IsEnabled = true;
            lstFiles.IsEnabled = true;
            stckFolderTools.IsEnabled = true;
            stckFileTools.IsEnabled = true;
            this.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        private void SetUiStateDisabled()
        {
            treeFolders.IsEnabled = false;
            lstFiles.IsEnabled = false;
            stckFolderTools.IsEnabled = false;
            stckFileTools.IsEnabled = false;
            this.Cursor = System.Windows.Input.Cursors.Wait;
        }

        /// <summary>
        /// Selecting a node either redraws the file pane from the listing cached in its Tag or, on
        /// first visit, asks LazyLoadNode to fetch it and also fill the pane.
        /// </summary>
        private async void treeFolders_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (!this.IsInitialized)
                return;

            var node = (TreeViewItem)e.NewValue;
            // Null arrives while RefreshFilePane briefly deselects a node, and placeholder nodes
            // have no ToolTip, so neither causes a brick call.
            if (node == null || node.ToolTip == null) //Selected node was changed... Thats fine, no refresh !
                return;

            if (node.Tag != null)
            {
                this.SetUiStateDisabled();
                var folderInfo = (BrickFolderInfo)node.Tag;
                PopulateFilePane(folderInfo.FullPath, folderInfo.List);
                this.SetUiStateEnabled();
            }
            else
            {
                //Do the lazyload of the selected node, this should never trigger a refresh of the file panel.
                LazyLoadNode(node, true);
            }
        }

        /// <summary>
        /// Handles a node opening: swaps its icon, then either shows the cached listing or lazily
        /// loads its children; the node is taken from e.Source.
        /// </summary>
        private async void tv_Expanded(object sender, RoutedEventArgs e)
        {
            if (!this.IsInitialized)
                return;

            var node = (TreeViewItem)e.Source;

            //Adjust nodeIcon
            var stack = (StackPanel)node.Header;
            // Child 0 of the header panel is the icon Image, as laid out by CreateTreeNode.
            var image = (Image)stack.Children[0];
            image.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImagePath + "FolderOpen.png", UriKind.Relative));

            if (node.Tag != null) //Node already loaded from previous navigation
            {
                this.SetUiStateDisabled();
                var folderInfo = (BrickFolderInfo)node.Tag;
                PopulateFilePane(folderInfo.FullPath, folderInfo.List);
                this.SetUiStateEnabled();
            }
            else
            {
                // The ToolTip carries the node's full brick path.
                var folder = (string)node.ToolTip;
                //Do the lazyload of the selected node, this should never trigger a refresh of the file panel.
                if (folder != RootDirPath)
                {
                    // Loads children without filling the pane, then selects the node so the
                    // selection handler takes over the file pane.
                    LazyLoadNode(node, false);
                    node.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// Only restores the closed folder icon; children and the cached listing stay in place.
        /// </summary>
        private void tv_Collapsed(object sender, RoutedEventArgs e)
        {
            if (!this.IsInitialized)
                return;

            var node = (TreeViewItem)e.Source;

            //Adjust nodeIcon
            var stack = (StackPanel)node.Header;
            var image = (Image)stack.Children[0];
            image.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImagePath + "FolderClosed.png", UriKind.Relative));
        }

        private void lstFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!this.IsInitialized)
                return;
        }

        /// <summary>
        /// Reloads the whole tree, so every cached listing is fetched again on next use.
        /// </summary>
        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            treeFolders.BeginInit();
            InitializeTree();
            treeFolders.EndInit();
        }

        /// <summary>
        /// Collapses the five first-level folders; deeper nodes keep their own IsExpanded but are
        /// hidden under them.
        /// </summary>
        private void btnCollapseAll_Click(object sender, RoutedEventArgs e)
        {
            _tvApps.IsExpanded = false;
            _tvPrjs.IsExpanded = false;
            _tvSource.IsExpanded = false;
            _tvSys.IsExpanded = false;
            _tvTools.IsExpanded = false;
        }

        /// <summary>
        /// New values live only in fields until SaveOptions runs on close; turning retries off sets
        /// maxRetries to 1, as in LoadOptions.
        /// </summary>
        private void btnProperties_Click(object sender, RoutedEventArgs e)
        {
            var dlgOptions = new OptionsDialog();
            dlgOptions.AllowRetries = this.allowRetries;
            dlgOptions.MaxRetries = this.maxRetries;

            var result = dlgOptions.ShowDialog();
            if (result == true)
            {
                this.allowRetries = dlgOptions.AllowRetries;

                if (dlgOptions.AllowRetries)
                    this.maxRetries = dlgOptions.MaxRetries;
                else
                    this.maxRetries = 1;
            }
        }

        private void btnExecute_Click(object sender, RoutedEventArgs e)
        {
            this.ShowMessage("Stay tuned...", "This is currently not implemented, we are working on this feature but the exact bytecodes are elusive.");
        }

        /// <summary>
        /// lstFiles.Tag is the folder the pane shows, set by PopulateFilePane and null until a
        /// listing has been shown.
        /// </summary>
        private void btnCreateFolder_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new FolderNameDialog();

            if (lstFiles.Tag == null)
            {
                this.ShowMessage("Invalid selection", "You must select a folder to create subfolders, creating subfolder in the root folder is not supported");
                return;
            }
            if ((string)lstFiles.Tag == RootDirPath)
            {
                this.ShowMessage("Noe........", "You can not create subfolders in the root of lm2012, this is not supported.");
                return;
            }
            // Exact string comparison, so these four folder paths themselves are refused.
            if ((string)lstFiles.Tag == SysDirPath ||
                (string)lstFiles.Tag == AppsDirPath ||
                (string)lstFiles.Tag == SourceDirPath ||
                (string)lstFiles.Tag == ToolsDirPath)
            {
                this.ShowMessage("Not here...", "You can not create subfolders in " + (string)lstFiles.Tag + ", this is not supported.");
                return;
            }

            var result = dlg.ShowDialog();
            if (result == true)
            {
                // Joins the pane's absolute folder path and the typed name, e.g.
                // /home/root/lms2012/prjs plus Demo gives /home/root/lms2012/prjs/Demo; this path
                // is passed as is, without GetRelativePath.
                var fullPath = (string)lstFiles.Tag + "/" + dlg.FolderName;

                _brickHelper.CreateDirectory(fullPath);

                // Clears the selected node's cache and reselects it, so the new folder appears
                // after a fresh listing.
                RefreshFilePane();
            }
        }

        /// <summary>
        /// Fetches the selected file's bytes, passing its relative path and MD5 sum from the
        /// listing, and shows them in the shared viewer window.
        /// </summary>
        private async void btnViewContents_Click(object sender, RoutedEventArgs e)
        {
            if (lstFiles.SelectedItem == null)
            {
                this.ShowMessage("Invalid selection", "You must select a file to view, before using this option.");
                return;
            }
            // Folder rows carry BrickFolderInfo and the header row has no Tag, so both fail this
            // check.
            if (!(((ListViewItem)lstFiles.SelectedItem).Tag is BrickFileInfo))
            {
                this.ShowMessage("Invalid selection", "Only files can be viewed, you selection is invalid.");
                return;
            }

            this.SetUiStateDisabled();

            var fi = (BrickFileInfo)((ListViewItem)lstFiles.SelectedItem).Tag;
            var content = new byte[0];

            var task = Task.Factory.StartNew(() => content = _brickHelper.GetBrickFileContent(GetRelativePath(fi.FullPath), fi.MD5Sum, maxRetries).Result);
            await task;

            if (content == null)
            {
                this.ShowMessage("Brick communication error", "An error occurred while communicating to the brick. No valid result returned for request.");
                this.SetUiStateEnabled();
                return;
            }

            // A closed WPF window cannot be shown again, so a new viewer is created whenever the
            // previous one has been closed and its field cleared.
            if (_fileViewerDlg == null)
            {
                _fileViewerDlg = new FileViewerWindow();
                _fileViewerDlg.Closed += new EventHandler(_fileViewerDlg_Closed);
            }

            this._fileViewerDlg.SetContent(content);
            this._fileViewerDlg.Show();
         
            this.SetUiStateEnabled();
        }

        private void _fileViewerDlg_Closed(object sender, EventArgs e)
        {
            this._fileViewerDlg = null;
        }

        /// <summary>
        /// Deletes every selected file and folder row by full path, then refreshes the pane from
        /// the brick.
        /// </summary>
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (lstFiles.SelectedItems.Count == 0)
            {
                this.ShowMessage("Invalid selection", "You must select one or more files or folders to delete, before using this option.");
                return;
            }

            // Same exact-path guard as folder creation and upload, applied to the folder currently
            // shown.
            if ((string)lstFiles.Tag == SysDirPath ||
                (string)lstFiles.Tag == AppsDirPath ||
                (string)lstFiles.Tag == SourceDirPath ||
                (string)lstFiles.Tag == ToolsDirPath)
            {
                this.ShowMessage("Not allowed", "You can not delete files in " + (string)lstFiles.Tag + ", this is not supported.");
                return;
            }

            foreach (ListViewItem item in lstFiles.SelectedItems)
            {
                if (item.Tag is BrickFolderInfo)
                {
                    _brickHelper.DeleteItem(((BrickFolderInfo)item.Tag).FullPath);
                }
                else if (item.Tag is BrickFileInfo)
                {
                    _brickHelper.DeleteItem(((BrickFileInfo)item.Tag).FullPath);
                }
                else
                {
                    // The header row has no Tag and is skipped if selected.
                    continue;
                }
            }

            this.RefreshFilePane();
        }

        /// <summary>
        /// Uploads one local file into the shown folder under its own name; the target path goes
        /// through GetRelativePath, so /home/root/lms2012/prjs becomes ../prjs/name.
        /// </summary>
        private void btnUpload_Click(object sender, RoutedEventArgs e)
        {
            if ((string)lstFiles.Tag == SysDirPath ||
                (string)lstFiles.Tag == AppsDirPath ||
                (string)lstFiles.Tag == SourceDirPath ||
                (string)lstFiles.Tag == ToolsDirPath)
            {
                this.ShowMessage("Not today", "You can not upload files to " + (string)lstFiles.Tag + ", this is not supported.");
                return;
            }

            var dlg = new OpenFileDialog();
            dlg.Multiselect = false;
            var result = dlg.ShowDialog();
            if (result == true)
            {
                this.SetUiStateDisabled();
                var fileInfo = new FileInfo(dlg.FileName);
                _brickHelper.UploadFile(dlg.FileName, GetRelativePath((string)lstFiles.Tag) + "/" + fileInfo.Name);

                RefreshFilePane();
                this.SetUiStateEnabled();
            }
        }

        /// <summary>
        /// Saves one selected file from the brick into a BrickDownload folder under the process's
        /// current directory.
        /// </summary>
        private async void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            if (lstFiles.SelectedItem == null)
            {
                this.ShowMessage("Invalid selection", "You must select a file to download, before using this option.");
                return;
            }
            if (lstFiles.SelectedItems.Count > 1)
            {
                this.ShowMessage("Invalid selection", "You can only download one file at the time, please select a single file before using this option.");
                return;
            }
            if (!(((ListViewItem)lstFiles.SelectedItem).Tag is BrickFileInfo))
            {
                this.ShowMessage("Invalid selection", "Only files can be downloaded, you selection is invalid.");
                return;
            }

            this.SetUiStateDisabled();

            var fi = (BrickFileInfo)((ListViewItem)lstFiles.SelectedItem).Tag;
            var content = new byte[0];

            var task = Task.Factory.StartNew(() => content = _brickHelper.GetBrickFileContent(GetRelativePath(fi.FullPath), fi.MD5Sum, maxRetries).Result);
            await task;

            if (content == null)
            {
                this.ShowMessage("Brick communication error", "An error occurred while communicating to the brick. No valid result returned for request.");
                this.SetUiStateEnabled();
                return;
            }

            // Flattens the brick path into one file name, e.g. /home/root/lms2012/prjs/a.rbf
            // becomes _home_root_lms2012_prjs_a.rbf; WriteAllBytes replaces any file of that name.
            var fileName = fi.FullPath.Replace('/', '_');
            var exportFolder = System.Environment.CurrentDirectory + "\\BrickDownload";
            if (!Directory.Exists(exportFolder)) Directory.CreateDirectory(exportFolder);
            File.WriteAllBytes(exportFolder + "\\" + fileName, content);

            this.SetUiStateEnabled();
            this.ShowMessage("Download Complete", "The file was successfully downloaded to:\n" + exportFolder + "\\" + fileName);
        }

        /// <summary>
        /// Shows a list of files and folder contained in a brick folder.
        /// The folders will be ordered alphabetically first
        /// then the list of files will aswell be ordered alphabetically
        /// The list will show a succint decription of the entries.
        /// </summary>
        private void PopulateFilePane(string fullPath, string[] content)
        {
            // Stores the folder path in lstFiles.Tag, where the toolbar handlers read it, and puts
            // the header row at index 0 ahead of the sorted folder and file rows.
            lstFiles.Items.Clear();
            lstFiles.Tag = fullPath;

            //Add the header row
            lstFiles.Items.Add(CreateHeaderAsGrid());

            var folders = GetFoldersFromList(content);
            var files = GetFilesFromList(content);

            //Add all folders first...
            foreach (var folder in folders)
            {
                lstFiles.Items.Add(CreateFolderItemAsGrid(fullPath + "/" + folder, folder));
            }
            //...then all the files...
            foreach (var file in files)
            {
                // The file helper joins fullPath and the file name itself, whereas folder rows
                // receive the joined path here.
                lstFiles.Items.Add(CreateFileItemAsGrid(fullPath, file));
            }
        }

        /// <summary>
        /// Forces a fresh listing of the selected folder: clearing Tag removes the cache, and
        /// toggling IsSelected raises SelectedItemChanged twice, first with null, which is ignored,
        /// then with the node, which lazily reloads it and refills the pane.
        /// </summary>
        private void RefreshFilePane()
        {
            if (treeFolders.SelectedItem == null)
                return;

            TreeViewItem tvi = (TreeViewItem)treeFolders.SelectedItem;
            tvi.Tag = null;
            tvi.IsSelected = false;
            tvi.IsSelected = true;
        }

        /// <summary>
        /// This method will call the brick to get the list of files and folders of a TreeViewItem that
        /// has not yet been loaded. 
        /// </summary>
        private async void LazyLoadNode(TreeViewItem tv, bool populateFiles)
        {
            SetUiStateDisabled();

            //Get directory listing from the opened in the selected node's tooltip
            var path = (string)tv.ToolTip;
            var list = new string[0];
            var task = Task.Factory.StartNew(() => list = _brickHelper.ListFiles(path, maxRetries).Result);
            await task;

            // On a failed listing the node keeps its placeholder and null Tag, so the next
            // selection or expansion tries again.
            if (list == null)
            {
                this.ShowMessage("Brick communication error", "An error occurred while communicating to the brick. No valid result returned for request.");
                this.SetUiStateEnabled();
                return;
            }

            if (populateFiles)
                this.PopulateFilePane(path, list);

            //Since we are only interested in the directories for the treeview
            var folders = GetFoldersFromList(list);
            // Clears the placeholder before adding real subfolders; a folder with none ends up
            // with no children and no expander.
            tv.Items.Clear(); //Should only contain 1 dummy node at this point anyway
            foreach (var folder in folders)
            {
                var childNode = CreateTreeNode(folder, path + "/" + folder, "FolderClosed.png");

                //Insert dummy child node to allow for lazy loading once expanded
                childNode.Items.Add(new TreeViewItem() { Header = NodeDummyText });
                tv.Items.Add(childNode);
            }

            //Store the list in the tag of the node
            tv.Tag = new BrickFolderInfo() { FullPath = path, List = list };

            this.SetUiStateEnabled();
        }

        /// <summary>
        /// Builds a node whose header is an icon followed by its text, whose ToolTip holds the full
        /// brick path and whose Tag stays null until LazyLoadNode caches its listing.
        /// </summary>
        private TreeViewItem CreateTreeNode(string nodeText, string fullPath, string nodeImage)
        {
            var stack = new StackPanel() { Orientation = Orientation.Horizontal };
            var image = new Image() { Width = 16, Height = 16 };
            image.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImagePath + nodeImage, UriKind.Relative));
            var text = new TextBlock() { Text = nodeText, Foreground = System.Windows.Media.Brushes.Black };
            stack.Children.Add(image);
            stack.Children.Add(text);

            var node = new TreeViewItem() { Header = stack, ToolTip = fullPath, Tag = null };

            // Every node gets both handlers, which swap the folder icon and drive lazy loading.
            node.Collapsed += new RoutedEventHandler(tv_Collapsed);
            node.Expanded += new RoutedEventHandler(tv_Expanded);

            return node;
        }

        /// <summary>
        /// Builds the Name/Size header row; its Name column equals the icon plus name columns of
        /// the item rows, e.g. a 416 wide viewer gives 400, so the header has 340 and 60 while
        /// files have 24, 316 and 60.
        /// </summary>
        private ListViewItem CreateHeaderAsGrid()
        {
            var scrollWidth = this.scvFiles.ActualWidth - DefaultListviewMargin;

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(scrollWidth - 60) });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(60) });

            // Spans both columns to draw the bottom line under the header.
            var b1 = new Border()
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                BorderBrush = System.Windows.Media.Brushes.DarkSlateGray
            };
                       
            var b2 = new Border()
            {
                BorderThickness = new Thickness(0, 0, 1, 0),
                BorderBrush = System.Windows.Media.Brushes.DarkSlateGray
            };
            var t2 = new TextBlock() { Text = "Name", Foreground = System.Windows.Media.Brushes.Black, Margin = new Thickness(3, 0, 0, 0) };
            b2.Child = t2;

            var b3 = new Border();
            var t3 = new TextBlock() { Text = "Size", Foreground = System.Windows.Media.Brushes.Black, Margin = new Thickness(3, 0, 0, 0) };
            b3.Child = t3;

            grid.Children.Add(b1);
            Grid.SetColumnSpan(b1, 2);

            grid.Children.Add(b2);
            grid.Children.Add(b3);
            Grid.SetColumn(b2, 0);
            Grid.SetColumn(b3, 1);

            return new ListViewItem() { Content = grid };
        }
        /// <summary>
        /// Expects an entry reformatted by GetFilesFromList as name;hexsize;md5 and builds the row
        /// plus a BrickFileInfo Tag holding the full path, byte size and MD5 sum.
        /// </summary>
        private ListViewItem CreateFileItemAsGrid(string fullPath, string fileEntry)
        {
            var split = fileEntry.Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries);
            var fileName = split[0];
            var fileSize = split[1];
            var md5Sum = split[2];
            var extension = "???";

            // Takes the last three characters as the extension, e.g. program.rbf gives rbf, which
            // selects the icon below.
            if (fileName.Contains("."))
                extension = fileName.Substring(fileName.Length - 3);

            var scrollWidth = this.scvFiles.ActualWidth - DefaultListviewMargin;

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(24) });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(scrollWidth - 84) });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(60) });

            var image = new Image() { Width = 16, Height = 16 };
            if (extension.ToLower() == "rsf")
                image.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImagePath + "Sound.png", UriKind.Relative));
            else if (extension.ToLower() == "rbf" || extension.ToLower() == "rpf")
                image.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImagePath + "Script.png", UriKind.Relative));
            else if (extension.ToLower() == "rgf")
                image.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImagePath + "Image.png", UriKind.Relative));
            else if (extension.ToLower() == "rcf")
                image.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImagePath + "Configuration.png", UriKind.Relative));
            else if (extension.ToLower() == "rtf")
                image.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImagePath + "TextDocument.png", UriKind.Relative));
            else
                image.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImagePath + "Document.png", UriKind.Relative));

            // The size arrives as hex text, e.g. 0000040A parses to 1034 bytes, which is 1.0098 KB
            // and shows as 2KB after rounding up.
            var sizeInBytes = Int32.Parse(fileSize, System.Globalization.NumberStyles.HexNumber);
            var sizeInKb = ((decimal)sizeInBytes) / 1024;
            // Rounds up, so 0 bytes shows 0KB, 1 to 1024 bytes show 1KB, and 1025 bytes shows 2KB.
            var sizeInKbRounded = (int)Math.Ceiling(sizeInKb);

            var t1 = new TextBlock() { Text = fileName, Foreground = System.Windows.Media.Brushes.Black };
            var t2 = new TextBlock() { Text = sizeInKbRounded.ToString() + "KB", Foreground = System.Windows.Media.Brushes.Black, HorizontalAlignment = HorizontalAlignment.Right };

            grid.Children.Add(image);
            grid.Children.Add(t1);
            grid.Children.Add(t2);
            Grid.SetColumn(t1, 1);
            Grid.SetColumn(t2, 2);

            return new ListViewItem() { Content = grid, Tag = new BrickFileInfo(){Name = fileName, FullPath = fullPath + "/" + fileName, Size = sizeInBytes, MD5Sum = md5Sum }};
        }

        /// <summary>
        /// Folder rows have only icon and name columns, and their Tag carries the full path used by
        /// delete.
        /// </summary>
        private ListViewItem CreateFolderItemAsGrid(string fullPath, string folderName)
        {
            var scrollWidth = this.scvFiles.ActualWidth - DefaultListviewMargin;

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(24) });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(scrollWidth - 84) });

            var image = new Image() { Width = 16, Height = 16 };
            image.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImagePath + "FolderClosed.png", UriKind.Relative));

            var t1 = new TextBlock() { Text = folderName, Foreground = System.Windows.Media.Brushes.Black };
           
            grid.Children.Add(image);
            grid.Children.Add(t1);
            Grid.SetColumn(t1, 1);

            return new ListViewItem() { Content = grid, Tag = new BrickFolderInfo() { FullPath = fullPath} };
        }


        /// <summary>
        /// Entries ending in a slash are folders: the slash is removed, e.g. prjs/ becomes prjs,
        /// and the ./ and ../ entries are left out before sorting.
        /// </summary>
        private string[] GetFoldersFromList(string[] list)
        {
            var folders = new List<string>();

            foreach(var s in list)
            {
                if (s.EndsWith("/"))
                {
                    if (s != "../" && s != "./") folders.Add(s.Substring(0, s.Length - 1));
                }
            }

            folders.Sort();
            return folders.ToArray();
        }

        /// <summary>
        /// Every entry without a trailing slash is read as a fixed layout: characters 0 to 31 are
        /// the MD5 sum, 33 to 40 the hex size and 42 onward the name.
        /// </summary>
        private string[] GetFilesFromList(string[] list)
        {
            var files = new List<string>();

            foreach (var s in list)
            {
                if (!s.EndsWith("/"))
                {
                    //Extract md5, name and size from the entry
                    files.Add(s.Substring(42) + ";" + s.Substring(33, 8) + ";" + s.Substring(0, 32));
                }
            }

            files.Sort();
            return files.ToArray();
        }

        /// <summary>
        /// Turns an absolute path under the lms2012 root into one starting with .., e.g.
        /// /home/root/lms2012/prjs/x.rbf gives ../prjs/x.rbf; any other path comes back unchanged.
        /// </summary>
        private string GetRelativePath(string fullPath)
        {
            if (fullPath.StartsWith(RootDirPath))
                return ".." + fullPath.Substring(RootDirPath.Length);
            else
                return fullPath;

        }

        /// <summary>
        /// All user messages in this window go through CustomMessageBox with a title and a text.
        /// </summary>
        private void ShowMessage(string title, string message)
        {
            var dlg = new CustomMessageBox();
            dlg.Show(title, message);
        }
    }
}
