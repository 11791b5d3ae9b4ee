/*
 * Holds the start page where the user gathers Excel workbooks. Files come in through a
 * multi-select file dialog or a recursive folder scan, are checked for duplicates and for a
 * matching header signature, and are added as selected ExcelFile items. The first file added while
 * nothing is selected becomes SelectedExcel, whose setter copies its path into PreviewFile. Each
 * item's IsSelected change calls RefreshIsAllSelected, and setting IsAllSelected writes back to
 * every item; the shared _isUpdatingSelection flag stops the two from triggering each other.
 * NextCommand hands the selected files that still exist, with the split, merge and skip choices,
 * to a new ViewPageViewModel and shows it through MainViewModel.Instance.
 */
using PDF_Split_and_Merge.Models;
using PstSplit.Core;
using PstSplit.loggers;
using PstSplit.ToolDetails;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Aspose.Cells;
using System.Runtime.InteropServices;

namespace PstSplit.ViewModels
{
    public class HomeViewModel : ViewModelBase
    {
        /// <summary>
        /// Called only from FlushMemory, to ask Windows to trim this process's working set; the
        /// returned value is ignored.
        /// </summary>
        [DllImport("psapi.dll", EntryPoint = "EmptyWorkingSet")]
        private static extern int EmptyWorkingSet(IntPtr hwProc);
        /// <summary>
        /// Returns false and raises nothing when the new value equals the stored one. Setters that
        /// act on a true result (LoadPreview, the IsAllSelected fan-out) therefore run only on real
        /// changes. The property name comes from the calling setter through CallerMemberName.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            if (Equals(storage, value))
            {
                return false;
            }

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }
        /// <summary>
        /// Writes made straight to this field skip SetProperty, so they raise no change notice and
        /// load no preview.
        /// </summary>
        public ExcelFile? _selectedExcel;

        /// <summary>
        /// Setting a different file copies its path into PreviewFile. Setting null only clears the
        /// selection, because LoadPreview returns early on null, so Remove and RemoveAll clear
        /// PreviewFile themselves.
        /// </summary>
        public ExcelFile? SelectedExcel
        {
            get => _selectedExcel;
            set
            {
                if (SetProperty(ref _selectedExcel, value))
                {
                    LoadPreview();
                }
            }
        }

        private string? _previewFile;
        /// <summary>
        /// Holds a path string only. Remove compares it with the paths of removed items to decide
        /// whether the preview must be cleared.
        /// </summary>
        public string? PreviewFile
        {
            get => _previewFile;
            set => SetProperty(ref _previewFile, value);
        }

        public ObservableCollection<ExcelFile> ExcelFiles { get; set; } = new ObservableCollection<ExcelFile>();
        /// <summary>
        /// Computed, with no setter, so its change notice is raised by the CollectionChanged
        /// handler wired in the constructor.
        /// </summary>
        public bool IsFilesEmpty => ExcelFiles == null || ExcelFiles.Count == 0;
        public RelayCommand AddFilesCommand { get; set; }
        public RelayCommand AddFolderCommand { get; set; }
        public RelayCommand RemoveCommand { get; set; }
        public RelayCommand RemoveAllCommand { get; set; }

        public Dictionary<string, bool> m_dictForFolderSelection = new Dictionary<string, bool>();

