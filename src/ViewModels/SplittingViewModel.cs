/*
 * Runs one split or merge job over spreadsheet files and reports its progress to a WPF screen. The
 * constructor stores the inputs and calls StartProcess, which checks the licence, creates a
 * timestamped session folder, counts the work rows on the thread pool, starts a 50 ms UI timer and
 * then runs ProcessFiles on the thread pool. ProcessFiles either splits each file by record count,
 * row count or estimated size through Aspose.Cells and writes the parts with SaveOutputFile, or
 * runs one of three merge modes once for all files. Worker code writes progress into lock-guarded
 * fields that the timer tick reads, and it changes bound state through RunOnUI. A stop cancels
 * _cts, and ThrowIfStopped turns that into an OperationCanceledException at the next check.
 */
using PDF_Split_and_Merge.Models;
using PstSplit.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace PstSplit.ViewModels
{
    /// <summary>
    /// Each instance serves a single run: the constructor starts the work, and the counters, output
    /// folders and record counts all belong to that run.
    /// </summary>
    public class SplittingViewModel : ViewModelBase
    {
        #region Windows Memory API

        /// <summary>
        /// Win32 psapi call that takes as many pages as it can out of the working set of the
        /// process behind the handle. ReleaseLargeFileMemory calls it after forcing garbage
        /// collection.
        /// </summary>
        [DllImport("psapi.dll")]
        private static extern int EmptyWorkingSet(IntPtr hwProc);

        #endregion

        #region Properties

        /// <summary>
        /// Holds the caller's list object itself. MergeExcel reorders it in place to put the
        /// primary file first, so whoever passed the list sees the new order too.
        /// </summary>
        private List<ExcelFile> _selectedFiles;
        private readonly ObservableCollection<SourceNode> _nodes;

        /// <summary>
        /// The split options are also read in merge mode, through HasHeaderRowEnabled and
        /// KeepFirstRows, so they need to be non-null for merges as well.
        /// </summary>
        private readonly SplitOptions _splitOptions;
        private readonly MergeOptions _mergeOptions;

        /// <summary>
        /// _isSplit chooses between splitting and merging in ProcessFiles and CreateOutputFolders,
        /// while _isMerge only changes how HasHeaderRowEnabled reads the options.
        /// </summary>
        private readonly bool _isSplit;
        private readonly bool _isMerge;

        /// <summary>
        /// Number of data rows per sheet that a demo licence keeps. The counting and split code
        /// adds the kept header rows on top of it, while some merge paths count header rows inside
        /// it.
        /// </summary>
        private const int DemoRowLimit = 25;
        /// <summary>
        /// Set once in StartProcess, before any counting or splitting, and read after that from the
        /// worker thread.
        /// </summary>
        private bool _isDemoVersion;

        private int _totalFiles = 0;

        /// <summary>
        /// Counts files that ProcessFiles has finished, whatever their result. It feeds
        /// ProcessedCount and the "Processed X of Y" text.
        /// </summary>
        private int _completedFiles = 0;

        /// <summary>
        /// Raised by UpdateProcessResult every time AddProcessedFile is called. ProcessFiles
        /// compares _successCount before and after a split, and a non-zero _failedCount turns the
        /// final message into a warning.
        /// </summary>
        private int _successCount = 0;
        private int _failedCount = 0;

        /// <summary>
        /// _totalWorkRows is the denominator of the overall progress bar, and _completedWorkRows
        /// adds up the tracked rows of finished files. Both are read under _progressSync by the
        /// timer tick.
        /// </summary>
        private long _totalWorkRows = 0;
        private long _completedWorkRows = 0;

        private DispatcherTimer _liveProgressTimer;
        /// <summary>
        /// Guards the _live* fields and the two work-row totals, which the worker thread writes and
        /// the UI timer tick reads.
        /// </summary>
        private readonly object _progressSync = new object();
        /// <summary>
        /// Rows done and rows expected in the file being processed, plus its name.
        /// UpdateLiveProgress writes them and LiveProgressTimer_Tick shows them.
        /// </summary>
        private long _liveCurrentFileRows = 0;
        private long _liveCurrentFileTotalRows = 0;
        private string _liveCurrentFileName = "";

        public RelayCommand HomeCommand { get; set; }
        public RelayCommand OpenDestinationPathCommand { get; set; }
        public RelayCommand StopCommand { get; set; }
        /// <summary>
        /// Starts as true so the screen shows the running state as soon as the view model exists,
        /// before StartProcess resets it.
        /// </summary>
        private bool _isProcessing = true;
        public bool IsProcessing
        {
            get => _isProcessing;
            set
            {
                SetProperty(ref _isProcessing, value);
            }
        }
        private bool _isCompleted;

        public bool IsCompleted
        {
            get => _isCompleted;
            set
            {
                SetProperty(ref _isCompleted, value);
            }
        }
        private String _destinationPath;

        /// <summary>
        /// Unlike the SetProperty-based properties, the setter raises a change notice on every
        /// assignment, even when the value is the same. CreateOutputFolders builds the session
        /// folder under this path.
        /// </summary>
        public string DestinationPath
        {
            get => _destinationPath;
            set
            {
                _destinationPath = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// These read-only aliases return other properties' values and raise no change notice of
        /// their own, so a binding to them is refreshed only when something else raises a notice
        /// for their names.
        /// </summary>
        public int TotalFiles
        {
            get => _totalFiles;
        }

        public int CurrentItemCount
        {
            get => ProcessedCount;
        }

        public string StatusMessage
        {
            get => Status;
        }

        /// <summary>
        /// The cast truncates the double, so a Recordrow of 12.9 reads as 12.
        /// </summary>
        public int Row
        {
            get => (int)Recordrow;
        }

        public double ProgressValue
        {
            get => Progress;
        }
        private bool _isCancelled;

        private string _destinationFolder;
        public string DestinationFolder
        {
            get { return _destinationFolder; }
            set { SetProperty(ref _destinationFolder, value); }
        }

        private string _currentFileName = "";
        public string CurrentFileName
        {
            get => _currentFileName;
            set => SetProperty(ref _currentFileName, value);
        }

        private int _processedCount;
        public int ProcessedCount
        {
            get => _processedCount;
            set => SetProperty(ref _processedCount, value);
        }

        private double _progress;
        public double Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
        }

        private bool _isIndeterminateProgress = true;
        public bool IsIndeterminateProgress
        {
            get => _isIndeterminateProgress;
            set => SetProperty(ref _isIndeterminateProgress, value);
        }

        private string _status = "Processing...";
        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }
        /// <summary>
        /// Live row count of the current file. The timer tick writes it, and Row exposes it as an
        /// int.
        /// </summary>
        public double _recordrow;
        public double Recordrow
        {
            get => _recordrow;
            set => SetProperty(ref _recordrow, value);
        }

        /// <summary>
        /// One token source serves the whole run. StopCommand is the only code that cancels it. The
        /// work sees the stop only at its explicit checks between rows, sheets, parts and files, so
        /// a library load or save that has already started runs to its end.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>
        /// One row per input file, or per merge result. Rows are looked up by FileName ignoring
        /// case, and they are changed on the UI thread through RunOnUI, as a WPF-bound collection
        /// requires.
        /// </summary>
        public ObservableCollection<ProcessedFileInfo> ProcessedFiles { get; set; }
            = new ObservableCollection<ProcessedFileInfo>();
        /// <summary>
        /// Data rows written per source file name. ResetOutputRecordCount sets the entry to zero
        /// when a split starts, SaveOutputFile adds to it for each part, and
        /// PublishOutputRecordCount copies it to the file's row.
        /// </summary>
        private readonly Dictionary<string, int> _outputRecordCounts = new Dictionary<string, int>();
        /// <summary>
        /// Timestamped folder made by CreateOutputFolders. It stays empty until then, and
        /// OpenDestinationPath opens it when it exists.
        /// </summary>
        private string _sessionFolder = "";
        /// <summary>
        /// Output subfolder for each source path. It is filled only when splitting with
        /// CreateFolder set, and its keys compare with the default, case-sensitive string rules.
        /// </summary>
        private readonly Dictionary<string, string> _excelFolders = new Dictionary<string, string>();

        /// <summary>
        /// Data-row totals per source path from CalculateTotalWorkRows. Paths compare ignoring
        /// case, and a path with no entry reads as 0 rows.
        /// </summary>
        private readonly Dictionary<string, long> _fileWorkRows =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        #endregion

        /// <summary>
        /// Compares with object.Equals, so value types are boxed. It returns false and raises
        /// nothing when the value is unchanged; otherwise it stores the value and raises the notice
        /// under the calling property's name.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(storage, value))
                return false;

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        #region Constructor

        /// <summary>
        /// Stores the inputs and starts the run right away. Because StartProcess is async void, its
        /// synchronous part (the licence check, a possible demo message box and folder creation)
        /// runs before the constructor returns, and the rest goes on after its first await.
        /// </summary>
        public SplittingViewModel(
             List<ExcelFile> selectedFiles,
             ObservableCollection<SourceNode> nodes,
             SplitOptions splitOptions,
             MergeOptions mergeOptions,
             string destinationPath,
             bool isSplit,
             bool isMerge, int recordrow)
        {
            _selectedFiles = selectedFiles;
            _nodes = nodes;
            _splitOptions = splitOptions;
            _mergeOptions = mergeOptions;
            _isSplit = isSplit;
            _isMerge = isMerge;
            _destinationPath = destinationPath;
            // Set here so TotalFiles has a value right away; StartProcess sets it again from the
            // same list.
            _totalFiles = _selectedFiles.Count;
            _recordrow = recordrow;

            Status = "Preparing...";

            OpenDestinationPathCommand = new RelayCommand(OpenDestinationPath);
            // After a Yes answer it only switches MainViewModel's current view to HomePage; _cts
            // is left as it is.
            HomeCommand = new RelayCommand(o =>
            {
                if (MessageBox.Show(
                    "Do you want to go back to Home?",
                    PstSplit.ToolDetails.CToolDetails.ToolName,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question
                ) == MessageBoxResult.Yes)
                {
                    MainViewModel.Instance.CurrentView = MainViewModel.Instance.HomePage;
                }
            });
            // Cancels the token and stops the live progress timer first, then sets the UI to
            // aborted. The worker notices the stop at its next check, so the row in progress may
            // still finish.
            StopCommand = new RelayCommand(o =>
            {
                if (MessageBox.Show(
                    "Are you sure you want to stop the process?",
                    PstSplit.ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question
                ) != MessageBoxResult.Yes)
                    return;

                _cts.Cancel();
                StopLiveProgressTimer();

                // A command runs on the UI thread, so RunOnUI runs this block at once rather than
                // queuing it.
                RunOnUI(() =>
                {
                    Status = "Aborted By User";
                    IsProcessing = false;
                    IsCompleted = true;
                    IsIndeterminateProgress = false;
                    CurrentFileStatus = "Aborted By User";
                });
            });

            // Not awaited, because StartProcess is async void and handles its own exceptions.
            StartProcess();
        }

        /// <summary>
        /// Runs on the thread pool from StartProcess. For each file and each selected sheet it
        /// counts the data rows, which is MaxDataRow + 1 minus the header rows and is capped at 25
        /// in demo mode. It stores each file's sum in _fileWorkRows and returns the grand total. A
        /// missing file still gets an entry, with 0 rows.
        /// </summary>
        private long CalculateTotalWorkRows()
        {
            try
            {
                long total = 0;
                _fileWorkRows.Clear();

                foreach (var excel in _selectedFiles)
                {
                    // A stop during counting rises as OperationCanceledException, and
                    // StartProcess's cancel handler catches it.
                    ThrowIfStopped();

                    long fileTotal = 0;
                    if (File.Exists(excel.Path))
                    {
                        // GetSelectedSheetIndexes opens the workbook on its own and throws on an
                        // impossible sheet range. That throw leaves through the general catch and
                        // fails the whole run.
                        var sheetIndexes = GetSelectedSheetIndexes(excel.Path);
                        using (var workbook = new Aspose.Cells.Workbook(excel.Path))
                        {
                            foreach (var sheetIndex in sheetIndexes)
                            {
                                ThrowIfStopped();
                                var sheet = workbook.Worksheets[sheetIndex];
                                // MaxDataRow is zero-based and is -1 on an empty sheet, so lastRow
                                // is the row count, and 0 for an empty sheet.
                                var lastRow = sheet.Cells.MaxDataRow + 1;

                                // With headers on, KeepFirstRows is raised to at least 1 and held
                                // to the sheet size: a KeepFirstRows of 0 gives 1, and 3 on a
                                // 2-row sheet gives 2.
                                var headerCount = HasHeaderRowEnabled
                                    ? Math.Min(Math.Max(1, _splitOptions.KeepFirstRows), lastRow)
                                    : 0;

                                var rowsExcludingHeader = Math.Max(0, lastRow - headerCount);
                                // The cap applies per sheet. A sheet with 40 data rows counts as
                                // 25, which matches how many rows the split loops read in demo
                                // mode.
                                if (_isDemoVersion)
                                    rowsExcludingHeader = Math.Min(rowsExcludingHeader, DemoRowLimit);

                                fileTotal += rowsExcludingHeader;
                            }
                        }
                    }

                    _fileWorkRows[excel.Path] = fileTotal;
                    total += fileTotal;
                }

                return total;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Logged and rethrown, so StartProcess's general handler marks the run Failed and
                // shows the message.
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 497, "CalculateTotalWorkRows");
                throw;

            }
        }

        /// <summary>
        /// Reads the total that CalculateTotalWorkRows cached instead of opening the workbook
        /// again. A file it never counted reads as 0.
        /// </summary>
        private long GetTrackedFileWorkRows(ExcelFile excel)
        {
            try
            {
                return _fileWorkRows.TryGetValue(excel.Path, out var rows)
                    ? rows
                    : 0;

            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 521, "GetTrackedFileWorkRows");
                return 0;

            }
        }

        /// <summary>
        /// Stops any earlier timer first, so only one Tick handler is ever attached. The timer runs
        /// every 50 ms at Render priority on the application dispatcher, so each tick runs on the
        /// UI thread.
        /// </summary>
        private void StartLiveProgressTimer()
        {
            try
            {
                StopLiveProgressTimer();

                _liveProgressTimer = new DispatcherTimer(
                    DispatcherPriority.Render,
                    Application.Current.Dispatcher);
                _liveProgressTimer.Interval = TimeSpan.FromMilliseconds(50);
                _liveProgressTimer.Tick += LiveProgressTimer_Tick;
                _liveProgressTimer.Start();
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 550, "StartLiveProgressTimer");

            }
        }

        /// <summary>
        /// Unhooks the handler and drops the reference, so a later StartLiveProgressTimer builds a
        /// new timer and a stopped one fires no more ticks.
        /// </summary>
        private void StopLiveProgressTimer()
        {
            try
            {
                if (_liveProgressTimer == null)
                    return;

                _liveProgressTimer.Stop();
                _liveProgressTimer.Tick -= LiveProgressTimer_Tick;
                _liveProgressTimer = null;

            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 572, "StopLiveProgressTimer");

            }
        }

        /// <summary>
        /// Takes a snapshot of the shared values under the lock, then does all the math and
        /// property setting outside it, so the worker never waits on UI work. Example: total 200,
        /// completed 80, current file at 30 of 50 rows gives 110 projected rows, which is 55%.
        /// </summary>
        private void LiveProgressTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                string fileName;
                long currentFileRows;
                long currentFileTotalRows;
                long completedWorkRows;
                long totalWorkRows;

                lock (_progressSync)
                {
                    currentFileRows = _liveCurrentFileRows;
                    currentFileTotalRows = _liveCurrentFileTotalRows;
                    completedWorkRows = _completedWorkRows;
                    totalWorkRows = _totalWorkRows;
                    fileName = _liveCurrentFileName;
                }

                // Before StartProcess has stored the total there is nothing to show, so the tick
                // does nothing.
                if (totalWorkRows <= 0)
                    return;

                // Holds the file's rows between 0 and the file's expected total, and the
                // projection between 0 and the overall total: 60 rows against an expected 50
                // counts as 50.
                currentFileRows = Math.Max(0, Math.Min(currentFileRows, currentFileTotalRows));
                long projectedRows = completedWorkRows + currentFileRows;
                projectedRows = Math.Max(0, Math.Min(projectedRows, totalWorkRows));

                double percent = (projectedRows * 100.0) / totalWorkRows;

                if (percent < 0)
                    percent = 0;

                if (percent > 100)
                    percent = 100;

                // The text uses the floor, so 99.7% reads as 99% until FinishProcess sets 100.
                int percentText = (int)Math.Floor(percent);
                Progress = percent;
                Recordrow = currentFileRows;

                if (!string.IsNullOrWhiteSpace(fileName))
                    CurrentFileName = fileName;

                CurrentFileStatus = "Processing";
                Status = $"Processing {fileName} - {percentText}%";

                var processedFile = ProcessedFiles
                    .FirstOrDefault(x => x.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase));

                // A row with a final status keeps it and its count; only rows still Pending or
                // Processing are updated.
                if (processedFile != null &&
                    (string.Equals(processedFile.Status, "Pending", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(processedFile.Status, "Processing", StringComparison.OrdinalIgnoreCase)))
                {
                    processedFile.Recordrow = (int)Math.Min(currentFileRows, int.MaxValue);
                    processedFile.Status = "Processing";
                }

            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 680, "LiveProgressTimer_Tick");


            }
        }

        /// <summary>
        /// Called from the worker for each data row read. It only stores numbers under the lock;
        /// the timer turns them into UI updates at most every 50 ms, so the worker never calls into
        /// the UI per row. Negative values are stored as 0.
        /// </summary>
        private void UpdateLiveProgress(
            ExcelFile excel,
            long currentFileRows,
            long currentFileTotalRows)
        {
            try
            {
                lock (_progressSync)
                {
                    _liveCurrentFileRows = Math.Max(0, currentFileRows);
                    _liveCurrentFileTotalRows = Math.Max(0, currentFileTotalRows);
                    _liveCurrentFileName = excel.FileName;
                }
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 710, "UpdateLiveProgress");


            }
        }

        private void UpdateLiveProgress(
            ExcelFile excel,
            long currentFileRows,
            long currentFileTotalRows,
            string status)
        {
            UpdateLiveProgress(excel, currentFileRows, currentFileTotalRows);
        }

        #endregion

        #region Process

        /// <summary>
        /// Drives the whole run in this order: licence, reset, folders, counting on the pool,
        /// timer, processing on the pool, finish. Each await resumes on the UI thread, so
        /// FinishProcess and the catch blocks run there.
        /// </summary>
        private async void StartProcess()
        {
            try
            {
                var lic = new LicenseApi.LicenseController(
                    PstSplit.ToolDetails.CToolDetails.ToolId,
                    PstSplit.ToolDetails.CToolDetails.ToolName);

                // Asks the licence controller for the tool version. A Demo result switches on the
                // 25-row limits everywhere else.
                var licenceStatus = lic.GetLicenceStatus(150000);
                _isDemoVersion = licenceStatus == LicenseApi.ToolVersion.Demo;

                if (_isDemoVersion)
                {
                    // The message box blocks here, before any folder is made or any row is
                    // counted.
                    MessageBox.Show(
                        "Demo version processes only the first 25 records.\nProfessional version processes all records.",
                        PstSplit.ToolDetails.CToolDetails.ToolTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information
                    );
                }

                _totalFiles = _selectedFiles.Count;
                _completedFiles = 0;
                _successCount = 0;
                _failedCount = 0;
                _completedWorkRows = 0;
                _totalWorkRows = 0;

                Progress = 0;
                ProcessedCount = 0;

                Recordrow = 0;
                IsCompleted = false;
                IsProcessing = true;
                IsIndeterminateProgress = false;
                CurrentFileName = "";
                CurrentFileStatus = "";
                Status = "Preparing...";

                // Runs on the UI thread. If it fails, the general catch below shows the error and
                // marks the run Failed.
                CreateOutputFolders();

                // Counting opens every workbook, so it runs on the thread pool to keep the screen
                // responsive.
                _totalWorkRows = await Task.Run(CalculateTotalWorkRows);

                // The tick skips its work while the total is 0 or less. With a forced 1, a job
                // with no data rows shows 0% until FinishProcess sets 100.
                if (_totalWorkRows <= 0)
                    _totalWorkRows = 1;

                // Clears the live values so the first tick does not show numbers left from before.
                lock (_progressSync)
                {
                    _liveCurrentFileRows = 0;
                    _liveCurrentFileTotalRows = 0;
                    _liveCurrentFileName = "";
                }

                // Back on the UI thread after the await, so this runs inline.
                RunOnUI(() =>
                {
                    Progress = 0;
                    Recordrow = 0;
                    Status = "Processing 0%";
                });

                StartLiveProgressTimer();

                // ProcessFiles returns normally after most stops, so the cancellation is checked
                // after it.
                await Task.Run(ProcessFiles);

                // Skipping FinishProcess keeps the "Aborted By User" state that StopCommand set
                // and avoids the completion message.
                if (_cts.IsCancellationRequested)
                {
                    StopLiveProgressTimer();
                    return;
                }

                FinishProcess();
            }
            catch (OperationCanceledException)
            {
                RunOnUI(() =>
                {
                    Status = "Process Stopped";
                    IsProcessing = false;
                    IsCompleted = true;
                    IsIndeterminateProgress = false;
                    CurrentFileStatus = "Stopped";
                });

                MessageBox.Show(
                    "Processing cancelled.",
                    PstSplit.ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 830, "StartProcess");

                StopLiveProgressTimer();
                RunOnUI(() =>
                {
                    Status = "Failed";
                    IsProcessing = false;
                    IsCompleted = true;
                    IsIndeterminateProgress = false;
                    CurrentFileStatus = "Failed";
                });

                MessageBox.Show(
                    ex.Message,
                    PstSplit.ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Uses the same per-sheet formula as CalculateTotalWorkRows for one path, but reads the
        /// workbook again. Each split method calls it as the denominator for its live progress.
        /// Errors other than a stop give 0.
        /// </summary>
        private long GetFileWorkRows(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return 0;

                long count = 0;
                var sheetIndexes = GetSelectedSheetIndexes(path);
                using (var workbook = new Aspose.Cells.Workbook(path))
                {
                    foreach (var sheetIndex in sheetIndexes)
                    {
                        ThrowIfStopped();
                        var sheet = workbook.Worksheets[sheetIndex];
                        var lastRow = sheet.Cells.MaxDataRow + 1;

                        var headerCount = HasHeaderRowEnabled
                            ? Math.Min(Math.Max(1, _splitOptions.KeepFirstRows), lastRow)
                            : 0;

                        var rowsExcludingHeader = Math.Max(0, lastRow - headerCount);

                        if (_isDemoVersion)
                            rowsExcludingHeader = Math.Min(rowsExcludingHeader, DemoRowLimit);

                        count += rowsExcludingHeader;
                    }
                }

                return count;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 910, "GetFileWorkRows");
                return 0;

            }
        }


        /// <summary>
        /// Runs on the thread pool. For each file it resets the live progress, checks the licence,
        /// validates the source, then splits it or runs the single merge pass, and records the
        /// result. Every file ends in the finally block, which frees memory.
        /// </summary>
        private void ProcessFiles()
        {
            try
            {
                // The action is queued on the dispatcher, which runs queued actions in order, so
                // the Pending rows exist before the status updates this thread queues later. Merge
                // modes seed their own rows.
                RunOnUI(() =>
                {
                    ProcessedFiles.Clear();

                    if (_isSplit)
                    {
                        foreach (var excel in _selectedFiles)
                        {
                            ProcessedFiles.Add(
                                new ProcessedFileInfo
                                {
                                    FileName = excel.FileName,
                                    Size = excel.Size,
                                    Status = "Pending",
                                    Recordrow = 0
                                });
                        }
                    }
                });

                foreach (var excel in _selectedFiles)
                {
                    // Points the live progress at this file with 0 rows done before any work
                    // starts on it.
                    long currentExcelWorkRows = GetTrackedFileWorkRows(excel);
                    UpdateLiveProgress(excel, 0, currentExcelWorkRows);
                    try
                    {
                        // The licence is asked about again for each file. On a Lite licence each
                        // file has to be accepted as an item, and a NOK answer shows the reason
                        // and ends the loop.
                        var lic = new LicenseApi.LicenseController(
                            PstSplit.ToolDetails.CToolDetails.ToolId,
                            PstSplit.ToolDetails.CToolDetails.ToolName);

                        var licenseStatus = lic.GetLicenceStatus(150000);

                        if (licenseStatus == LicenseApi.ToolVersion.Lite)
                        {
                            string errorAddingThisFileInLic = "License Limit Exceeded";

                            var itemStatus = lic.GetItemStatusOnAddItem(
                                PstSplit.ToolDetails.CToolDetails.ModuleId,
                                PstSplit.ToolDetails.CToolDetails.ModuleName,
                                excel.Path,
                                ref errorAddingThisFileInLic
                            );

                            if (itemStatus == LicenseApi.ItemStatus.NOK)
                            {
                                RunOnUI(() =>
                                {
                                    MessageBox.Show(
                                        errorAddingThisFileInLic,
                                        PstSplit.ToolDetails.CToolDetails.ToolTitle,
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Information
                                    );
                                });

                                // Ends the loop, so the files left keep their Pending rows. The
                                // token is not cancelled, so StartProcess still runs
                                // FinishProcess. The finally block below still runs.
                                break;
                            }
                        }

                        // Returns without touching the row; StartProcess sees the cancelled token
                        // and skips the finish.
                        if (_cts.IsCancellationRequested)
                            return;

                        RunOnUI(() =>
                        {
                            CurrentFileName = excel.FileName;
                            CurrentFileSize = excel.Size;
                            CurrentFileStatus = "Processing";
                            Status = $"Processing {excel.FileName}";
                            UpdateProcessedFileStatus(excel.FileName, "Processing");
                        });

                        // ValidateSourceExcel has already added the failure row and counted it,
                        // and has removed the file from the home page list.
                        if (!ValidateSourceExcel(excel))
                        {
                            UpdateProcessedFileStatus(excel.FileName, "Source file not found");

                            _completedFiles++;

                            RunOnUI(() =>
                            {
                                ProcessedCount = _completedFiles;
                            });

                            continue;
                        }

                        // The split methods record their own result; only a "Completed" one
                        // raises _successCount, which this worker thread alone changes.
                        int successBefore = _successCount;

                        if (_isSplit)
                        {
                            SplitExcel(excel);
                        }
                        else
                        {
                            // The merge handles every selected file in one call, so the loop ends
                            // after the first pass.
                            MergeExcel();
                            break;
                        }

                        if (_cts.IsCancellationRequested)
                        {
                            UpdateProcessedFileStatus(excel.FileName, "Aborted By User");

                            RunOnUI(() =>
                            {
                                CurrentFileStatus = "Aborted By User";
                            });

                            return;
                        }

                        // Example: if the counter was 3 and is now 4, the split succeeded. A split
                        // that recorded "Failed", "Invalid Size" or a similar status leaves it at
                        // 3.
                        bool splitCompleted = _successCount > successBefore;

                        // Failure statuses that the split methods wrote are kept; only success is
                        // written again here.
                        if (splitCompleted)
                            UpdateProcessedFileStatus(excel.FileName, "Completed");

                        RunOnUI(() =>
                        {
                            CurrentFileStatus = splitCompleted ? "Completed" : "Failed";
                        });

                        _completedFiles++;

                        RunOnUI(() =>
                        {
                            ProcessedCount = _completedFiles;
                            Status = $"Processed {_completedFiles} of {_totalFiles} file(s)";
                        });
                    }
                    catch (OperationCanceledException)
                    {
                        UpdateProcessedFileStatus(excel.FileName, "Aborted By User");

                        RunOnUI(() =>
                        {
                            CurrentFileStatus = "Aborted By User";
                        });

                        return;
                    }
                    catch (Exception ex)
                    {
                        loggers.CLogger.GetObject().WriteLog(ex.ToString(), 1079, "ProcessFiles");
                        UpdateProcessedFileStatus(excel.FileName, "Failed");

                        RunOnUI(() =>
                        {
                            CurrentFileStatus = "Failed";
                        });

                        _completedFiles++;

                        RunOnUI(() =>
                        {
                            ProcessedCount = _completedFiles;
                            Status = $"Processed {_completedFiles} of {_totalFiles} file(s)";
                        });
                    }
                    finally
                    {
                        // Runs after every file, including those left through break, continue or
                        // return.
                        ReleaseLargeFileMemory();
                    }

                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 1113, "ProcessFiles");
                throw;
            }
        }

        #endregion

        #region Output Folder Management
        /// <summary>
        /// Creates the session folder under DestinationPath from a fixed prefix and the local time
        /// down to the second. Two runs started in the same second would share a folder, since
        /// CreateDirectory does nothing for a folder that already exists. Only splits with
        /// CreateFolder set also get a subfolder per source file.
        /// </summary>
        private void CreateOutputFolders()
        {
            string timeStamp = DateTime.Now
                .ToString("yyyyMMdd-HH-mm-ss");

            string baseDestination = DestinationPath;

            _sessionFolder = Path.Combine(
                baseDestination,
                "Solrevo Excel Split and Merge_" + timeStamp
            );

            Directory.CreateDirectory(_sessionFolder);

            // Merges write into the "Merged Excel" subfolder that GetMergeOutputFolder creates, so
            // they need no per-file folders.
            if (!_isSplit)
                return;

            if (!_splitOptions.CreateFolder)
                return;

            foreach (var excel in _selectedFiles)
            {
                // The name comes from the file name without its extension, and each character that
                // Path.GetInvalidFileNameChars lists becomes '_'.
                string excelName = MakeValidFolderName(
                    Path.GetFileNameWithoutExtension(excel.FileName)
                );

                int i = 1;
                string uniqueName = excelName;

                // Picks the first free name: two inputs named Report.xlsx get "Report" and then
                // "Report_1".
                while (Directory.Exists(Path.Combine(_sessionFolder, uniqueName)))
                {
                    uniqueName = $"{excelName}_{i}";
                    i++;
                }

                string excelFolder = Path.Combine(_sessionFolder, uniqueName);

                Directory.CreateDirectory(excelFolder);

                // Keyed by the full path, so two inputs with the same file name from different
                // folders still get separate folders.
                _excelFolders[excel.Path] = excelFolder;
            }
        }
        /// <summary>
        /// Falls back to the session folder when per-file folders are off or the path has no entry.
        /// </summary>
        private string GetExcelOutputFolder(ExcelFile excel)
        {
            if (!_splitOptions.CreateFolder)
                return _sessionFolder;

            if (_excelFolders.TryGetValue(excel.Path, out var folder))
                return folder;

            return _sessionFolder;
        }
        private string BuildOutputPath(ExcelFile excel, string fileName)
        {
            return Path.Combine(
            GetExcelOutputFolder(excel),
            fileName);
        }

        /// <summary>
        /// Creates the folder the first time it is needed; each merge calls this once, just before
        /// saving Merged.xlsx.
        /// </summary>
        private string GetMergeOutputFolder()
        {
            string folder = Path.Combine(_sessionFolder, "Merged Excel");

            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            return folder;
        }

        private string MakeValidFolderName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }

            return name;
        }

        /// <summary>
        /// Only "Completed", ignoring case, counts as a success. Every other status, such as
        /// "Cancelled", "Stopped", "Invalid Size" or "Header mismatch", counts as a failure. It
        /// runs on the calling thread, without the dispatcher.
        /// </summary>
        private void UpdateProcessResult(string status)
        {
            if (status.Equals("Completed", StringComparison.OrdinalIgnoreCase))
            {
                _successCount++;
            }
            else
            {
                _failedCount++;
            }
        }

        #endregion

        #region Finish

        /// <summary>
        /// Reached only when no stop was requested. Rows still Processing are marked Completed,
        /// which covers the merge row lists whose final status was never set; rows still Pending
        /// were never processed, as after a licence refusal, and stay so. Any file or merge that
        /// recorded a failure turns the final message into a warning.
        /// </summary>
        private void FinishProcess()
        {
            try
            {
                StopLiveProgressTimer();

                lock (_progressSync)
                {
                    // Puts the completed rows at the total so that the projected progress can only
                    // read 100% from here on.
                    _completedWorkRows = _totalWorkRows;
                }

                RunOnUI(() =>
                {
                    Progress = 100;
                    CurrentFileName = "";

                    CurrentFileStatus = "Completed";
                    Status = "Process completed - 100%";
                    IsProcessing = false;
                    IsCompleted = true;
                    IsIndeterminateProgress = false;

                    foreach (var file in ProcessedFiles)
                    {
                        if (string.Equals(file.Status, "Processing", StringComparison.OrdinalIgnoreCase))
                        {
                            file.Status = "Completed";
                        }
                    }

                    // FinishProcess runs on the UI thread after the await, so this block runs
                    // inline and the message box blocks until it is closed, before memory is
                    // released.
                    MessageBox.Show(
                        _failedCount == 0 ? "Process successfully completed" : "Process completed with errors",
                        PstSplit.ToolDetails.CToolDetails.ToolTitle,
                        MessageBoxButton.OK,
                        _failedCount == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning
                    );
                });

                ReleaseLargeFileMemory();

            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 1243, "FinishProcess");


            }
        }

        #endregion

        #region Common

        /// <summary>
        /// Returns true when the source file exists. Otherwise it adds a "Source file not found"
        /// row, which counts as a failure, takes the file out of the home page's list by path
        /// ignoring case, and returns false so the caller skips the file.
        /// </summary>
        private bool ValidateSourceExcel(ExcelFile excel)
        {
            if (File.Exists(excel.Path))
                return true;

            RunOnUI(() =>
            {
                AddProcessedFile(
                    excel.FileName,
                    excel.Size,
                    "Source file not found");

                var homePage = MainViewModel.Instance.HomePage;

                if (homePage != null)
                {
                    var removedItem = homePage.ExcelFiles.FirstOrDefault(x =>
                        x.Path.Equals(excel.Path, StringComparison.OrdinalIgnoreCase));

                    if (removedItem != null)
                        homePage.ExcelFiles.Remove(removedItem);
                }
            });

            return false;
        }

        /// <summary>
        /// Adds a row or updates the row with the same name, ignoring case, on the UI thread. The
        /// success or failure counter is updated at once on the calling thread, usually before the
        /// queued row change runs, and each call adds one to a counter.
        /// </summary>
        private void AddProcessedFile(
            string fileName,
            string size,
            string status)
        {
            RunOnUI(() =>
            {
                var existing = ProcessedFiles
                    .FirstOrDefault(x =>
                        x.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase));

                if (existing == null)
                {
                    ProcessedFiles.Add(new ProcessedFileInfo
                    {
                        FileName = fileName,
                        Size = size,
                        Status = status
                    });
                }
                else
                {
                    existing.Size = size;
                    existing.Status = status;
                }
            });

            UpdateProcessResult(status);
        }

        /// <summary>
        /// Changes only the row's Status. A name with no row is ignored, and the result counters
        /// are left alone.
        /// </summary>
        private void UpdateProcessedFileStatus(string fileName, string status)
        {
            RunOnUI(() =>
            {
                var file = ProcessedFiles
                    .FirstOrDefault(x =>
                        x.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase));

                if (file != null)
                {
                    file.Status = status;
                }
            });
        }

        #endregion

        #region Split Commands

        /// <summary>
        /// When a file ends, adds its tracked rows to the completed total, held to the overall
        /// total, and sets the live values to show this file as fully done. Example: completed 80
        /// and tracked 50 makes 130, which a total of 120 caps at 120.
        /// </summary>
        private void MarkFileWorkCompleted(ExcelFile excel)
        {
            try
            {
                long currentWorkRows = GetTrackedFileWorkRows(excel);

                lock (_progressSync)
                {
                    _completedWorkRows += currentWorkRows;

                    if (_completedWorkRows > _totalWorkRows)
                        _completedWorkRows = _totalWorkRows;

                    _liveCurrentFileRows = currentWorkRows;
                    _liveCurrentFileTotalRows = currentWorkRows;
                    _liveCurrentFileName = excel.FileName;
                }

            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 1352, "MarkFileWorkCompleted");
            }
        }

        /// <summary>
        /// Picks the split method by SplitType. An unknown type adds an "Invalid Split Type" row,
        /// which counts as a failure. A stop that a split method rethrows after writing "Stopped"
        /// is recorded again here as "Cancelled" and is not passed on.
        /// </summary>
        private void SplitExcel(ExcelFile excel)
        {
            try
            {
                if (_cts.IsCancellationRequested)
                    return;

                switch (_splitOptions.SplitType)
                {
                    case SplitType.Record:
                        SplitByRecord(excel);
                        break;

                    case SplitType.Size:
                        SplitBySize(excel);
                        break;
                    case SplitType.Row:
                        SplitByRow(excel);
                        break;
                    default:
                        AddProcessedFile(excel.FileName, excel.Size, "Invalid Split Type");
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                AddProcessedFile(excel.FileName, excel.Size, "Cancelled");
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 1395, "SplitExcel");
                AddProcessedFile(excel.FileName, excel.Size, "Failed");
            }
        }

        /// <summary>
        /// Works in two phases. First it reads every selected sheet into memory as cell text, so
        /// formulas and styles are not carried. Then it writes parts where part k holds slice k of
        /// every sheet, RecordCount data rows each, with that sheet's header rows copied on top.
        /// </summary>
        private void SplitByRecord(ExcelFile excel)
        {
            Dictionary<int, List<List<string>>> sheetData = null;
            long processedWorkRows = 0;
            // Counted before the try block, so a stop during this count leaves the method straight
            // to SplitExcel without a "Stopped" row.
            long totalExcelWorkRows = GetFileWorkRows(excel.Path);

            try
            {
                // Clears this file's running record count so the published total covers only this
                // split.
                ResetOutputRecordCount(excel.FileName);

                ThrowIfStopped();

                var recordsPerFile = _splitOptions.RecordCount;

                // A RecordCount of 0 or less stops here with a failure row and writes no files.
                if (recordsPerFile < 1)
                {
                    AddProcessedFile(excel.FileName, excel.Size, "Invalid Record Count");
                    return;
                }

                var selectedSheetIndexes = GetSelectedSheetIndexes(excel.Path);

                using (var sourceWorkbook = new Aspose.Cells.Workbook(excel.Path))
                {
                    sheetData = new Dictionary<int, List<List<string>>>();

                    foreach (var sheetIndex in selectedSheetIndexes)
                    {
                        ThrowIfStopped();

                        var worksheet = sourceWorkbook.Worksheets[sheetIndex];

                        var cells = worksheet.Cells;
                        var rows = new List<List<string>>();

                        int lastRow = cells.MaxDataRow;
                        int lastCol = cells.MaxDataColumn;

                        for (int r = 0; r <= lastRow; r++)
                        {
                            ThrowIfStopped();

                            var list = new List<string>(lastCol + 1);

                            for (int c = 0; c <= lastCol; c++)
                            {
                                // StringValue is the cell's shown text, so every part holds
                                // strings, not typed values.
                                list.Add(cells[r, c].StringValue);
                            }

                            // Demo mode check BEFORE adding row
                            if (_isDemoVersion)
                            {
                                // Demo mode keeps the header rows plus 25 data rows per sheet.
                                // With KeepFirstRows 2, reading stops after 27 rows.
                                int demoTotalRows =
                                    (HasHeaderRowEnabled
                                        ? Math.Min(
                                            Math.Max(1, _splitOptions.KeepFirstRows),
                                            lastRow + 1)
                                        : 0)
                                        + DemoRowLimit;

                                if (rows.Count >= demoTotalRows)
                                    break;
                            }

                            rows.Add(list);

                            // Only rows below the headers move the live progress, matching how
                            // CalculateTotalWorkRows counted the file.
                            int headerCountForProgress = HasHeaderRowEnabled
                                ? Math.Min(Math.Max(1, _splitOptions.KeepFirstRows), lastRow + 1)
                                : 0;

                            if (r >= headerCountForProgress)
                            {
                                processedWorkRows++;
                                UpdateLiveProgress(
                                    excel,
                                    processedWorkRows,
                                    totalExcelWorkRows);
                            }
                        }

                        sheetData[sheetIndex] = rows;
                    }

                    // Not held to each sheet's size here; effectiveHeader does that per sheet
                    // while the parts are built.
                    int headerCount = HasHeaderRowEnabled
                        ? Math.Max(1, _splitOptions.KeepFirstRows)
                        : 0;

                    int maxTotalFiles = 0;

                    foreach (var sheet in sheetData)
                    {
                        int dataRows = Math.Max(0, sheet.Value.Count - headerCount);
                        // Example: 23 data rows at 10 per file need 3 files. The largest count
                        // over all sheets sets how many passes are made, and a shorter sheet drops
                        // out of the later parts once its rows are used up.
                        int filesForSheet = (int)Math.Ceiling(dataRows / (double)recordsPerFile);

                        maxTotalFiles = Math.Max(maxTotalFiles, filesForSheet);
                    }

                    // At least one pass is made. A file that has only header rows produces no
                    // part, because the break below fires, but it still ends as Completed.
                    if (maxTotalFiles == 0)
                        maxTotalFiles = 1;

                    // Example: 10 records per file lets a demo make ceil(25 / 10) = 3 files.
                    if (_isDemoVersion)
                        maxTotalFiles = Math.Min(maxTotalFiles,
                            (int)Math.Ceiling(25.0 / recordsPerFile));

                    for (int fileIndex = 0; fileIndex < maxTotalFiles; fileIndex++)
                    {
                        ThrowIfStopped();

                        var outputSheets = new Dictionary<string, List<List<string>>>();

                        try
                        {
                            foreach (var sheetIndex in selectedSheetIndexes)
                            {
                                ThrowIfStopped();

                                var worksheet = sourceWorkbook.Worksheets[sheetIndex];
                                var sourceRows = sheetData[sheetIndex];

                                int effectiveHeader = Math.Min(headerCount, sourceRows.Count);

                                var rows = new List<List<string>>();

                                for (int h = 0; h < effectiveHeader; h++)
                                {
                                    rows.Add(new List<string>(sourceRows[h]));
                                }

                                // Example: with 1 header row and 10 records per file, part index 2
                                // starts at source row 1 + 20 = 21.
                                int startRow = effectiveHeader + (fileIndex * recordsPerFile);

                                int remainingRows = Math.Max(0, sourceRows.Count - startRow);
                                int takeCount = Math.Min(recordsPerFile, remainingRows);

                                if (_isDemoVersion)
                                {
                                    // Example: with 10 records per file, part index 2 may take 25
                                    // - 20 = 5 rows, so the demo writes 10, 10 and 5 records.
                                    int demoRemaining = Math.Max(0, DemoRowLimit - (fileIndex * recordsPerFile));
                                    takeCount = Math.Min(takeCount, demoRemaining);
                                }

                                for (int i = 0; i < takeCount; i++)
                                {
                                    rows.Add(new List<string>(sourceRows[startRow + i]));
                                }

                                // A sheet that has only its header rows left is left out of this
                                // part.
                                if (rows.Count > effectiveHeader)
                                {
                                    outputSheets[worksheet.Name] = rows;
                                }
                            }

                            // No sheet had rows left, so there is nothing more to write for this
                            // file.
                            if (outputSheets.Count == 0)
                                break;

                            var outputFolder = GetExcelOutputFolder(excel);
                            // Parts are numbered from 1, and the break above keeps the numbers
                            // without gaps.
                            SaveOutputFile(excel, outputSheets, outputFolder, fileIndex + 1);
                        }
                        finally
                        {
                            // Runs after every part, so the part's rows are dropped and memory is
                            // freed even when the save throws.
                            outputSheets.Clear();
                            outputSheets = null;
                            ReleaseLargeFileMemory();
                        }

                        // Ends the demo after the same number of files the cap above allowed.
                        if (_isDemoVersion && fileIndex + 1 >= Math.Ceiling(25.0 / recordsPerFile))
                            break;
                    }
                }

                // Marks the progress first and publishes the record count, then adds the
                // "Completed" row, which raises _successCount as ProcessFiles expects.
                MarkFileWorkCompleted(excel);

                PublishOutputRecordCount(excel.FileName);

                AddProcessedFile(excel.FileName, excel.Size, "Completed");
            }
            catch (OperationCanceledException)
            {
                // Records the stop and rethrows so that SplitExcel and the loops above stop as
                // well.
                AddProcessedFile(excel.FileName, excel.Size, "Stopped");
                throw;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 1658, "SplitByRecord");
                // Other errors are recorded as "Failed" and are not rethrown, so ProcessFiles sees
                // no rise in the success count.
                AddProcessedFile(excel.FileName, excel.Size, "Failed");
            }
            finally
            {
                if (sheetData != null)
                    sheetData.Clear();

                sheetData = null;

                ReleaseLargeFileMemory();
            }
        }

        /// <summary>
        /// Follows the same two phases as SplitByRecord, using SplitEveryRow as the number of data
        /// rows per file. Output numbers come from outputIndex, which goes up only for parts that
        /// are saved.
        /// </summary>
        private void SplitByRow(ExcelFile excel)
        {
            Dictionary<int, List<List<string>>> sheetData = null;
            long processedWorkRows = 0;
            long totalExcelWorkRows = GetFileWorkRows(excel.Path);

            try
            {
                ResetOutputRecordCount(excel.FileName);

                ThrowIfStopped();

                // A SplitEveryRow of 0 or less becomes 1 row per file instead of failing.
                var rowsPerFile = Math.Max(1, _splitOptions.SplitEveryRow);

                var selectedSheetIndexes = GetSelectedSheetIndexes(excel.Path);

                using (var sourceWorkbook = new Aspose.Cells.Workbook(excel.Path))
                {
                    sheetData = new Dictionary<int, List<List<string>>>();

                    foreach (var sheetIndex in selectedSheetIndexes)
                    {
                        ThrowIfStopped();

                        var worksheet = sourceWorkbook.Worksheets[sheetIndex];

                        var rows = new List<List<string>>();

                        var lastRow = worksheet.Cells.MaxDataRow;
                        var lastColumn = worksheet.Cells.MaxDataColumn;

                        for (int r = 0; r <= lastRow; r++)
                        {
                            ThrowIfStopped();

                            var rowData = new List<string>(lastColumn + 1);

                            for (int c = 0; c <= lastColumn; c++)
                            {
                                rowData.Add(
                                    worksheet.Cells[r, c].StringValue
                                );
                            }

                            if (_isDemoVersion)
                            {
                                int demoTotalRows =
                                    (HasHeaderRowEnabled
                                        ? Math.Min(
                                            Math.Max(1, _splitOptions.KeepFirstRows),
                                            lastRow + 1)
                                        : 0)
                                        + DemoRowLimit;

                                if (rows.Count >= demoTotalRows)
                                    break;
                            }

                            rows.Add(rowData);

                            int headerRowsForProgress = HasHeaderRowEnabled
                                ? Math.Min(Math.Max(1, _splitOptions.KeepFirstRows), lastRow + 1)
                                : 0;

                            if (r >= headerRowsForProgress)
                            {
                                processedWorkRows++;
                                UpdateLiveProgress(
                                    excel,
                                    processedWorkRows,
                                    totalExcelWorkRows);
                            }
                        }

                        sheetData[sheetIndex] = rows;
                    }

                    int headerRows = HasHeaderRowEnabled
                        ? Math.Max(1, _splitOptions.KeepFirstRows)
                        : 0;

                    int totalFiles = 0;

                    foreach (var sheet in sheetData)
                    {
                        int totalRowsInSheet = sheet.Value.Count;
                        int totalDataRows = Math.Max(0, totalRowsInSheet - headerRows);

                        // Example: 45 data rows at 20 rows per file give ceil(2.25) = 3 files.
                        int filesForSheet = (int)Math.Ceiling(
                            totalDataRows / (double)rowsPerFile);

                        totalFiles = Math.Max(totalFiles, filesForSheet);
                    }

                    if (totalFiles == 0)
                        totalFiles = 1;

                    int outputIndex = 1;

                    for (int fileIndex = 0; fileIndex < totalFiles; fileIndex++)
                    {
                        ThrowIfStopped();

                        var outputSheets = new Dictionary<string, List<List<string>>>();

                        try
                        {
                            foreach (var sheetIndex in selectedSheetIndexes)
                            {
                                ThrowIfStopped();

                                var worksheet = sourceWorkbook.Worksheets[sheetIndex];

                                var sourceRows = sheetData[sheetIndex];

                                int effectiveHeaderRows = Math.Min(headerRows, sourceRows.Count);

                                var rows = new List<List<string>>();

                                for (int h = 0; h < effectiveHeaderRows; h++)
                                {
                                    rows.Add(new List<string>(sourceRows[h]));
                                }

                                int startRow = effectiveHeaderRows + (fileIndex * rowsPerFile);

                                int remainingRows = Math.Max(0, sourceRows.Count - startRow);
                                int rowsToTake = Math.Min(rowsPerFile, remainingRows);

                                // Example: at 10 rows per file, part index 2 may take 5 rows and
                                // part index 3 takes none, so that sheet is left out of part 3.
                                if (_isDemoVersion)
                                {
                                    int demoRemaining = Math.Max(
                                        0,
                                        DemoRowLimit - (fileIndex * rowsPerFile));

                                    if (demoRemaining <= 0)
                                        rowsToTake = 0;
                                    else
                                        rowsToTake = Math.Min(rowsToTake, demoRemaining);
                                }

                                for (int i = 0; i < rowsToTake; i++)
                                {
                                    rows.Add(new List<string>(sourceRows[startRow + i]));
                                }

                                if (rows.Count > effectiveHeaderRows)
                                {
                                    outputSheets[worksheet.Name] = rows;
                                }
                            }

                            if (outputSheets.Count == 0)
                                break;

                            var outputFolder = GetExcelOutputFolder(excel);

                            SaveOutputFile(excel, outputSheets, outputFolder, outputIndex);

                            outputIndex++;
                        }
                        finally
                        {
                            outputSheets.Clear();
                            outputSheets = null;
                            ReleaseLargeFileMemory();
                        }

                        // Ends a demo run once the start offset of the current part has reached
                        // the 25-row limit.
                        if (_isDemoVersion && fileIndex * rowsPerFile >= DemoRowLimit)
                            break;
                    }
                }

                MarkFileWorkCompleted(excel);

                PublishOutputRecordCount(excel.FileName);

                AddProcessedFile(excel.FileName, excel.Size, "Completed");
            }
            catch (OperationCanceledException)
            {
                AddProcessedFile(excel.FileName, excel.Size, "Stopped");
                throw;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 1935, "SplitByRow");
                AddProcessedFile(excel.FileName, excel.Size, "Failed");
            }
            finally
            {
                if (sheetData != null)
                    sheetData.Clear();

                sheetData = null;

                ReleaseLargeFileMemory();
            }
        }

        /// <summary>
        /// Reads every selected sheet as text, sets each sheet's cursor to its first body row, then
        /// calls BuildNextSizeLimitedPart again and again. Each call advances the cursors and
        /// returns a part whose estimated size fits the limit, until every sheet's cursor has
        /// passed its last row.
        /// </summary>
        private void SplitBySize(ExcelFile excel)
        {
            long processedWorkRows = 0;
            long totalExcelWorkRows = GetFileWorkRows(excel.Path);

            try
            {
                ThrowIfStopped();

                ResetOutputRecordCount(excel.FileName);

                // Example: Size 5 with unit "MB" gives 5 × 1024 × 1024 = 5,242,880 bytes.
                long maxBytes = GetMaximumOutputBytes(
                    _splitOptions.Size,
                    _splitOptions.SizeUnit);

                // Zero, a negative size and an overflowing size all arrive here as 0.
                if (maxBytes <= 0)
                {
                    AddProcessedFile(excel.FileName, excel.Size, "Invalid Size");
                    return;
                }

                var selectedSheetIndexes = GetSelectedSheetIndexes(excel.Path);
                if (selectedSheetIndexes.Count == 0)
                {
                    AddProcessedFile(excel.FileName, excel.Size, "No worksheets found");
                    return;
                }

                using (var sourceWorkbook = new Aspose.Cells.Workbook(excel.Path))
                {
                    var sheetData = new Dictionary<int, List<List<string>>>();
                    var sheetCursors = new Dictionary<int, int>();

                    foreach (var sheetIndex in selectedSheetIndexes)
                    {
                        ThrowIfStopped();

                        var worksheet = sourceWorkbook.Worksheets[sheetIndex];
                        var lastRow = worksheet.Cells.MaxDataRow;
                        var lastColumn = worksheet.Cells.MaxDataColumn;

                        var rows = new List<List<string>>();

                        // An empty sheet, with MaxDataRow -1, stores no rows; its cursor becomes
                        // 0, so HasRemainingRows passes over it.
                        if (lastRow >= 0 && lastColumn >= 0)
                        {
                            for (int r = 0; r <= lastRow; r++)
                            {
                                ThrowIfStopped();

                                var rowData = new List<string>(lastColumn + 1);

                                for (int c = 0; c <= lastColumn; c++)
                                {
                                    rowData.Add(worksheet.Cells[r, c].StringValue);
                                }

                                if (_isDemoVersion)
                                {
                                    int demoTotalRows =
                                        (HasHeaderRowEnabled
                                            ? Math.Min(
                                                Math.Max(1, _splitOptions.KeepFirstRows),
                                                lastRow + 1)
                                            : 0)
                                        + DemoRowLimit;

                                    if (rows.Count >= demoTotalRows)
                                        break;
                                }

                                rows.Add(rowData);

                                int headerRowsForProgress = HasHeaderRowEnabled
                                    ? Math.Min(Math.Max(1, _splitOptions.KeepFirstRows), lastRow + 1)
                                    : 0;

                                if (r >= headerRowsForProgress)
                                {
                                    processedWorkRows++;
                                    UpdateLiveProgress(
                                        excel,
                                        processedWorkRows,
                                        totalExcelWorkRows);
                                }
                            }
                        }
                        sheetData[sheetIndex] = rows;

                        // Held to the rows actually read, so an empty sheet or a very short one
                        // gets a cursor that is no larger than its row count.
                        int headerRows = HasHeaderRowEnabled
                            ? Math.Min(Math.Max(1, _splitOptions.KeepFirstRows), rows.Count)
                            : 0;

                        sheetCursors[sheetIndex] = headerRows;
                    }

                    int outputIndex = 1;

                    // Each call of BuildNextSizeLimitedPart moves every unfinished sheet's cursor
                    // on by at least one row, so the loop is sure to end.
                    while (HasRemainingRows(selectedSheetIndexes, sheetData, sheetCursors))
                    {
                        ThrowIfStopped();

                        var outputSheets = BuildNextSizeLimitedPart(
                            sourceWorkbook,
                            selectedSheetIndexes,
                            sheetData,
                            sheetCursors,
                            maxBytes);

                        // A guard for a call that found nothing to add.
                        if (outputSheets.Count == 0)
                            break;

                        var outputFolder = GetExcelOutputFolder(excel);

                        SaveOutputFile(excel, outputSheets, outputFolder, outputIndex);

                        outputIndex++;

                        outputSheets.Clear();

                        ReleaseLargeFileMemory();

                        // A demo writes only the first part, which ApplyDemoRowLimit has already
                        // trimmed.
                        if (_isDemoVersion)
                            break;
                    }

                    // The size loop does not report progress while writing parts, so the file is
                    // shown as fully read here.
                    UpdateLiveProgress(
                        excel,
                        totalExcelWorkRows,
                        totalExcelWorkRows);

                    MarkFileWorkCompleted(excel);

                    PublishOutputRecordCount(excel.FileName);

                    AddProcessedFile(excel.FileName, excel.Size, "Completed");
                }
            }
            catch (OperationCanceledException)
            {
                AddProcessedFile(excel.FileName, excel.Size, "Stopped");
                throw;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 2156, "SplitBySize");
                AddProcessedFile(excel.FileName, excel.Size, "Failed");
            }
            finally
            {
                ReleaseLargeFileMemory();
            }
        }

        /// <summary>
        /// Converts a size and unit to bytes with binary multiples: 2 KB is 2048 and 1 GB is
        /// 1,073,741,824. A null or unknown unit counts as MB, and the unit's case and surrounding
        /// spaces do not matter. A value of 0 or less gives 0, and so does a product too large for
        /// a long, because checked arithmetic throws and the catch returns 0.
        /// </summary>
        private long GetMaximumOutputBytes(long value, string unit)
        {
            try
            {
                if (value <= 0)
                    return 0;

                unit = (unit ?? "MB").Trim().ToUpperInvariant();

                switch (unit)
                {
                    case "KB":
                        return checked(value * 1024);

                    case "MB":
                        return checked(value * 1024 * 1024);

                    case "GB":
                        return checked(value * 1024 * 1024 * 1024);

                    default:
                        return checked(value * 1024 * 1024);
                }
            }
            catch (OverflowException)
            {
                return 0;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 2201, "GetMaximumOutputBytes");
                return 0;

            }
        }

        /// <summary>
        /// Returns true when any sheet that has both rows and a cursor still has its cursor before
        /// its last row. Sheets without an entry in either dictionary are skipped.
        /// </summary>
        private bool HasRemainingRows(
            List<int> sheetIndexes,
            Dictionary<int, List<List<string>>> sheetData,
            Dictionary<int, int> cursors)
        {
            try
            {
                foreach (var sheetIndex in sheetIndexes)
                {
                    if (!sheetData.TryGetValue(sheetIndex, out var rows))
                        continue;

                    if (!cursors.TryGetValue(sheetIndex, out var currentIndex))
                        continue;

                    if (currentIndex < rows.Count)
                        return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 2240, "HasRemainingRows");
                throw;

            }
        }

        /// <summary>
        /// A rough size estimate built from text lengths alone: 24 per row, 8 per null cell, and 16
        /// plus 1.2 times the text length, truncated, per cell with text. Example: a row of "abc"
        /// and null costs 24 + 16 + 3 + 8 = 51. It is not the byte size of the saved file, which
        /// depends on the output format.
        /// </summary>
        private long EstimateRowByteCost(List<string> row)
        {
            if (row == null || row.Count == 0)
                return 24;

            long bytes = 24;

            for (int i = 0; i < row.Count; i++)
            {
                var value = row[i];

                if (value != null)
                {
                    bytes += 16 + (long)(value.Length * 1.20);
                }
                else
                {
                    bytes += 8;
                }
            }

            return bytes;
        }

        /// <summary>
        /// Builds one part in three passes over the sheets: header rows for every sheet that still
        /// has rows, then one body row per such sheet, then more body rows, sheet by sheet, up to
        /// 95% of the limit. It starts from 8192 bytes of fixed overhead and moves each sheet's
        /// cursor past the rows it takes.
        /// </summary>
        private Dictionary<string, List<List<string>>> BuildNextSizeLimitedPart(
            Aspose.Cells.Workbook sourceWorkbook,
            List<int> sheetIndexes,
            Dictionary<int, List<List<string>>> sheetData,
            Dictionary<int, int> cursors,
            long maxBytes)
        {
            try
            {
                var outputSheets = new Dictionary<string, List<List<string>>>();
                long estimatedBytes = 8192;

                foreach (var sheetIndex in sheetIndexes)
                {
                    ThrowIfStopped();

                    if (!sheetData.TryGetValue(sheetIndex, out var rows))
                        continue;

                    if (!cursors.TryGetValue(sheetIndex, out var currentIndex))
                        continue;

                    var worksheet = sourceWorkbook.Worksheets[sheetIndex];

                    int headerRows = HasHeaderRowEnabled
                        ? Math.Min(Math.Max(1, _splitOptions.KeepFirstRows), rows.Count)
                        : 0;

                    // Sheets whose cursor is past their last row get no headers and do not appear
                    // in the part.
                    if (currentIndex < rows.Count)
                    {
                        var rowsForSheet = new List<List<string>>();

                        for (int h = 0; h < headerRows; h++)
                        {
                            var headerRow = rows[h];
                            rowsForSheet.Add(new List<string>(headerRow));

                            estimatedBytes += EstimateRowByteCost(headerRow);
                        }

                        outputSheets[worksheet.Name] = rowsForSheet;
                    }
                }

                // Every unfinished sheet gets one body row no matter what the size is. That makes
                // each part hold data and lets a single row larger than the limit still be
                // written.
                foreach (var sheetIndex in sheetIndexes)
                {
                    ThrowIfStopped();

                    if (!sheetData.TryGetValue(sheetIndex, out var rows))
                        continue;

                    // SplitBySize gives every selected sheet a cursor, so this indexer finds one.
                    var currentIndex = cursors[sheetIndex];

                    if (currentIndex >= rows.Count)
                        continue;

                    string outputSheetName = sourceWorkbook.Worksheets[sheetIndex].Name;

                    if (!outputSheets.TryGetValue(outputSheetName, out var outputRows))
                    {
                        outputRows = new List<List<string>>();
                        outputSheets[outputSheetName] = outputRows;
                    }

                    var firstBodyRow = rows[currentIndex];

                    outputRows.Add(new List<string>(firstBodyRow));

                    estimatedBytes += EstimateRowByteCost(firstBodyRow);

                    cursors[sheetIndex]++;
                }

                // If the headers and first rows already reach the full limit, the part goes out
                // without adding more rows.
                if (estimatedBytes >= maxBytes)
                {
                    ApplyDemoRowLimit(outputSheets);
                    return outputSheets;
                }

                // Example: a 1 MB limit gives a soft limit of (long)(1,048,576 × 0.95) = 996,147
                // bytes.
                long softLimit = (long)(maxBytes * 0.95);

                foreach (var sheetIndex in sheetIndexes)
                {
                    ThrowIfStopped();

                    if (!sheetData.TryGetValue(sheetIndex, out var rows))
                        continue;

                    string outputSheetName = sourceWorkbook.Worksheets[sheetIndex].Name;

                    if (!outputSheets.TryGetValue(outputSheetName, out var outputRows))
                        continue;

                    var currentIndex = cursors[sheetIndex];

                    while (currentIndex < rows.Count)
                    {
                        var row = rows[currentIndex];
                        long rowCost = EstimateRowByteCost(row);

                        // outputRows already holds at least that sheet's first body row, so this
                        // test depends only on whether the next row would pass the soft limit.
                        if (estimatedBytes + rowCost > softLimit && outputRows.Count > 0)
                            break;

                        outputRows.Add(new List<string>(row));
                        estimatedBytes += rowCost;

                        currentIndex++;

                        // Checks for a stop every 1000 rows instead of on every row.
                        if (currentIndex % 1000 == 0)
                        {
                            ThrowIfStopped();
                        }
                    }

                    cursors[sheetIndex] = currentIndex;

                    // Once the soft limit is reached, the later sheets keep only their first body
                    // row in this part and go on from their cursors in the next one.
                    if (estimatedBytes >= softLimit)
                        break;
                }
                ApplyDemoRowLimit(outputSheets);
                return outputSheets;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 2435, "BuildNextSizeLimitedPart");
                throw;
            }
        }

        /// <summary>
        /// In demo mode, cuts each sheet of the part down to its header rows plus 25. Example: 2
        /// header rows and 40 body rows keep 27 rows. Rows cut here have already passed the cursor,
        /// but SplitBySize ends a demo after its first part.
        /// </summary>
        private void ApplyDemoRowLimit(Dictionary<string, List<List<string>>> outputSheets)
        {
            try
            {
                if (!_isDemoVersion)
                    return;

                foreach (var sheet in outputSheets)
                {
                    ThrowIfStopped();

                    var rows = sheet.Value;

                    int headerRows = 0;

                    if (HasHeaderRowEnabled)
                    {
                        headerRows = Math.Min(
                            Math.Max(1, _splitOptions.KeepFirstRows),
                            rows.Count);
                    }

                    int maxRows = headerRows + DemoRowLimit;

                    if (rows.Count > maxRows)
                    {
                        rows.RemoveRange(maxRows, rows.Count - maxRows);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 2484, "ApplyDemoRowLimit");
                throw;

            }
        }


        /// <summary>
        /// Picks the output format, names the file "&lt;source name&gt;_&lt;index&gt;" in the given
        /// folder, writes it and adds the written data rows to the source's record count. Example:
        /// part 3 of Sales.xlsx saved as CSV becomes Sales_3.csv.
        /// </summary>
        private void SaveOutputFile(
            ExcelFile source,
            Dictionary<string, List<List<string>>> outputSheets,
            string folder,
            int index)
        {
            try
            {
                string outputType;

                // "Source" or an empty setting takes the source's extension, upper-cased, so a
                // .ods source gives "ODS".
                if (string.IsNullOrWhiteSpace(_splitOptions.OutputType) ||
                    _splitOptions.OutputType.Equals("Source", StringComparison.OrdinalIgnoreCase))
                {
                    outputType = Path.GetExtension(source.Path)
                        .TrimStart('.')
                        .ToUpperInvariant();
                }
                else
                {
                    outputType = _splitOptions.OutputType
                        .Trim()
                        .ToUpperInvariant();
                }

                string fileNameWithoutExtension = $"{Path.GetFileNameWithoutExtension(source.FileName)}_{index}";

                string outputBasePath = Path.Combine(
                    folder,
                    fileNameWithoutExtension);

                if (outputType == "CSV" || outputType == "TXT")
                {
                    // CSV, TXT and XML hold one sheet, so only the first entry of outputSheets is
                    // written and counted.
                    var firstSheet = outputSheets.First();

                    if (outputType == "CSV")
                    {
                        SaveCsv(
                            outputBasePath + ".csv",
                            firstSheet.Value);
                    }
                    else
                    {
                        SaveTxt(
                            outputBasePath + ".txt",
                            firstSheet.Value);
                    }

                    // Only the sheet that was written is counted, so the record total matches the
                    // file on disk.
                    UpdateMultiSheetRecordCount(source, outputSheets.Take(1).ToDictionary(x => x.Key, x => x.Value));

                    return;
                }

                switch (outputType)
                {
                    case "XLSX":
                    case "SOURCE":
                        SaveMultiSheetExcel(
                            outputBasePath + ".xlsx",
                            outputSheets);
                        break;

                    case "XLS":
                        SaveMultiSheetXls(
                            outputBasePath + ".xls",
                            outputSheets);
                        break;

                    case "ODS":
                        SaveMultiSheetOds(
                            outputBasePath + ".ods",
                            outputSheets);
                        break;

                    case "XML":
                        var firstXmlSheet = outputSheets.First();

                        SaveXml(
                            outputBasePath + ".xml",
                            firstXmlSheet.Value);

                        UpdateMultiSheetRecordCount(source, outputSheets.Take(1).ToDictionary(x => x.Key, x => x.Value));
                        return;

                    default:
                        // Types with no case above, such as "XLSM", are written as .xls when the
                        // source is .xls and as .xlsx otherwise.
                        var sourceExtension = Path.GetExtension(source.Path)
                            .ToLowerInvariant();

                        if (sourceExtension == ".xls")
                        {
                            SaveMultiSheetXls(
                                outputBasePath + ".xls",
                                outputSheets);
                        }
                        else
                        {
                            SaveMultiSheetExcel(
                                outputBasePath + ".xlsx",
                                outputSheets);
                        }
                        break;
                }

                // Counts the data rows of every sheet that the multi-sheet writers saved.
                UpdateMultiSheetRecordCount(source, outputSheets);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 2607, "SaveOutputFile");
                throw;
            }
        }
        /// <summary>
        /// Returns the name of the first worksheet, or "Sheet1" when the workbook has none. It
        /// opens the whole workbook to read one name.
        /// </summary>
        private string GetOriginalSheetName(string sourcePath)
        {
            using (var workbook = new Aspose.Cells.Workbook(sourcePath))
            {
                if (workbook.Worksheets.Count == 0)
                    return "Sheet1";

                return workbook.Worksheets[0].Name;
            }
        }


        /// <summary>
        /// Uses only the shape of rows. For each row and column position it copies the cell at the
        /// same position of the source's first sheet, keeping a formula as a formula, numbers,
        /// dates and booleans typed, other cells as text, and the cell style. The result is saved
        /// as .xlsx.
        /// </summary>
        private void SaveExcel(string path, List<List<string>> rows, string sourcePath)
        {
            try
            {
                using (var sourceWorkbook = new Aspose.Cells.Workbook(sourcePath))
                using (var outputWorkbook = new Aspose.Cells.Workbook())
                {
                    var sourceSheet = sourceWorkbook.Worksheets[0];
                    var outputSheet = outputWorkbook.Worksheets[0];

                    outputSheet.Name = sourceSheet.Name;

                    for (int r = 0; r < rows.Count; r++)
                    {
                        for (int c = 0; c < rows[r].Count; c++)
                        {
                            var sourceCell = sourceSheet.Cells[r, c];
                            var outputCell = outputSheet.Cells[r, c];

                            // preserve formulas if original cell was formula
                            if (sourceCell.IsFormula)
                            {
                                outputCell.Formula = sourceCell.Formula;
                            }
                            else if (sourceCell.Type == Aspose.Cells.CellValueType.IsNumeric)
                            {
                                outputCell.PutValue(sourceCell.DoubleValue);
                            }
                            else if (sourceCell.Type == Aspose.Cells.CellValueType.IsDateTime)
                            {
                                outputCell.PutValue(sourceCell.DateTimeValue);
                            }
                            else if (sourceCell.Type == Aspose.Cells.CellValueType.IsBool)
                            {
                                outputCell.PutValue(sourceCell.BoolValue);
                            }
                            else
                            {
                                outputCell.PutValue(sourceCell.StringValue);
                            }

                            // preserve formatting
                            outputCell.SetStyle(sourceCell.GetStyle());
                        }
                    }

                    // The warning setting covers the used range at call time, so it has to come
                    // after the cells are filled.
                    outputSheet.AutoFitColumns();
                    DisableNumberStoredAsTextWarning(outputSheet);

                    outputWorkbook.Save(path,
                        Aspose.Cells.SaveFormat.Xlsx);
                }
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 2674, "SaveExcel");
                throw;
            }
        }

        /// <summary>
        /// Writes rows as text into the first sheet and names it after the source's first sheet. It
        /// then copies every other source worksheet whole, blanks rows from index 25 onward in demo
        /// mode, and saves in the Excel 97-2003 format.
        /// </summary>
        private void SaveXls(string path, List<List<string>> rows, string sourcePath)
        {
            try
            {
                ThrowIfStopped();

                using (var sourceWorkbook = new Aspose.Cells.Workbook(sourcePath))
                using (var workbook = new Aspose.Cells.Workbook())
                {
                    // copy first worksheet
                    var sheet = workbook.Worksheets[0];

                    for (int r = 0; r < rows.Count; r++)
                    {
                        ThrowIfStopped();

                        for (int c = 0; c < rows[r].Count; c++)
                        {
                            sheet.Cells[r, c].PutValue(rows[r][c]);
                        }
                    }

                    // keep original worksheet name
                    sheet.Name = sourceWorkbook.Worksheets[0].Name;
                    DisableNumberStoredAsTextWarning(sheet);

                    sheet.AutoFitColumns();
                    // Clears cell values from row index 25 down to the last row, so rows 0 to 24,
                    // headers included, stay; the rows themselves remain.
                    if (_isDemoVersion)
                    {
                        var lastRow = sheet.Cells.MaxDataRow;
                        var lastCol = sheet.Cells.MaxDataColumn;

                        for (int r = Math.Min(DemoRowLimit, lastRow + 1); r <= lastRow; r++)
                        {
                            for (int c = 0; c <= lastCol; c++)
                            {
                                sheet.Cells[r, c].PutValue((string)null);
                            }
                        }
                    }
                    // copy remaining worksheets
                    for (int i = 1; i < sourceWorkbook.Worksheets.Count; i++)
                    {
                        ThrowIfStopped();

                        var sourceSheet = sourceWorkbook.Worksheets[i];

                        // copy worksheet structure
                        int idx = workbook.Worksheets.Add();
                        var newSheet = workbook.Worksheets[idx];

                        // Copy brings over the whole source sheet, cells and formatting, before it
                        // is renamed to the source sheet's name.
                        newSheet.Copy(sourceSheet);
                        newSheet.Name = sourceSheet.Name;
                        DisableNumberStoredAsTextWarning(newSheet);
                        newSheet.AutoFitColumns();

                        if (_isDemoVersion)
                        {
                            var lastRow = newSheet.Cells.MaxDataRow;
                            var lastCol = newSheet.Cells.MaxDataColumn;

                            for (int r = Math.Min(DemoRowLimit, lastRow + 1); r <= lastRow; r++)
                            {
                                for (int c = 0; c <= lastCol; c++)
                                {
                                    newSheet.Cells[r, c].PutValue((string)null);
                                }
                            }
                        }
                    }
                    workbook.Save(path,
                        Aspose.Cells.SaveFormat.Excel97To2003);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 2806, "SaveXls");
                throw;
            }
            finally
            {
                ReleaseLargeFileMemory();
            }
        }
        /// <summary>
        /// Overwrites any existing file and writes UTF-8 with a byte order mark. A null cell is
        /// written as an empty field. Example: 5" pipe becomes "5"" pipe", and a value holding a
        /// comma or line break is wrapped in quotes.
        /// </summary>
        private void SaveCsv(string path, List<List<string>> rows)
        {
            using (var writer = new StreamWriter(
                path,
                false,
                new UTF8Encoding(true)))
            {
                foreach (var row in rows)
                {
                    ThrowIfStopped();

                    for (int c = 0; c < row.Count; c++)
                    {
                        //Adding commas seperator if there is more than one data in a row.
                        if (c > 0)
                        {
                            writer.Write(",");
                        }

                        string cellValue = row[c] ?? string.Empty;

                        //csv quote format only if it contains commas or quote
                        if (cellValue.Contains('"'))
                        {
                            cellValue = cellValue.Replace("\"", "\"\"");
                        }
                        

                        // After the doubling a value that had a quote still holds quotes, so it is
                        // also wrapped, as CSV requires.
                        if (
                        cellValue.Contains(',') ||
                        cellValue.Contains('"') ||
                        cellValue.Contains('\r') ||
                        cellValue.Contains('\n'))
                        {
                            cellValue = "\"" + cellValue + "\"";
                        }

                        writer.Write(cellValue);
                    }

                    writer.WriteLine();
                }
            }
        }

        /// <summary>
        /// Overwrites any existing file and joins each row's cells with tabs, one row per line;
        /// string.Join writes a null cell as empty.
        /// </summary>
        private void SaveTxt(string path, List<List<string>> rows)
        {
            using (var writer = new StreamWriter(path, false, Encoding.UTF8))
            {
                foreach (var row in rows)
                {
                    writer.WriteLine(string.Join("\t", row));
                }
            }
        }
        /// <summary>
        /// Writes one sheet of text cells, fits columns and rows, and saves in the library's Xml
        /// format. An empty row list throws ArgumentException, which SaveOutputFile and the split
        /// method turn into a "Failed" row.
        /// </summary>
        private void SaveXml(string path, List<List<string>> rows)
        {
            try
            {
                if (rows == null || rows.Count == 0)
                    throw new ArgumentException("Excel data is empty.", nameof(rows));

                using (var workbook = new Aspose.Cells.Workbook())
                {
                    var sheet = workbook.Worksheets[0];

                    for (int r = 0; r < rows.Count; r++)
                    {
                        ThrowIfStopped();

                        for (int c = 0; c < rows[r].Count; c++)
                        {
                            sheet.Cells[r, c].PutValue(rows[r][c]);
                        }
                    }

                    sheet.AutoFitColumns();
                    sheet.AutoFitRows();

                    workbook.Save(path,
                        Aspose.Cells.SaveFormat.Xml);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 2904, "SaveXml");
                throw;
            }
            finally
            {
                ReleaseLargeFileMemory();
            }
        }

        /// <summary>
        /// Same as SaveXml, but saves in the OpenDocument spreadsheet format.
        /// </summary>
        private void SaveOds(string path, List<List<string>> rows)
        {
            try
            {
                if (rows == null || rows.Count == 0)
                    throw new ArgumentException("Excel data is empty.", nameof(rows));

                using (var workbook = new Aspose.Cells.Workbook())
                {
                    var sheet = workbook.Worksheets[0];

                    for (int r = 0; r < rows.Count; r++)
                    {
                        ThrowIfStopped();

                        for (int c = 0; c < rows[r].Count; c++)
                        {
                            sheet.Cells[r, c].PutValue(rows[r][c]);
                        }
                    }

                    sheet.AutoFitColumns();
                    sheet.AutoFitRows();

                    workbook.Save(path,
                        Aspose.Cells.SaveFormat.Ods);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 2954, "SaveOds");
                throw;
            }
            finally
            {
                ReleaseLargeFileMemory();
            }
        }
        #endregion

        #region Merge Commands

        /// <summary>
        /// Needs at least two files, moves the chosen primary file to the front, then runs one
        /// merge mode. A stop raised inside is also an Exception, so it is caught here as a
        /// "Failed" merge row. ProcessFiles then sees the cancelled token and StartProcess skips
        /// the finish.
        /// </summary>
        private void MergeExcel()
        {
            try
            {
                if (_selectedFiles == null ||
                    _selectedFiles.Count < 2)
                {
                    AddProcessedFile("Merge", "", "Select at least two Excel files");
                    return;
                }

                // Example: files A, B and C with PrimaryFile "c.xlsx" become C, A, B, matched by
                // file name ignoring case. The first file supplies the kept headers in every merge
                // mode.
                if (!string.IsNullOrWhiteSpace(_mergeOptions.PrimaryFile))
                {
                    var primaryFile = _selectedFiles.FirstOrDefault(x =>
                        x.FileName.Equals(_mergeOptions.PrimaryFile, StringComparison.OrdinalIgnoreCase));

                    if (primaryFile != null)
                    {
                        _selectedFiles.Remove(primaryFile);
                        _selectedFiles.Insert(0, primaryFile);
                    }
                }


                // When both flags are set, the single-worksheet mode wins.
                if (_mergeOptions.IsSingleWorksheet)
                {
                    MergeSingleWorksheet();
                }
                else if (_mergeOptions.IsIndividualWorksheet)
                {
                    MergeIndividualWorksheet();
                }
                else
                {
                    MergeExcelFiles();
                }
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 3016, "MergeExcel");
                AddProcessedFile("Merge", "size", "Failed");
            }
        }

        /// <summary>
        /// Compares the trimmed first row of each file's first sheet with the primary file's,
        /// ignoring case. Headers of different lengths or any cell that differs fail the check. An
        /// empty file list passes.
        /// </summary>
        private bool ValidateHeaders()
        {
            if (_selectedFiles.Count == 0)
                return true;

            var primaryHeader = GetHeader(_selectedFiles[0].Path);

            foreach (var excel in _selectedFiles.Skip(1))
            {
                var header = GetHeader(excel.Path);

                if (primaryHeader.Length != header.Length)
                    return false;

                for (int i = 0; i < primaryHeader.Length; i++)
                {
                    if (!string.Equals(
                        primaryHeader[i],
                        header[i],
                        StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// Copies the first sheet of every file into one "Merged" sheet with CopyRows, checks
        /// headers first and saves Merged.xlsx. The result replaces the whole ProcessedFiles list
        /// with one row.
        /// </summary>
        private void MergeExcelFiles()
        {
            try
            {
                if (!ValidateHeaders())
                {
                    AddProcessedFile("Merge", "", "Header mismatch");
                    return;
                }

                ThrowIfStopped();

                using (var workbook = new Aspose.Cells.Workbook())
                {
                    var worksheet = workbook.Worksheets[0];

                    worksheet.Name = "Merged";

                    int rowIndex = 0;
                    bool afterFirstFile = false;

                    int totalRecordCount = 0;

                    // Files after the first skip their header rows when headers are kept, so the
                    // header is not repeated; the first file is copied with its header.
                    int headerRowsToKeep = HasHeaderRowEnabled
                                    ? Math.Max(1, _splitOptions.KeepFirstRows)
                                    : 0;
                    int fileCount = 0;

                    foreach (var excel in _selectedFiles)
                    {
                        ThrowIfStopped();

                        using (var sourceWorkbook = new Aspose.Cells.Workbook(excel.Path))
                        {
                            var source = sourceWorkbook.Worksheets[0].Cells;
                            var dest = worksheet.Cells;

                            int totalRows = source.MaxDataRow + 1;
                            int sourceStartRow = 0;

                            if (afterFirstFile
                                && headerRowsToKeep > 0)
                            {
                                sourceStartRow = headerRowsToKeep;
                            }

                            // A later file with fewer rows than the header count gets a negative
                            // value here and is passed over by the test further down.
                            int rowsToCopy = totalRows - sourceStartRow;

                            // The cap counts the first file's header rows inside the 25, so with 1
                            // header row the first file adds 24 records.
                            if (_isDemoVersion)
                                rowsToCopy = Math.Min(rowsToCopy, DemoRowLimit);

                            // Example: a first file of 10 rows with 1 header copies 10 rows and
                            // counts 9; a second file of 8 rows starts at row 1, copies 7 and
                            // counts 7, for 16 in all.
                            int dataRowsCopied = rowsToCopy;

                            if (!afterFirstFile
                                && headerRowsToKeep > 0)
                            {
                                dataRowsCopied -= headerRowsToKeep;
                            }

                            if (dataRowsCopied < 0)
                                dataRowsCopied = 0;

                            totalRecordCount += dataRowsCopied;

                            if (rowsToCopy > 0)
                            {
                                // Copies whole rows from the source sheet into the next free rows
                                // of the merged sheet.
                                dest.CopyRows(
                                    source,
                                    sourceStartRow,
                                    rowIndex,
                                    rowsToCopy);

                                rowIndex += rowsToCopy;
                            }
                            // Set after the first file even if it had no rows, so later files
                            // still skip their headers.
                            afterFirstFile = true;
                        }
                        fileCount++;
                        ReleaseLargeFileMemory();
                    }
                    worksheet.AutoFitColumns();
                    string finalPath = Path.Combine(GetMergeOutputFolder(), "Merged.xlsx");
                    workbook.Save(finalPath,
                        Aspose.Cells.SaveFormat.Xlsx);
                    var fileInfo = new FileInfo(finalPath);

                    RunOnUI(() =>
                    {
                        ProcessedFiles.Clear();
                        ProcessedFiles.Add(
                            new ProcessedFileInfo
                            {
                                FileName = "Merged.xlsx",
                                Size = fileInfo.Exists ? FormatFileSize(fileInfo.Length) : "",
                                Status = "Completed",
                                Recordrow = totalRecordCount
                            });
                    });

                    // Runs after the queued add, since the dispatcher keeps the order, and writes
                    // the same count into the row again.
                    UpdateRecordCount("Merged.xlsx", totalRecordCount);
                }

            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 3209, "MergeExcelFiles");
                // Any other failure adds a "Merged.xlsx" row marked Failed, which counts as a
                // failure.
                AddProcessedFile("Merged.xlsx", "", "Failed");
            }
            finally
            {
                ReleaseLargeFileMemory();
            }
        }
        /// <summary>
        /// Appends every sheet of every file, cell by cell, into one "Merged" sheet, keeping
        /// formulas, typed values and styles. Header rows are kept only from the first sheet that
        /// has data. A file that fails is marked and skipped; the others are still saved to
        /// Merged.xlsx.
        /// </summary>
        private void MergeSingleWorksheet()
        {
            try
            {
                ThrowIfStopped();
                using (var workbook = new Aspose.Cells.Workbook())
                {
                    var destWorksheet = workbook.Worksheets[0];
                    destWorksheet.Name = "Merged";

                    int rowIndex = 0;
                    bool afterFirstSheet = false;
                    int recordrow = 0;
                    int processedFiles = 0;

                    // Not held to each sheet's size here; startRow is held below.
                    int headerRows = HasHeaderRowEnabled
    ? Math.Max(1, _splitOptions.KeepFirstRows)
    : 0;


                    // Seeds one Pending row per file, because ProcessFiles seeds rows only in
                    // split mode.
                    RunOnUI(() =>
                    {
                        ProcessedFiles.Clear();

                        foreach (var file in _selectedFiles)
                        {
                            ProcessedFiles.Add(
                                new ProcessedFileInfo
                                {
                                    FileName = file.FileName,
                                    Size = file.Size,
                                    Status = "Pending",
                                    Recordrow = 0
                                });
                        }
                    });

                    foreach (var excel in _selectedFiles)
                    {
                        ThrowIfStopped();

                        RunOnUI(() =>
                        {
                            CurrentFileName = excel.FileName;
                            CurrentFileSize = excel.Size;
                            CurrentFileStatus = "Processing";
                            Status = $"Processing {excel.FileName}";

                            UpdateProcessedFileStatus(excel.FileName, "Processing");
                        });

                        int fileRecordCount = 0;

                        try
                        {
                            using (var sourceWorkbook =
                                    new Aspose.Cells.Workbook(excel.Path))
                            {
                                int totalSheets = sourceWorkbook.Worksheets.Count;

                                for (int sheetIndex = 0; sheetIndex < totalSheets; sheetIndex++)
                                {
                                    ThrowIfStopped();

                                    var source = sourceWorkbook.Worksheets[sheetIndex];

                                    var lastRow = source.Cells.MaxDataRow;
                                    var lastColumn = source.Cells.MaxDataColumn;

                                    // Empty sheets are skipped without setting afterFirstSheet, so
                                    // the headers come from the first sheet that has data.
                                    if (lastRow < 0 || lastColumn < 0)
                                        continue;

                                    int totalRows = lastRow + 1;

                                    // The demo cap is on row indexes from 0, so header rows count
                                    // inside the 25.
                                    int rowsToProcess = _isDemoVersion
                                        ? Math.Min(totalRows, DemoRowLimit)
                                        : totalRows;

                                    int startRow = 0;

                                    if (HasHeaderRowEnabled && afterFirstSheet)
                                    {
                                        // Later sheets skip their headers; with 1 header row and a
                                        // 5-row sheet, rows 1 to 4 are copied.
                                        startRow = Math.Min(headerRows, totalRows);
                                    }

                                    for (int row = startRow; row < rowsToProcess; row++)
                                    {
                                        ThrowIfStopped();

                                        for (int col = 0; col <= lastColumn; col++)
                                        {
                                            var sourceCell = source.Cells[row, col];
                                            var destinationCell = destWorksheet.Cells[rowIndex, col];

                                            if (sourceCell.IsFormula)
                                            {
                                                destinationCell.Formula = sourceCell.Formula;
                                            }
                                            else if (
                                                sourceCell.Type ==
                                                Aspose.Cells.CellValueType.IsNumeric)
                                            {
                                                destinationCell.PutValue(
                                                    sourceCell.DoubleValue);
                                            }
                                            else if (
                                                sourceCell.Type ==
                                                Aspose.Cells.CellValueType.IsDateTime)
                                            {
                                                destinationCell.PutValue(
                                                    sourceCell.DateTimeValue);
                                            }
                                            else if (
                                                sourceCell.Type ==
                                                Aspose.Cells.CellValueType.IsBool)
                                            {
                                                destinationCell.PutValue(
                                                    sourceCell.BoolValue);
                                            }
                                            else
                                            {
                                                destinationCell.PutValue(
                                                    sourceCell.StringValue);
                                            }

                                            destinationCell.SetStyle(
                                                sourceCell.GetStyle());
                                        }

                                        rowIndex++;

                                        // Only the header rows of the first data sheet go
                                        // uncounted. Example: with 1 header row, sheets of 5 and 5
                                        // rows count 4 and 4 records, 8 in all.
                                        if (!(HasHeaderRowEnabled && !afterFirstSheet && row < headerRows))
                                        {
                                            fileRecordCount++;
                                            recordrow++;
                                        }
                                    }

                                    afterFirstSheet = true;

                                    try
                                    {
                                        // Copies the loop variable, because a for-loop variable is
                                        // shared across iterations and the queued action may run
                                        // after it has moved on.
                                        int currentSheet = sheetIndex + 1;

                                        RunOnUI(() =>
                                        {
                                            try
                                            {
                                                CurrentFileName =
                                                    excel.FileName;

                                                CurrentFileStatus =
                                                    $"Processing Sheet {currentSheet} of {totalSheets}";

                                                Status =
                                                    $"Processing {excel.FileName} - Sheet {currentSheet} of {totalSheets}";
                                            }
                                            catch (Exception ex)
                                            {
                                                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 3402, "MergeSingleWorksheet");
                                            }
                                        });
                                    }
                                    catch (Exception ex)
                                    {
                                        loggers.CLogger.GetObject().WriteLog(ex.ToString(), 3408, "MergeSingleWorksheet");
                                    }
                                }
                            }
                            RunOnUI(() =>
                            {
                                var processedFile =
                                    ProcessedFiles.FirstOrDefault(x =>
                                        x.FileName.Equals(
                                            excel.FileName,
                                            StringComparison.OrdinalIgnoreCase));

                                if (processedFile != null)
                                {
                                    processedFile.Status =
                                        "Completed";

                                    processedFile.Recordrow =
                                        fileRecordCount;
                                }

                                CurrentFileName = excel.FileName;
                                CurrentFileSize = excel.Size;
                                CurrentFileStatus = "Completed";

                                Status =
                                    $"Processed {processedFiles + 1} of {_selectedFiles.Count} file(s)";
                            });
                        }
                        catch (OperationCanceledException)
                        {
                            RunOnUI(() =>
                            {
                                UpdateProcessedFileStatus(
                                    excel.FileName,
                                    "Stopped");

                                CurrentFileName = excel.FileName;
                                CurrentFileStatus = "Stopped";
                            });

                            throw;
                        }
                        catch (Exception ex)
                        {
                            loggers.CLogger.GetObject().WriteLog(ex.ToString(), 3460, "MergeSingleWorksheet");
                            RunOnUI(() =>
                            {
                                UpdateProcessedFileStatus(
                                    excel.FileName,
                                    "Failed");

                                CurrentFileName = excel.FileName;
                                CurrentFileStatus = "Failed";
                            });
                        }
                        finally
                        {
                            // Counts the file as handled whether it succeeded or failed.
                            processedFiles++;
                            RunOnUI(() => ProcessedCount = processedFiles);

                            ReleaseLargeFileMemory();
                        }
                    }

                    destWorksheet.AutoFitColumns();

                    string finalPath = Path.Combine(
                        GetMergeOutputFolder(),
                        "Merged.xlsx");

                    workbook.Save(
                        finalPath,
                        Aspose.Cells.SaveFormat.Xlsx);

                    UpdateRecordCount(
                        "Merged.xlsx",
                        recordrow);

                    RunOnUI(() =>
                    {
                        CurrentFileName = "";
                        CurrentFileSize = "";
                        CurrentFileStatus = "Completed";
                        Status = "Merge completed";

                        // Rows still showing Processing are marked Completed. Pending rows stay as
                        // they are in this mode.
                        foreach (var processedFile in ProcessedFiles)
                        {
                            if (processedFile.Status.Equals(
                                "Processing",
                                StringComparison.OrdinalIgnoreCase))
                            {
                                processedFile.Status = "Completed";
                            }
                        }
                    });
                }
            }
            catch (OperationCanceledException)
            {
                RunOnUI(() =>
                {
                    CurrentFileStatus = "Stopped";
                    Status = "Process Stopped";
                });

                throw;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 3529, "MergeSingleWorksheet");

                RunOnUI(() =>
                {
                    CurrentFileStatus = "Failed";
                    Status = "Merge Failed";
                });

                // A failure outside the per-file handling adds a "Merge" row, which counts as a
                // failure.
                AddProcessedFile("Merge", "", "Failed");
            }
            finally
            {
                ReleaseLargeFileMemory();
            }
        }
        /// <summary>
        /// Copies every sheet of every file as its own sheet of one workbook, named after the file
        /// alone or after the file and sheet, with names made unique and at most 31 characters
        /// long. Record counts come from the source row counts. Merged.xlsx is saved at the end.
        /// </summary>
        private void MergeIndividualWorksheet()
        {
            try
            {
                ThrowIfStopped();
                using (var workbook = new Aspose.Cells.Workbook())
                {
                    // Removes the workbook's default sheet, so the output holds only copied
                    // sheets.
                    workbook.Worksheets.Clear();

                    int totalRecordCount = 0;
                    int processedFiles = 0;

                    // Compared ignoring case, as Excel treats sheet names that differ only in case
                    // as the same name.
                    var usedSheetNames =
                        new HashSet<string>(
                            StringComparer.OrdinalIgnoreCase);
                    RunOnUI(() =>
                    {
                        ProcessedFiles.Clear();

                        foreach (var file in _selectedFiles)
                        {
                            ProcessedFiles.Add(
                                new ProcessedFileInfo
                                {
                                    FileName = file.FileName,
                                    Size = file.Size,
                                    Status = "Pending",
                                    Recordrow = 0
                                });
                        }
                    });

                    foreach (var file in _selectedFiles)
                    {
                        ThrowIfStopped();

                        RunOnUI(() =>
                        {
                            CurrentFileName = file.FileName;
                            CurrentFileSize = file.Size;
                            CurrentFileStatus = "Processing";
                            Status = $"Processing {file.FileName}";

                            UpdateProcessedFileStatus(
                                file.FileName,
                                "Processing");
                        });

                        int fileRecordCount = 0;

                        try
                        {
                            using (var sourceWorkbook =
                                    new Aspose.Cells.Workbook(file.Path))
                            {
                                var worksheetCount =
                                    sourceWorkbook.Worksheets.Count;

                                for (
                                    int sheetIndex = 0;
                                    sheetIndex < worksheetCount;
                                    sheetIndex++)
                                {
                                    ThrowIfStopped();
                                    var sourceSheet =
                                        sourceWorkbook.Worksheets[sheetIndex];

                                    int totalSourceRows =
                                        sourceSheet.Cells.MaxDataRow + 1;

                                    int sheetRecordCount = 0;

                                    // The sheet's records are the total rows minus the kept header
                                    // rows, or every row when headers are off. Example: 12 rows
                                    // with 2 header rows gives 10.
                                    if (HasHeaderRowEnabled)
                                    {
                                        int keepFirstRows =
                                            Math.Max(1, _splitOptions.KeepFirstRows);
                                        sheetRecordCount = Math.Max(
                                            0,
                                            totalSourceRows - keepFirstRows);
                                    }
                                    else
                                    {
                                        sheetRecordCount = totalSourceRows;
                                    }
                                    if (_isDemoVersion)
                                    {
                                        sheetRecordCount =
                                            Math.Min(sheetRecordCount, DemoRowLimit);
                                    }

                                    fileRecordCount += sheetRecordCount;
                                    totalRecordCount += sheetRecordCount;

                                    int destinationSheetIndex =
                                        workbook.Worksheets.Add();

                                    var destinationSheet =
                                        workbook.Worksheets[
                                            destinationSheetIndex];

                                    destinationSheet.Copy(
                                        sourceSheet);

                                    // Keeps the header rows plus 25, taking one header row when
                                    // headers are off. Example: 1 header row on a 100-row sheet
                                    // keeps 26 rows and deletes the other 74.
                                    if (_isDemoVersion)
                                    {
                                        int headerCountForDemo =
                                            (HasHeaderRowEnabled
                                                ? Math.Max(1, _splitOptions.KeepFirstRows)
                                                : 1);

                                        int keepUntilRow =
                                            headerCountForDemo + DemoRowLimit;

                                        int existingRows =
                                            destinationSheet.Cells.MaxDataRow + 1;

                                        if (existingRows > keepUntilRow)
                                        {
                                            destinationSheet.Cells.DeleteRows(
                                                keepUntilRow,
                                                existingRows - keepUntilRow);
                                        }
                                    }


                                    string baseSheetName;

                                    // Example: Budget.xlsx with one sheet gives "Budget", while
                                    // two sheets named Jan and Feb give "Budget_Jan" and
                                    // "Budget_Feb".
                                    if (worksheetCount == 1)
                                    {
                                        baseSheetName =
                                            Path.GetFileNameWithoutExtension(
                                                file.FileName);
                                    }
                                    else
                                    {
                                        baseSheetName =
                                            Path.GetFileNameWithoutExtension(
                                                file.FileName)
                                            + "_"
                                            + sourceSheet.Name;
                                    }

                                    string safeSheetName =
                                        MakeValidWorksheetName(
                                            baseSheetName);

                                    string uniqueSheetName =
                                        safeSheetName;

                                    int suffix = 1;

                                    // Adds _1, _2 and so on, cutting the base so the name stays
                                    // within 31 characters. A 31-character base with "_1" keeps
                                    // its first 29 characters.
                                    while (
                                        usedSheetNames.Contains(
                                            uniqueSheetName))
                                    {
                                        string suffixText = "_" + suffix;
                                        int maxBaseLength =
                                            Math.Max(
                                                1,
                                                31 - suffixText.Length);

                                        string truncatedBase =
                                            safeSheetName.Length > maxBaseLength
                                            ? safeSheetName.Substring(
                                                0,
                                                maxBaseLength)
                                            : safeSheetName;

                                        uniqueSheetName =
                                            truncatedBase + suffixText;

                                        suffix++;
                                    }

                                    usedSheetNames.Add(
                                        uniqueSheetName);

                                    destinationSheet.Name =
                                        uniqueSheetName;

                                    destinationSheet.AutoFitColumns();
                                }
                            }

                            RunOnUI(() =>
                            {
                                var processedFile = ProcessedFiles.FirstOrDefault(x =>
x.FileName.Equals(file.FileName, StringComparison.OrdinalIgnoreCase));

                                if (processedFile != null)
                                {
                                    processedFile.Status = "Completed";
                                    processedFile.Recordrow = fileRecordCount;
                                }
                                CurrentFileName = file.FileName;
                                CurrentFileSize = file.Size;
                                CurrentFileStatus = "Completed";
                                Status = $"Processed {processedFiles + 1} of {_selectedFiles.Count} file(s)";
                            });
                        }
                        catch (OperationCanceledException)
                        {
                            RunOnUI(() =>
                            {
                                UpdateProcessedFileStatus(
                                    file.FileName,
                                    "Stopped");

                                CurrentFileName = file.FileName;
                                CurrentFileStatus = "Stopped";
                            });

                            throw;
                        }
                        catch (Exception ex)
                        {
                            loggers.CLogger.GetObject().WriteLog(ex.ToString(), 3710, "MergeIndividualWorksheet");
                            RunOnUI(() =>
                            {
                                UpdateProcessedFileStatus(
                                    file.FileName,
                                    "Failed");

                                CurrentFileName = file.FileName;
                                CurrentFileStatus = "Failed";
                            });
                        }
                        finally
                        {
                            processedFiles++;
                            RunOnUI(() => ProcessedCount = processedFiles);

                            ReleaseLargeFileMemory();
                        }
                    }

                    string finalPath =
                        Path.Combine(
                            GetMergeOutputFolder(),
                            "Merged.xlsx");

                    workbook.Save(
                        finalPath,
                        Aspose.Cells.SaveFormat.Xlsx);


                    RunOnUI(() =>
                    {
                        CurrentFileName = "";
                        CurrentFileSize = "";
                        CurrentFileStatus = "Completed";
                        Status = "Merge completed";

                        // Here rows still Pending are also marked Completed, unlike the
                        // single-worksheet mode.
                        foreach (var processedFile in ProcessedFiles)
                        {
                            if (string.Equals(processedFile.Status, "Processing", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(processedFile.Status, "Pending", StringComparison.OrdinalIgnoreCase))
                            {
                                processedFile.Status = "Completed";
                            }
                        }
                    });
                }
            }
            catch (OperationCanceledException)
            {
                RunOnUI(() =>
                {
                    CurrentFileStatus = "Stopped";
                    Status = "Process Stopped";
                });

                throw;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 3759, "MergeIndividualWorksheet");

                RunOnUI(() =>
                {
                    CurrentFileStatus = "Failed";
                    Status = "Merge Failed";
                });

                AddProcessedFile("Merge", "", "Failed");
            }
            finally
            {
                ReleaseLargeFileMemory();
            }
        }
        /// <summary>
        /// Replaces the characters Excel forbids in sheet names, and those forbidden in file names,
        /// with '_'. It trims spaces and apostrophes, since Excel rejects a name that starts or
        /// ends with an apostrophe, falls back to "Sheet" when nothing is left and cuts the name to
        /// 31 characters.
        /// </summary>
        private string MakeValidWorksheetName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "Sheet";

            char[] invalidChars = { '\\', '/', '?', '*', ':', '[', ']' };

            foreach (var c in invalidChars)
            {
                name = name.Replace(c, '_');
            }

            foreach (var c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }

            name = name.Trim().Trim('\'');

            if (string.IsNullOrWhiteSpace(name))
                name = "Sheet";

            if (name.Length > 31)
                name = name.Substring(0, 31);

            return name;
        }
        #endregion

        /// <summary>
        /// Adds up ItemCount for every selected node in the tree, recursing through Children. Any
        /// exception gives 0 for that subtree and logs only the message.
        /// </summary>
        private int CountItems(SourceNode node)
        {
            try
            {
                int total = 0;

                if (node.IsSelected)
                    total += node.ItemCount;

                foreach (var child in node.Children)
                {
                    total += CountItems(child);
                }

                return total;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.Message, 3824, "CountItems");
                return 0;
            }
        }

        /// <summary>
        /// Opens the session folder when it exists; otherwise it opens DestinationPath and creates
        /// it first if needed. Any failure is shown in a message box, not thrown.
        /// </summary>
        private void OpenDestinationPath(object obj)
        {
            try
            {
                string folderPath;

                if (!string.IsNullOrWhiteSpace(_sessionFolder) &&
                    Directory.Exists(_sessionFolder))
                {
                    folderPath = _sessionFolder;
                }
                else
                {
                    folderPath = DestinationPath;

                    if (!Directory.Exists(folderPath))
                        Directory.CreateDirectory(folderPath);
                }

                // With UseShellExecute the shell opens the folder in the file manager; .NET Core
                // and later set it to false by default, so it is set here.
                Process.Start(new ProcessStartInfo
                {
                    FileName = folderPath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to open destination path.\n" + ex.Message,
                    PstSplit.ToolDetails.CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
        }

        private string _currentFileSize = "";
        public string CurrentFileSize
        {
            get => _currentFileSize;
            set => SetProperty(ref _currentFileSize, value);
        }

        private string _currentFileStatus = "";
        public string CurrentFileStatus
        {
            get => _currentFileStatus;
            set => SetProperty(ref _currentFileStatus, value);
        }

        /// <summary>
        /// Sets Recordrow on the row with the given name, ignoring case, on the UI thread. Nothing
        /// happens when there is no such row.
        /// </summary>
        private void UpdateRecordCount(string fileName, int count)
        {
            RunOnUI(() =>
            {
                var file = ProcessedFiles
                    .FirstOrDefault(x => x.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase));

                if (file != null)
                    file.Recordrow = count;
            });
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or reaches TB. Example: 1,572,864 bytes
        /// give "1.5 MB" and 1023 gives "1023 B".
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;

            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }

            return $"{len:0.##} {sizes[order]}";
        }

        /// <summary>
        /// Reads the first row of the first sheet as column headers, trimmed. The workbook is
        /// opened as the .xls or .xlsx file it is, like every other source.
        /// </summary>
        private string[] GetHeader(string path)
        {
            using (var workbook = new Aspose.Cells.Workbook(path))
            {
                var worksheet = workbook.Worksheets[0];
                int columnCount = worksheet.Cells.MaxDataColumn + 1;

                string[] headers = new string[columnCount];

                for (int i = 0; i < columnCount; i++)
                {
                    // Trimming keeps stray spaces from breaking the case-insensitive match in
                    // ValidateHeaders.
                    headers[i] = worksheet.Cells[0, i].StringValue.Trim();
                }

                return headers;
            }
        }
        /// <summary>
        /// Adds an error-check option that turns off the "number stored as text" check over the
        /// sheet's range at call time, so callers run it after filling the cells. Errors are
        /// rethrown, so the save that called it fails.
        /// </summary>
        private void DisableNumberStoredAsTextWarning(Aspose.Cells.Worksheet sheet)
        {
            try
            {
                // Add new ErrorCheckOption
                int index = sheet.ErrorCheckOptions.Add();

                Aspose.Cells.ErrorCheckOption option = sheet.ErrorCheckOptions[index];

                // Disable "Number Stored As Text" warning
                option.SetErrorCheck(Aspose.Cells.ErrorCheckType.TextNumber, false);

                // Apply to entire worksheet
                option.AddRange(
                    Aspose.Cells.CellArea.CreateCellArea(
                        0,
                        0,
                        sheet.Cells.MaxRow,
                        sheet.Cells.MaxColumn
                    )
                );
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 3957, "DisableNumberStoredAsTextWarning");
                throw;
            }
        }
        /// <summary>
        /// Adds each sheet's row count minus its header rows and adds the sum to the source's
        /// running total. Example: a part with sheets of 1 + 10 and 1 + 4 rows adds 14.
        /// </summary>
        private void UpdateMultiSheetRecordCount(
            ExcelFile source,
            Dictionary<string, List<List<string>>> outputSheets)
        {
            try
            {
                int fileCount = 0;

                foreach (var sheet in outputSheets)
                {
                    var rows = sheet.Value;

                    if (rows == null || rows.Count == 0)
                        continue;

                    int headerRows = 0;

                    if (HasHeaderRowEnabled)
                    {
                        headerRows = Math.Min(
                            Math.Max(1, _splitOptions.KeepFirstRows),
                            rows.Count);
                    }

                    int dataRows = rows.Count - headerRows;

                    if (dataRows > 0)
                        fileCount += dataRows;
                }

                AddOutputRecordCount(source.FileName, fileCount);
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 4000, "UpdateMultiSheetRecordCount");
                throw;
            }
        }

        /// <summary>
        /// Writes each entry of outputSheets as a named sheet of text cells and saves it as .xlsx.
        /// The first entry reuses the default sheet, and later entries are added with names made
        /// unique.
        /// </summary>
        private void SaveMultiSheetExcel(
    string path,
    Dictionary<string, List<List<string>>> outputSheets)
        {
            try
            {
                using (var workbook = new Aspose.Cells.Workbook())
                {
                    var firstSheet = workbook.Worksheets[0];

                    bool first = true;

                    foreach (var sheet in outputSheets)
                    {
                        ThrowIfStopped();

                        string sheetName = sheet.Key;
                        var rows = sheet.Value;

                        Aspose.Cells.Worksheet worksheet;

                        if (first)
                        {
                            worksheet = firstSheet;
                            // The default sheet's own name must not count as a clash.
                            worksheet.Name = string.Empty;
                            worksheet.Name = MakeValidSheetName(sheetName, workbook);
                            first = false;
                        }
                        else
                        {
                            string safeName = MakeValidSheetName(sheetName, workbook);

                            worksheet =
                                workbook.Worksheets.Add(safeName);
                        }

                        for (int r = 0; r < rows.Count; r++)
                        {
                            ThrowIfStopped();

                            var row = rows[r];

                            for (int c = 0; c < row.Count; c++)
                            {
                                // PutValue with a string stores text, so number-like cells stay
                                // text; DisableNumberStoredAsTextWarning then hides Excel's check
                                // for them.
                                worksheet.Cells[r, c].PutValue(row[c]);
                            }
                        }

                        DisableNumberStoredAsTextWarning(worksheet);
                        worksheet.AutoFitColumns();
                    }

                    workbook.Save(
                        path,
                        Aspose.Cells.SaveFormat.Xlsx);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 4078, "SaveMultiSheetExcel");
                throw;
            }
        }
        /// <summary>
        /// Replaces forbidden characters, cuts the name to 31 characters and then adds _1, _2 and
        /// so on until no sheet in the workbook has the name, ignoring case. Example: if "Data"
        /// exists, it tries "Data_1", then "Data_2".
        /// </summary>
        private string MakeValidSheetName(string name, Aspose.Cells.Workbook workbook)
        {
            if (string.IsNullOrWhiteSpace(name))
                name = "Sheet";

            foreach (char c in new[] { ':', '\\', '/', '?', '*', '[', ']' })
                name = name.Replace(c, '_');

            if (name.Length > 31)
                name = name.Substring(0, 31);

            string original = name;
            int counter = 1;

            while (workbook.Worksheets.Any(x =>
                x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                string suffix = "_" + (counter++);
                int maxBase = 31 - suffix.Length;

                name = (original.Length > maxBase
                    ? original.Substring(0, maxBase)
                    : original) + suffix;
            }

            return name;
        }

        /// <summary>
        /// Removes the default sheet first, so the names come only from outputSheets, then writes
        /// text cells and saves in the Excel 97-2003 format.
        /// </summary>
        private void SaveMultiSheetXls(
            string path,
            Dictionary<string, List<List<string>>> outputSheets)
        {
            using (var workbook = new Aspose.Cells.Workbook())
            {
                workbook.Worksheets.RemoveAt(0);

                foreach (var sheet in outputSheets)
                {
                    string safeName =
                        MakeValidSheetName(sheet.Key, workbook);

                    var worksheet =
                        workbook.Worksheets.Add(safeName);

                    for (int r = 0; r < sheet.Value.Count; r++)
                    {
                        for (int c = 0;
                             c < sheet.Value[r].Count;
                             c++)
                        {
                            worksheet.Cells[r, c]
                                .PutValue(
                                    sheet.Value[r][c]);
                        }
                    }

                    worksheet.AutoFitColumns();
                }

                workbook.Save(
                    path,
                    Aspose.Cells.SaveFormat.Excel97To2003);
            }
        }

        /// <summary>
        /// Same as SaveMultiSheetXls, but saves in the OpenDocument spreadsheet format.
        /// </summary>
        private void SaveMultiSheetOds(
            string path,
            Dictionary<string, List<List<string>>> outputSheets)
        {
            using (var workbook = new Aspose.Cells.Workbook())
            {
                workbook.Worksheets.RemoveAt(0);

                foreach (var sheet in outputSheets)
                {
                    string safeName =
                        MakeValidSheetName(sheet.Key, workbook);

                    var worksheet =
                        workbook.Worksheets.Add(safeName);

                    for (int r = 0; r < sheet.Value.Count; r++)
                    {
                        for (int c = 0;
                             c < sheet.Value[r].Count;
                             c++)
                        {
                            worksheet.Cells[r, c]
                                .PutValue(
                                    sheet.Value[r][c]);
                        }
                    }

                    worksheet.AutoFitColumns();
                }

                workbook.Save(
                    path,
                    Aspose.Cells.SaveFormat.Ods);
            }
        }
        /// <summary>
        /// Forces a full garbage collection, waits for finalizers, collects again so that objects
        /// freed by finalizers go too, and on Windows trims the working set. It blocks the calling
        /// thread while it runs and is called after each file, part and save.
        /// </summary>
        private void ReleaseLargeFileMemory()
        {
            try
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();

                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    EmptyWorkingSet(Process.GetCurrentProcess().Handle);
                }

            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 4226, "ReleaseLargeFileMemory");
            }
        }
        /// <summary>
        /// Opens a workbook and one sheet of it. It rejects a sheet index out of range and gives
        /// TotalRows as MaxDataRow + 1. The caller has to dispose it to close the workbook.
        /// </summary>
        private sealed class ExcelRowReader : IDisposable
        {
            private readonly Aspose.Cells.Workbook _workbook;
            private readonly Aspose.Cells.Worksheet _sheet;

            public int TotalRows { get; }
            public string SheetName => _sheet.Name;

            public ExcelRowReader(string path, int sheetIndex)
            {
                _workbook = new Aspose.Cells.Workbook(path);

                if (sheetIndex < 0 || sheetIndex >= _workbook.Worksheets.Count)
                    throw new ArgumentOutOfRangeException(nameof(sheetIndex));

                _sheet = _workbook.Worksheets[sheetIndex];
                TotalRows = _sheet.Cells.MaxDataRow + 1;
            }

            /// <summary>
            /// Yields rows lazily as lists of cell text, checking the token before each row, so
            /// rows are read only as the caller enumerates them.
            /// </summary>
            public IEnumerable<List<string>> ReadRows(CancellationToken token)
            {
                var cells = _sheet.Cells;

                int maxRow = cells.MaxDataRow;
                int maxCol = cells.MaxDataColumn;

                for (int r = 0; r <= maxRow; r++)
                {
                    token.ThrowIfCancellationRequested();

                    var list = new List<string>(maxCol + 1);

                    for (int c = 0; c <= maxCol; c++)
                    {
                        list.Add(cells[r, c].StringValue);
                    }

                    yield return list;
                }
            }

            public void Dispose()
            {
                _workbook.Dispose();
            }
        }
        /// <summary>
        /// Called when a split starts, so the count covers only this run of that file name.
        /// </summary>
        private void ResetOutputRecordCount(string fileName)
        {
            try
            {
                _outputRecordCounts[fileName] = 0;
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 4239, "ResetOutputRecordCount");
            }
        }

        /// <summary>
        /// Creates the entry if it is missing and adds the count, treating negative counts as 0.
        /// </summary>
        private void AddOutputRecordCount(string fileName, int count)
        {
            try
            {
                if (!_outputRecordCounts.ContainsKey(fileName))
                    _outputRecordCounts[fileName] = 0;

                _outputRecordCounts[fileName] += Math.Max(0, count);
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 4258, "AddOutputRecordCount");
            }
        }

        /// <summary>
        /// Copies the running total, or 0, into the file's ProcessedFiles row.
        /// </summary>
        private void PublishOutputRecordCount(string fileName)
        {
            try
            {
                int count = _outputRecordCounts.TryGetValue(fileName, out var value)
                    ? value
                    : 0;

                UpdateRecordCount(fileName, count);
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 4280, "PublishOutputRecordCount");
            }
        }
        /// <summary>
        /// Runs the action inline on the UI thread. From any other thread it queues the action
        /// without waiting, so the caller goes on at once and the queued actions run later in the
        /// order they were queued.
        /// </summary>
        private void RunOnUI(Action action)
        {
            var dispatcher = Application.Current.Dispatcher;

            if (dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.InvokeAsync(action);
            }
        }

        /// <summary>
        /// Reads every row of the first sheet as cell text into memory and disposes the workbook
        /// before returning.
        /// </summary>
        private List<List<string>> ReadExcel(string path)
        {
            var workbook = new Aspose.Cells.Workbook(path);
            var sheet = workbook.Worksheets[0];

            var rows = new List<List<string>>();

            var cells = sheet.Cells;

            int lastRow = cells.MaxDataRow;
            int lastCol = cells.MaxDataColumn;

            for (int r = 0; r <= lastRow; r++)
            {
                var list = new List<string>();

                for (int c = 0; c <= lastCol; c++)
                {
                    list.Add(cells[r, c].StringValue);
                }

                rows.Add(list);
            }

            workbook.Dispose();

            return rows;
        }

        /// <summary>
        /// Reads up to keepRows rows from the enumerator, copying each one, and stops early when it
        /// runs out. The enumerator is left after those rows, so the next MoveNext gives the first
        /// body row.
        /// </summary>
        private List<List<string>> ReadHeaderRows(
    IEnumerator<List<string>> reader,
    int keepRows)
        {
            var headerRows = new List<List<string>>();

            for (int i = 0; i < keepRows; i++)
            {
                if (!reader.MoveNext())
                    break;

                headerRows.Add(new List<string>(reader.Current));
            }

            return headerRows;
        }
        /// <summary>
        /// Same as ReadHeaderRows: takes up to count copied rows and leaves the enumerator after
        /// them.
        /// </summary>
        private List<List<string>> ReadFirstRows(
    IEnumerator<List<string>> reader,
    int count)
        {
            var rows = new List<List<string>>();

            for (int i = 0; i < count; i++)
            {
                if (!reader.MoveNext())
                    break;

                rows.Add(new List<string>(reader.Current));
            }

            return rows;
        }

        /// <summary>
        /// In split mode only KeepHeaderRows turns headers on. In merge mode either HasHeaderRow or
        /// KeepHeaderRows does. With no split options, headers are off.
        /// </summary>
        private bool HasHeaderRowEnabled
        {
            get
            {
                if (!_isMerge)
                {
                    // SPLIT MODE

                    return _splitOptions != null &&
                           _splitOptions.KeepHeaderRows;
                }
                else
                {
                    // MERGE MODE

                    return _splitOptions != null &&
                           (_splitOptions.HasHeaderRow ||
                            _splitOptions.KeepHeaderRows);
                }
            }
        }

        /// <summary>
        /// Throws with no token attached, so callers catch it by type; it is the stop check used
        /// throughout the work.
        /// </summary>
        private void ThrowIfStopped()
        {
            if (_cts.IsCancellationRequested)
            {
                throw new OperationCanceledException();
            }
        }
        /// <summary>
        /// Has the same effect as ThrowIfStopped.
        /// </summary>
        private void CheckStop()
        {
            if (_cts.IsCancellationRequested)
            {
                ThrowIfStopped();
            }
        }

        /// <summary>
        /// Opens the workbook to count its sheets and returns zero-based indexes. In demo mode, or
        /// when AllSheets is false, every sheet is returned. Otherwise the 1-based range from
        /// FromSheet to ToSheet is used, clamped to the workbook. Example: 5 sheets with FromSheet
        /// 2 and ToSheet 9 give indexes 1 to 4. An empty range throws and fails the file.
        /// </summary>
        private List<int> GetSelectedSheetIndexes(string path)
        {
            try
            {
                using (var workbook = new Aspose.Cells.Workbook(path))
                {
                    int totalSheets = workbook.Worksheets.Count;

                    if (totalSheets == 0)
                        return new List<int>();

                    var indexes = new List<int>();
                    if (_isDemoVersion || !_splitOptions.AllSheets)
                    {
                        for (int i = 0; i < totalSheets; i++)
                            indexes.Add(i);

                        return indexes;
                    }

                    // Professional version honors user input.
                    int from = Math.Max(1, _splitOptions.FromSheet);
                    int to = Math.Min(totalSheets, _splitOptions.ToSheet);

                    if (from > to)
                    {
                        throw new InvalidOperationException(
                            $"Invalid sheet range. Available sheets: 1 to {totalSheets}.");
                    }

                    for (int i = from - 1; i <= to - 1; i++)
                        indexes.Add(i);

                    return indexes;
                }
            }
            catch(Exception ex)
            {
                loggers.CLogger.GetObject().WriteLog(ex.ToString(), 218, "GetSelectedSheetIndexes");
                throw;
            }
        }
    }
}
