/*
 * Builds a WinForms explorer around one ICDirectoryTree: menu commands, list edits and drags end
 * in public methods that change the tree through run. run shows any error, saves when auto-saving
 * is on and always rebuilds the list and status line. m_tree stays null until an image opens, and
 * the commands that need it return early then. The options object decides confirmations, display
 * units, extraction layout and the double-click action, and the last opened image is kept in the
 * application settings so it can be reopened at start.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ElveRo.QuaroLix;

namespace ElveRo.SdFs
{
    /// <summary>
    /// The explorer's main window: the entries of the open image, the info view and the status
    /// line. Each command's handler asks its dialog and hands the answer to a method that does the
    /// work.
    /// </summary>
    public class MainForm : Form
    {
        private const string TITLE = "SD file system explorer";
        private static readonly char SEP = Path.DirectorySeparatorChar;
        /// <summary>
        /// New entries made here are readable and writable.
        /// </summary>
        private static readonly byte ACCESS = (byte)(E_FS_ACCESS_TYPE.READ | E_FS_ACCESS_TYPE.WRITE);

        private readonly MyOptions m_options;
        /// <summary>
        /// The first column holds the full SD path of each entry, and selectedPaths and
        /// afterLabelEdit read paths from it.
        /// </summary>
        private readonly ListView m_list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, LabelEdit = true };
        private readonly TextBox m_info = new TextBox { Dock = DockStyle.Bottom, Height = 120, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        private readonly ToolStripStatusLabel m_status = new ToolStripStatusLabel();
        /// <summary>
        /// Null until an image opens successfully.
        /// </summary>
        private ICDirectoryTree m_tree;

        public MainForm(string[] args)
        {
            Text = TITLE;
            Size = new Size(760, 520);
            m_options = new MyOptions(this);

            m_list.Columns.Add("Path", 320);
            m_list.Columns.Add("Size", 90, HorizontalAlignment.Right);
            m_list.Columns.Add("Access", 130);
            m_list.Columns.Add("Group", 130);
            m_list.DoubleClick += (s, e) => doubleClick();
            m_list.AfterLabelEdit += afterLabelEdit;
            m_list.ItemDrag += (s, e) => dragOut();

            var file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add("&Open...", null, (s, e) => openCommand());
            file.DropDownItems.Add("&Save", null, (s, e) => saveCommand());
            file.DropDownItems.Add("O&ptions...", null, (s, e) => optionsCommand());
            file.DropDownItems.Add("E&xit", null, (s, e) => Close());
            var edit = new ToolStripMenuItem("&Edit");
            edit.DropDownItems.Add("&Add files...", null, (s, e) => addCommand());
            edit.DropDownItems.Add("E&xtract...", null, (s, e) => extractCommand());
            edit.DropDownItems.Add("&Delete", null, (s, e) => DeleteEntries(selectedPaths()));
            edit.DropDownItems.Add("&New directory...", null, (s, e) => mkDirCommand());
            edit.DropDownItems.Add("&Rename", null, (s, e) => { if (m_list.SelectedItems.Count == 1) m_list.SelectedItems[0].BeginEdit(); });
            edit.DropDownItems.Add("&Properties", null, (s, e) => propertiesCommand());
            var menu = new MenuStrip();
            menu.Items.Add(file);
            menu.Items.Add(edit);
            var status = new StatusStrip();
            status.Items.Add(m_status);

            // The Fill list is added first so it is docked last and takes the space left by the
            // menu, the status strip and the info box.
            Controls.Add(m_list);
            Controls.Add(m_info);
            Controls.Add(status);
            Controls.Add(menu);
            MainMenuStrip = menu;

            Properties.Settings.Default.RegistredExtension = MyOptions.isRegistred();
            TopMost = m_options.StayOnTop;
            m_info.Visible = m_options.ShowInfoView;
            // A path on the command line wins over reopening the last file.
            if (args.Length > 0)
                OpenImage(args[0]);
            else if (m_options.RememberLastFile && !string.IsNullOrEmpty(Properties.Settings.Default.LastFile))
                OpenImage(Properties.Settings.Default.LastFile);
        }

        public void OpenImage(string path)
        {
            if (m_options.ClearInfoViewOnOpen)
                m_info.Clear();
            var tree = new CDirectoryTree();
            // Every step is logged to the info view and always allowed to go on.
            tree.OnProgress += (sender, e) => { log(e.Op + " " + e.Pathname); return true; };
            try
            {
                tree.Open(path);
            }
            catch (SdSfError e)
            {
                ShowError(e.Message);
                return;
            }
            // The tree is replaced only after Open succeeds, so a failed open keeps the current
            // image.
            m_tree = tree;
            Text = TITLE + " - " + tree.SdSfFileName;
            Properties.Settings.Default.LastFile = tree.SdSfFileName;
            Properties.Settings.Default.Save();
            refresh();
        }

        public void SaveImage()
        {
            run(false, () => m_tree.Save());
        }

        /// <summary>
        /// Adds host files into an SD directory, "" for the root.
        /// </summary>
        public void AddFiles(string sdDirectory, IEnumerable<string> hostFiles)
        {
            run(true, () =>
            {
                foreach (string hostFile in hostFiles)
                {
                    // Names keep only their host file name; with "" as the directory the path is
                    // the separator and that name.
                    string sdPath = sdDirectory.TrimEnd(SEP) + SEP + Path.GetFileName(hostFile);
                    if (!Utils.IsValidSdPath(sdPath))
                    {
                        // A name that is not a valid SD path is replaced by a valid one; with
                        // ConfirmRenaming on, a refusal skips the file.
                        string valid = Utils.MakeValidSdPath(sdPath);
                        if (m_options.ConfirmRenaming && !Ask(string.Format("Add {0} as {1}?", sdPath, valid)))
                            continue;
                        sdPath = valid;
                    }
                    if ((m_tree.Find(sdPath) != null) && m_options.ConfirmOverwriting && !Ask(string.Format("Replace {0}?", sdPath)))
                        continue;
                    // The path is split again so its directory and name reach Add separately; an
                    // error stops the files after it.
                    m_tree.Add(Path.GetDirectoryName(sdPath), Path.GetFileName(sdPath), hostFile, 0, ACCESS, (byte)E_FS_GROUP_TYPE.NO_GROUP);
                }
            });
        }

        public void ExtractEntries(IEnumerable<string> sdPaths, string folder)
        {
            run(false, () =>
            {
                foreach (string sdPath in sdPaths)
                {
                    string sdDirectory = Path.GetDirectoryName(sdPath);
                    // With IncludeSubDiretories, "/A/B/F" extracted into out goes to out/A/B;
                    // otherwise every entry goes straight into out.
                    string destination = m_options.IncludeSubDiretories ? Path.Combine(folder, sdDirectory.TrimStart(SEP)) : folder;
                    Directory.CreateDirectory(destination);
                    m_tree.Extract(sdDirectory, Path.GetFileName(sdPath), destination, m_options.ExtractRecurse);
                }
            });
        }

        public void DeleteEntries(IList<string> sdPaths)
        {
            // One question per entry only when several are selected and ConfirmEachDelete is on;
            // otherwise a single question covers them all.
            bool each = m_options.ConfirmEachDelete && (sdPaths.Count > 1);
            if ((sdPaths.Count == 0) || (!each && m_options.ConfirmDelete && !Ask(string.Format("Delete {0} entries?", sdPaths.Count))))
                return;
            run(true, () =>
            {
                foreach (string sdPath in sdPaths)
                {
                    // An entry of a directory removed before is gone already.
                    if ((!each || Ask(string.Format("Delete {0}?", sdPath))) && (m_tree.Find(sdPath) != null))
                        m_tree.Remove(sdPath);
                }
            });
        }

        public void MakeDirectory(string sdParent, string name)
        {
            run(true, () => m_tree.MkDir(name, sdParent, ACCESS, (byte)E_FS_GROUP_TYPE.NO_GROUP));
        }

        public void RenameEntry(string sdPath, string newName)
        {
            run(true, () =>
            {
                ICFileInfo entry = m_tree.Find(sdPath);
                // The entry keeps its access and group; only the name changes.
                m_tree.Rename(sdPath, newName, entry.FileAccess, entry.FileGroup);
            });
        }

        protected virtual bool Ask(string question)
        {
            return MessageBox.Show(this, question, TITLE, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        protected virtual void ShowError(string message)
        {
            log(message);
            MessageBox.Show(this, message, TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        // Runs a command on the open image; a failure is shown, a change saved when AutoSave is on.
        private void run(bool changes, Action work)
        {
            // With no image open nothing runs and the list is not rebuilt.
            if (m_tree == null)
                return;
            try
            {
                work();
                // Saves once after the whole command, not after each entry it changed.
                if (changes && m_options.AutoFileSaving)
                    m_tree.Save();
            }
            catch (Exception e)
            {
                ShowError(e.Message);
            }
            // The list is rebuilt even after a failure, so it shows what the tree holds now.
            refresh();
        }

        private void refresh()
        {
            m_info.Visible = m_options.ShowInfoView;
            m_list.Items.Clear();
            if (m_tree == null)
                return;
            // Lists every entry at every depth by full path, directories shown as <DIR>.
            foreach (ICFileInfo entry in m_tree.Files)
            {
                string size = entry.IsFile ? entry.FileSize.ToString() : "<DIR>";
                m_list.Items.Add(new ListViewItem(new[] { entry.Pathname, size, entry.FileAccessStr, entry.GroupStr }));
            }
            uint total, used, free;
            m_tree.SpaceInfo(out total, out used, out free);
            m_status.Text = string.Format("Total {0}   Used {1}   Free {2}", space(total, total), space(used, total), space(free, total));
        }

        private string space(uint blocks, uint total)
        {
            // Computed in double, so large block counts do not overflow.
            double bytes = (double)blocks * m_tree.BlockSize;
            switch (m_options.Units)
            {
                case MyOptions.EUnits.Blocks:
                    return blocks + " blocks";
                case MyOptions.EUnits.Bytes:
                    return bytes + " bytes";
                case MyOptions.EUnits.KBytes:
                    // 300 blocks of 512 bytes are 153600 bytes, shown as "150 KB".
                    return (bytes / 1024).ToString("0.#") + " KB";
                case MyOptions.EUnits.MBytes:
                    return (bytes / (1024 * 1024)).ToString("0.##") + " MB";
                default:
                    // Any other unit is a share of the total: 250 of 1000 blocks shows "25 %".
                    return (100.0 * blocks / total).ToString("0.#") + " %";
            }
        }

        private void log(string text)
        {
            m_info.AppendText(text + Environment.NewLine);
        }

        private List<string> selectedPaths()
        {
            return m_list.SelectedItems.Cast<ListViewItem>().Select(item => item.Text).ToList();
        }

        // The selected directory, or the root.
        private string selectedDirectory()
        {
            List<string> selected = selectedPaths();
            // Anything but exactly one selected directory adds into the root.
            return ((selected.Count == 1) && !m_tree.IsFile(selected[0])) ? selected[0] : "";
        }

        private void openCommand()
        {
            using (var dialog = new OpenFileDialog { Filter = "SD file system (*.ffs)|*.ffs|All files (*.*)|*.*" })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    OpenImage(dialog.FileName);
        }

        private void saveCommand()
        {
            if ((m_tree != null) && (!m_options.ConfirmFileSaving || Ask(string.Format("Save {0}?", m_tree.SdSfFileName))))
                SaveImage();
        }

        private void addCommand()
        {
            if (m_tree == null)
                return;
            using (var dialog = new OpenFileDialog { Multiselect = true })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    AddFiles(selectedDirectory(), dialog.FileNames);
        }

        private void extractCommand()
        {
            if (m_list.SelectedItems.Count == 0)
                return;
            using (var dialog = new FolderBrowserDialog())
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    ExtractEntries(selectedPaths(), dialog.SelectedPath);
        }

        private void mkDirCommand()
        {
            if (m_tree == null)
                return;
            var name = new TextBox { Dock = DockStyle.Top };
            if (showDialog("New directory", name, true) == DialogResult.OK)
                MakeDirectory(selectedDirectory(), name.Text);
        }

        private void propertiesCommand()
        {
            if (m_list.SelectedItems.Count == 1)
                showDialog("Properties", new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = m_tree.Find(selectedPaths()[0]) }, false);
        }

        private void optionsCommand()
        {
            showDialog("Options", new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = m_options }, false);
            // The settings are saved and the list rebuilt however the dialog was closed.
            Properties.Settings.Default.Save();
            refresh();
        }

        private DialogResult showDialog(string title, Control content, bool small)
        {
            using (var dialog = new Form { Text = title, Size = small ? new Size(320, 110) : new Size(460, 520), StartPosition = FormStartPosition.CenterParent })
            {
                // Docked at the bottom below the content, and the accept button, so Enter closes
                // the dialog with OK.
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                dialog.Controls.Add(content);
                dialog.Controls.Add(ok);
                dialog.AcceptButton = ok;
                return dialog.ShowDialog(this);
            }
        }

        private void doubleClick()
        {
            // Any other double-click action does nothing.
            if (m_options.DblClickAction == MyOptions.EDblClickAction.Extract)
                extractCommand();
            else if (m_options.DblClickAction == MyOptions.EDblClickAction.Property)
                propertiesCommand();
        }

        private void afterLabelEdit(object sender, LabelEditEventArgs e)
        {
            string sdPath = m_list.Items[e.Item].Text;
            // The edit is always cancelled, since refresh rebuilds the list from the tree; an
            // empty or cancelled label renames nothing.
            e.CancelEdit = true;
            if (!string.IsNullOrEmpty(e.Label))
                BeginInvoke(new Action(() => RenameEntry(sdPath, e.Label)));
        }

        // Drags the selected entries out as files of their names in a new temporary folder.
        private void dragOut()
        {
            string[] sdPaths = selectedPaths().ToArray();
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            var data = new ShellDataObject(m_tree) { FsFileNames = sdPaths };
            // FileDrop lists one path per selected entry, named after the entry, in the new
            // temporary folder.
            data.SetData(DataFormats.FileDrop, sdPaths.Select(p => Path.Combine(folder, Path.GetFileName(p))).ToArray());
            // No shell here sets the drag loop format that ShellDataObject reads.
            data.SetData("InShellDragLoop", 0);
            m_list.DoDragDrop(data, DragDropEffects.Copy);
        }
    }
}