        public RelayCommand NextCommand { get; set; }
        /// <summary>
        /// Builds the commands and hooks collection changes. Each command body catches and logs its
        /// own exceptions, so a failure shows a message box or is only logged instead of ending the
        /// app.
        /// </summary>
        public HomeViewModel()
        {
            try
            {
                ExcelFiles = new ObservableCollection<ExcelFile>();
                AddFilesCommand = new RelayCommand(o =>
                {
                    try
                    {
                        Microsoft.Win32.OpenFileDialog ofn = new Microsoft.Win32.OpenFileDialog
                        {
                            Title = "Select Excel Files",
                            Filter = "Excel Files (*.xls;*.xlsx)|*.xls;*.xlsx",
                            Multiselect = true
                        };
                        if (ofn.ShowDialog() == true)
                        {
                            foreach (string fileName in ofn.FileNames)
                            {
                                try
                                {
                                    // Paths are compared without regard to case, so C:\Data\A.xlsx
                                    // and c:\data\a.XLSX count as the same file. The user is told,
                                    // and the loop moves on to the remaining chosen files.
                                    if (ExcelFiles.Any(x =>
                                           x.Path.Equals(
                                               fileName,
                                               StringComparison.OrdinalIgnoreCase)))
                                    {
                                        System.Windows.MessageBox.Show($"This Excel file is already added:\n{
                                            Path.GetFileName(fileName)}",
                                            CToolDetails.ToolTitle,
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Information);

                                        continue;
                                    }

                                    // Checks that the file exists and that its leading bytes match
                                    // the signature for its extension. Files that fail are
                                    // reported and skipped.
                                    if (!IsValidExcelFile(fileName))
                                    {
                                        System.Windows.MessageBox.Show($"This Excel file is corrupted or cannot be read:\n{
                                            Path.GetFileName(fileName)}",
                                            CToolDetails.ToolTitle,
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Warning);

                                        continue;
                                    }

                                    FileInfo info = new FileInfo(fileName);

                                    // New items start ticked and with an empty password.
                                    ExcelFile file = new ExcelFile
                                    {
                                        FileName = info.Name,
                                        Path = fileName,
                                        Size = FormatFileSize(info.Length),
                                        IsSelected = true,
                                        Password = string.Empty
                                    };

                                    ExcelFiles.Add(file);

                                    // Only the first file added while nothing is selected becomes
                                    // the selection, and through the setter it also becomes the
                                    // preview.
                                    if (SelectedExcel == null)
                                    {
                                        SelectedExcel = file;
                                    }

                                    // The handler must be attached so that later checkbox toggles
                                    // recompute IsAllSelected. The refresh then takes in this new
                                    // ticked item, so IsAllSelected becomes true when every item
                                    // is ticked.
                                    SubscribeFileSelection(file);
                                    RefreshIsAllSelected();
                                }
                                catch (Exception ex)
                                {
                                    // A failure on one file is logged and the rest of the batch is
                                    // still processed.
                                    CLogger.GetObject().WriteLog(ex.ToString());
                                }
                            }
                            // Runs once per dialog batch and returns at once, because the
                            // collection work runs on a background task.
                            FlushMemory();
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.ToString());
                        System.Windows.MessageBox.Show("Unable to read Excel file.", CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }, o => true);
                AddFolderCommand = new RelayCommand(o =>
                {
                    try
                    {
                        Microsoft.Win32.OpenFolderDialog folderDialog = new Microsoft.Win32.OpenFolderDialog();
                        if (folderDialog.ShowDialog() == true)
                        {
                            // The scan searches all subfolders and keeps names ending in .xls or
                            // .xlsx in any case. For example, Book.XLSX is kept and Book.xlsm is
                            // dropped. ToList finishes the scan before any item is added.
                            var files = Directory
                                .EnumerateFiles(folderDialog.FolderName, "*.*", SearchOption.AllDirectories)
                                .Where(file =>
                                    file.EndsWith(".xls", StringComparison.OrdinalIgnoreCase) ||
                                    file.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                                .ToList();

                            foreach ( string? fileName in files )
                            {
                                try
                                {
                                    // Unlike AddFilesCommand, no message is shown for a duplicate
                                    // found by the folder scan.
                                    if (ExcelFiles.Any(x => x.Path.Equals(fileName, StringComparison.OrdinalIgnoreCase)))
                                    {
                                        // Skip duplicates
                                        continue;
                                    }

                                    if (!IsValidExcelFile(fileName))
                                    {
                                        System.Windows.MessageBox.Show($"This Excel file is corrupted or cannot be read:\n{
                                            Path.GetFileName(fileName)}",
                                            CToolDetails.ToolTitle,
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Warning);
                                        continue;
                                    }

                                    FileInfo info = new FileInfo(fileName);
                                    ExcelFile file = new ExcelFile
                                    {
                                        FileName = info.Name,
                                        Path = fileName,
                                        Size = FormatFileSize(info.Length),
                                        IsSelected = true,
                                        Password = string.Empty
                                    };

                                    ExcelFiles.Add(file);

                                    if (SelectedExcel == null)
                                    {
                                        SelectedExcel = file;
                                    }

                                    SubscribeFileSelection(file);
                                }
                                catch (Exception ex)
                                {
                                    CLogger.GetObject().WriteLog(ex.ToString());
                                }
                            }
                            // IsAllSelected is recomputed once for the whole folder rather than
                            // once per added file.
                            RefreshIsAllSelected();
                            FlushMemory();
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.ToString());
                        System.Windows.MessageBox.Show("Unable to read Excel files from folder.", CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }, o => true);
                // Enabled only while at least one item is ticked. The CollectionChanged handler
                // forces WPF to re-ask this after adds and removes.
                RemoveCommand = new RelayCommand(o =>
                {
                    Remove();
                },
                o => ExcelFiles.Any(x => x.IsSelected));
                // Enabled whenever the list holds any item, ticked or not.
                RemoveAllCommand = new RelayCommand(o =>
                {
                    RemoveAll();
                }, o => ExcelFiles.Any());

                NextCommand = new RelayCommand(o =>
                {
                    try
                    {
                        // Files deleted from disk since they were added are dropped here without a
                        // message. For example, three ticked items with one deleted pass two files
                        // on.
                        List<ExcelFile> excelFiles =
                            ExcelFiles
                            .Where(x => x.IsSelected)
                            .Where(x => File.Exists(x.Path))
                            .ToList();

                        if (excelFiles.Count == 0)
                        {
                            System.Windows.MessageBox.Show(
                                "No valid Excel files are available.",
                                CToolDetails.ToolTitle,
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                            return;
                        }

                        // The two-file rule uses the count left after the existence filter. Two
                        // ticked files with one missing leave one, so merge is refused.
                        if (IsMergeSelected && excelFiles.Count < 2)
                        {
                            System.Windows.MessageBox.Show(
                                "Merge requires at least two Excel files.",
                                CToolDetails.ToolTitle,
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);

                            return;
                        }

                        // A new page is built on each Next. The option flags are copied as plain
                        // bools at this moment, so later changes on this page do not reach it.
                        ViewPageViewModel vm = new ViewPageViewModel(excelFiles);

                        vm.Split = IsSplitSelected;
                        vm.Merge = IsMergeSelected;
                        vm.SkipAttachment = SkipAttachment;

                        // ViewPage keeps a reference to the page, and CurrentView is what the main
                        // window displays.
                        MainViewModel.Instance.ViewPage = vm;
                        MainViewModel.Instance.CurrentView = vm;
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.ToString());
                        System.Windows.MessageBox.Show(ex.Message,
                            "Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                }, o => true);

                // Raises IsFilesEmpty and asks WPF to re-evaluate every command's CanExecute, so
                // the Remove and Remove All buttons follow the list contents.
                ExcelFiles.CollectionChanged += (s, e) =>
                {
                    try
                    {
                        OnPropertyChanged(nameof(IsFilesEmpty));
                        CommandManager.InvalidateRequerySuggested();
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.ToString());
                    }
                };
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString());
            }
        }

        /// <summary>
        /// The ticked items are copied into a list first. Removing items while enumerating the live
        /// Where query would change the collection during enumeration.
        /// </summary>
        void Remove()
        {
            try
            {
                List<ExcelFile> selectedItems = ExcelFiles
        .Where(x => x.IsSelected)
        .ToList();

                foreach (ExcelFile item in selectedItems)
                {
                    ExcelFiles.Remove(item);
                }

                // A removed file stays neither the selection nor the preview, so a later add can
                // become the preview again.
                if (selectedItems.Any(x => x.Path == PreviewFile))
                {
                    // The null is set first and PreviewFile cleared after it, because the
                    // SelectedExcel setter leaves PreviewFile untouched on null.
                    SelectedExcel = null;
                    PreviewFile = null;
                }

                // This always ends false. Every remaining item is unticked, since the ticked ones
                // were just removed, and an empty list also yields false.
                RefreshIsAllSelected();
                FlushMemory();
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString());
            }
        }

        void RemoveAll()
        {
            try
            {
                // Nothing is removed unless the user answers Yes.
                MessageBoxResult result = System.Windows.MessageBox.Show(
                    "Do you want to remove all Excel files?",
                    CToolDetails.ToolTitle,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    ExcelFiles.Clear();
                    // Runs after Clear, so the IsAllSelected fan-out has no items to untick.
                    IsAllSelected = false;
                    SelectedExcel = null;
                    PreviewFile = null;

                    FlushMemory();
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString());
            }
        }

        /// <summary>
        /// Uses 1024 as the step between units and shows at most two decimals. For example, 1023
        /// gives "1023 Bytes", 1536 gives "1.5 KB" and 5242880 gives "5 MB". Anything of 1024 GB or
        /// more is shown in TB with no higher unit.
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            try
            {
                if (bytes < 1024)
                    return $"{bytes} Bytes";

                double kb = bytes / 1024.0;
                if (kb < 1024)
                    return $"{kb:0.##} KB";

                double mb = kb / 1024.0;
                if (mb < 1024)
                    return $"{mb:0.##} MB";

                double gb = mb / 1024.0;
                if (gb < 1024)
                    return $"{gb:0.##} GB";

                double tb = gb / 1024.0;
                return $"{tb:0.##} TB";
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString());
                return "0 Bytes";
            }
        }

        /// <summary>
        /// Only copies the path into PreviewFile. The file itself is not read here.
        /// </summary>
        void LoadPreview()
        {
            try
            {
                if (SelectedExcel == null)
                {
                    return;
                }

                PreviewFile = SelectedExcel.Path;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString());
            }
        }

        /// <summary>
        /// Re-entry guard shared by RefreshIsAllSelected and the IsAllSelected setter. It stops
        /// each of them from setting off the other.
        /// </summary>
        private bool _isUpdatingSelection = false;

        /// <summary>
        /// Sets IsAllSelected to true only when the list is non-empty and every item is ticked. For
        /// example, three ticked items give true, and unticking one gives false. The flag is raised
        /// around the assignment so that the setter stores the value without pushing it back onto
        /// the items. The flag is also reset in the catch so that a failure cannot leave it stuck
        /// on.
        /// </summary>
        private void RefreshIsAllSelected()
        {
            try
            {
                // True while the IsAllSelected setter is looping over items. Each item's change
                // lands here and is ignored until the loop ends.
                if (_isUpdatingSelection)
                {
                    return;
                }

                _isUpdatingSelection = true;

                IsAllSelected =
                    ExcelFiles.Count > 0 &&
                    ExcelFiles.All(f => f.IsSelected);

                _isUpdatingSelection = false;
            }
            catch (Exception ex)
            {
                _isUpdatingSelection = false;
                CLogger.GetObject().WriteLog(ex.ToString());
            }
        }

        void SubscribeFileSelection(ExcelFile fileItem)
        {
            try
            {
                if (fileItem == null)
                {
                    return;
                }

                // Reacts only to IsSelected changes; other property changes on the item are
                // ignored.
                fileItem.PropertyChanged += (s, e) =>
                {
                    try
                    {
                        if (e.PropertyName == nameof(ExcelFile.IsSelected))
                        {
                            RefreshIsAllSelected();
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.ToString());
                    }
                };
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString());
            }
        }

        private bool _isAllSelected;

        /// <summary>
        /// Ticking or unticking the header box sets every item to the same value. For example,
        /// unticking with three items leaves all three unticked. Nothing happens when the value is
        /// unchanged.
        /// </summary>
        public bool IsAllSelected
        {
            get => _isAllSelected;
            set
            {
                try
                {
                    if (SetProperty(ref _isAllSelected, value))
                    {
                        // The value came from RefreshIsAllSelected, so it is only stored and
                        // announced, not copied to the items.
                        if (_isUpdatingSelection)
                        {
                            return;
                        }

                        // Raising the flag makes each item's PropertyChanged call return early
                        // instead of recomputing IsAllSelected halfway through the loop.
                        _isUpdatingSelection = true;


                        foreach ( ExcelFile? file in ExcelFiles )
                        {
                            file.IsSelected = value;
                        }

                        _isUpdatingSelection = false;
                    }
                }
                catch (Exception ex)
                {
                    _isUpdatingSelection = false;
                    CLogger.GetObject().WriteLog(ex.ToString());
                }
            }
        }


        /// <summary>
        /// Split starts on and Merge off. NextCommand copies both to the next page, and Merge also
        /// requires at least two existing files there.
        /// </summary>
        private bool _isSplitSelected = true;

        public bool IsSplitSelected
        {
            get => _isSplitSelected;
            set => SetProperty(ref _isSplitSelected, value);
        }

        private bool _isMergeSelected;

        public bool IsMergeSelected
        {
            get => _isMergeSelected;
            set => SetProperty(ref _isMergeSelected, value);
        }

        /// <summary>
        /// Passed unchanged to ViewPageViewModel.SkipAttachment by NextCommand.
        /// </summary>
        bool _skipAttachment = false;
        public bool SkipAttachment
        {
            get => _skipAttachment;
            set => SetProperty(ref _skipAttachment, value);
        }
        /// <summary>
        /// A file passes only if it exists, has an .xls or .xlsx extension in any case, and starts
        /// with the fixed byte signature for that extension. Any other extension returns false, and
        /// any I/O exception is logged and treated as invalid. FileShare.ReadWrite lets the check
        /// open a workbook that another process has open for writing.
        /// </summary>
        private bool IsValidExcelFile(string file)
        {
            try
            {
                if (!File.Exists(file))
                {
                    return false;
                }

                string extension = Path.GetExtension(file);

                if (extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
                {
                    using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // The length check guarantees four bytes are there, so ReadByte cannot
                        // return -1 in the comparison below.
                        if (stream.Length < 4)
                        {
                            return false;
                        }

                        // The && chain stops reading at the first byte that does not match.
                        return
                            stream.ReadByte() == 0x50 &&
                            stream.ReadByte() == 0x4B &&
                            stream.ReadByte() == 0x03 &&
                            stream.ReadByte() == 0x04;
                    }
                }

                if (extension.Equals(".xls", StringComparison.OrdinalIgnoreCase))
                {
                    using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // Eight bytes are needed, one for each signature entry.
                        if (stream.Length < 8)
                        {
                            return false;
                        }

                        int[] signature =
                        {
                0xD0,
                0xCF,
                0x11,
                0xE0,
                0xA1,
                0xB1,
                0x1A,
                0xE1
            };

                        // Bytes are compared one at a time, and the loop returns false at the
                        // first mismatch.
                        for (int i = 0; i < signature.Length; i++)
                        {
                            if (stream.ReadByte() != signature[i])
                            {
                                return false;
                            }
                        }

                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Tries to load the workbook with Aspose.Cells. Only the incorrect-password error leads to
        /// a prompt; any other load error is logged and returns false. On success, the entered
        /// password comes back through the out value, and it stays empty when none was needed.
        /// </summary>
        private bool TryOpenExcel(string filePath, out string password)
        {
            password = string.Empty;

            try
            {
                using (Aspose.Cells.Workbook workbook = new Aspose.Cells.Workbook(filePath))
                {
                    return true;
                }
            }
            catch (Aspose.Cells.CellsException ex) when (ex.Code == Aspose.Cells.ExceptionType.IncorrectPassword)
            {

                // Keeps prompting until the password works, the input is blank (which is also what
                // InputBox returns on Cancel), or an error other than a wrong password occurs.
                while (true)
                {
                    try
                    {
                        string input = Microsoft.VisualBasic.Interaction.InputBox(
                            $"'{Path.GetFileName(filePath)}' is password protected.\n\nEnter Excel password:",
                            CToolDetails.ToolTitle,
                            "");

                        if (string.IsNullOrWhiteSpace(input))
                        {
                            return false;
                        }

                        Aspose.Cells.LoadOptions options = new Aspose.Cells.LoadOptions
                        {
                            Password = input
                        };

                        using (Aspose.Cells.Workbook workbook = new Aspose.Cells.Workbook(filePath, options))
                        {
                            password = input;
                            return true;
                        }
                    }
                    catch (Aspose.Cells.CellsException retryEx) when
                    (retryEx.Code == Aspose.Cells.ExceptionType.IncorrectPassword)
                    {

                        // After the warning, the loop asks for the password again.
                        System.Windows.MessageBox.Show("Incorrect password.", CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Warning);

                    }
                    catch (Exception innerEx)
                    {
                        CLogger.GetObject().WriteLog(innerEx.ToString());
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString());
                return false;
            }
        }

        public static void FlushMemory()
        {
            // The work runs on a thread-pool task that is not awaited, so the caller, usually a UI
            // command, returns at once. Any exception inside the task is swallowed.
            Task.Run(() =>
            {
                try
                {
                    // The Optimized mode leaves it to the GC whether a full collection actually
                    // happens. Waiting for finalizers lets the objects they release be reclaimed
                    // before the working set is trimmed.
                    GC.Collect(2, GCCollectionMode.Optimized);
                    GC.WaitForPendingFinalizers();

                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    {
                        EmptyWorkingSet(System.Diagnostics.Process.GetCurrentProcess().Handle);
                    }
                }
                catch
                {

                }
            });
        }

    }

}
