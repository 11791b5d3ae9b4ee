/*
 * Backs the options page shown after files are chosen. It holds the split and merge settings the
 * view binds to, and its three commands return to the home page, pick a destination folder or move
 * on. On Next, Validate checks the destination and the text of the active split mode.
 * GetSplitOptions and GetMergeOptions then copy the settings into option objects, which are handed
 * with the files and flags to a new SplittingViewModel that becomes the main view. Setters that
 * clear their siblings keep the three split modes and the two worksheet modes exclusive.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Win32;
using PDF_Split_and_Merge.Models;
using PstSplit.Core;
using PstSplit.loggers;
using PstSplit.ToolDetails;

namespace PstSplit.ViewModels;

public class ViewPageViewModel : ViewModelBase
{
    #region Commands

    public RelayCommand BackCommand { get; set; }
    public RelayCommand NextCommand { get; set; }
    public RelayCommand BrowseCommand { get; set; }

    #endregion
    /// <summary>
    /// Keeps the list twice, privately for Next and publicly for binding, and a null list throws in
    /// the loop below. Split mode and the Desktop folder are preset, so Next can pass validation
    /// without browsing.
    /// </summary>
    public ViewPageViewModel(List<ExcelFile> selectedFiles)
    {
        _selectedFiles = selectedFiles;
        SelectedFiles = selectedFiles;

        Split = true;
        Merge = false;

        DestinationPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        foreach (var e in selectedFiles)
        {
            FileNames.Add(e.FileName);
        }
        // Defaults the merge primary file to the first name, or to null when no files were passed.
        SelectedPrimaryFile = FileNames.FirstOrDefault();

        BackCommand = new RelayCommand(o =>
        {
            // Reuses the HomePage object held by MainViewModel instead of creating a new one.
            MainViewModel.Instance.CurrentView = MainViewModel.Instance.HomePage;
        });

        NextCommand = new RelayCommand(o =>
        {
            try
            {
                // Validate shows its own message, so a failure just leaves the page as it is.
                if (!Validate())
                    return;

                // The parsing in GetSplitOptions runs here, so any exception it or the new view
                // model throws lands in the catch below and the page stays shown.
                MainViewModel.Instance.CurrentView =
                    new SplittingViewModel(_selectedFiles, Nodes, GetSplitOptions(), GetMergeOptions(), DestinationPath, Split, Merge, Recordrow);
            }
            catch (Exception ex)
            {
                // ToString logs the exception type, message and stack, and only the message
                // reaches the user.
                CLogger.GetObject().WriteLog(ex.ToString());
                 
                
                MessageBox.Show(ex.Message, CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        });

        BrowseCommand = new RelayCommand(o =>
        {
            try
            {
                var fileDialog = new OpenFolderDialog
                {
                    Title = "Select Destination Folder"
                };

                // Set initial directory
                fileDialog.InitialDirectory =
                    Directory.Exists(DestinationPath)
                        ? DestinationPath
                        : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

                // Cancelling or closing the dialog gives false or null, which leaves
                // DestinationPath unchanged.
                bool? result = fileDialog.ShowDialog();

                if (result == true)
                {
                    string selectedPath = fileDialog.FolderName;
                    // The check rejects only null or blank names.
                    if (IsInvalidDestinationPath(selectedPath, false))
                    {
                        MessageBox.Show("Invalid destination path. Please select another folder.", "Invalid Path", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    DestinationPath = selectedPath;
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.ToString());
                 
                
                 MessageBox.Show(ex.Message, CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        });
    }
    
    /// <summary>
    /// Returns true only for null, empty or whitespace text, and false for any other string.
    /// </summary>
    private bool IsInvalidDestinationPath(string path, bool isFolder)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
                return true;

             return false;
        }
        catch (Exception)
        {
            return true;
        }
    }
    
    /// <summary>
    /// Compares both paths after making them absolute and trimming trailing separators, ignoring
    /// case. Example: C:\Data\Out\ against C:\Data gives true, since C:\Data\Out starts with
    /// C:\Data\. C:\DataX gives false, because the appended separator stops a bare prefix match. A
    /// blank restricted path gives false.
    /// </summary>
    bool IsSameOrSubPath(string path, string restrictedPath)
    {
        if (string.IsNullOrWhiteSpace(restrictedPath))
            return false;

        // Normalize paths (remove trailing slashes & get full path)
        path = Path.GetFullPath(path)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        restrictedPath = Path.GetFullPath(restrictedPath)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // If same path
        if (string.Equals(path, restrictedPath, StringComparison.OrdinalIgnoreCase))
            return true;

        // If path is inside restricted folder (subfolder/file)
        if (path.StartsWith(restrictedPath + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    /// <summary>
    /// Choices for the size unit box; the chosen string is passed on as SizeUnit.
    /// </summary>
    private ObservableCollection<string> _sizeUnits =
        new() { "KB", "MB", "GB" };

    private string _selectedSizeUnit = "MB";

    /// <summary>
    /// The record count, and below it the split-every-rows and file size values, are kept as text
    /// so typed input stays as entered; Validate and GetSplitOptions parse them.
    /// </summary>
    private string _recordCount = "10";
    private int _fromSheet = 1;
    private int _toSheet = 1;

    private bool _createFolder = true;
    private int _keepFirstRows = 1;
    private string _splitEveryRows = "100";

    /// <summary>
    /// Output format choices; the selected string is copied unchanged into OutputType.
    /// </summary>
    private ObservableCollection<string> _outputTypes =
        new() { "Source","CSV", "XLSX", "XLS", "XML", "ODS" };

    private string _selectedOutputType = "Source";

    public ObservableCollection<SourceNode> Nodes { get; set; }
        = new ObservableCollection<SourceNode>();

    bool _split = true;
    string _destinationPath = string.Empty;
    bool _merge;
    bool _isSplitByRecord = true;
    bool _isSplitBySize;
    bool _isSplitByRow;

    string _pageNumber = "";
    string _fileSize = "10";
    bool _keepHeaderRows = true;
    bool _allSheets = false;

    private readonly List<ExcelFile> _selectedFiles;

    public List<ExcelFile> SelectedFiles { get; }

    /// <summary>
    /// Raises IsKeepFirstRowsEnabled as well, but only when the value really changes, so the
    /// dependent binding refreshes.
    /// </summary>
    public bool KeepHeaderRows
    {
        get => _keepHeaderRows;
        set
        {
            if (SetProperty(ref _keepHeaderRows, value))
            {
                OnPropertyChanged(nameof(IsKeepFirstRowsEnabled));
            }
        }
    }

    public bool IsKeepFirstRowsEnabled => KeepHeaderRows;


    public bool Split
    {
        get => _split;
        set => SetProperty(ref _split, value);
    }


    public bool Merge
    {
        get => _merge;
        set => SetProperty(ref _merge, value);
    }

    bool _skipAttachment;

    public bool SkipAttachment
    {
        get => _skipAttachment;
        set => SetProperty(ref _skipAttachment, value);
    }

    /// <summary>
    /// Raises PropertyChanged on every assignment, even of the same path, unlike the setters that
    /// use SetProperty.
    /// </summary>
    public string DestinationPath
    {
        get => _destinationPath;
        set
        {
            _destinationPath = value;
            OnPropertyChanged(nameof(DestinationPath));
        }
    }

    /// <summary>
    /// Setting true clears the other two modes, and their setters do nothing more when given false,
    /// so there is no loop. Setting false turns nothing on, so all three can end up false. Example:
    /// with size mode on, setting this true stores true, sets size to false with a notification,
    /// and sets row to false with none, since it was already false.
    /// </summary>
    public bool IsSplitByRecord
    {
        get => _isSplitByRecord;
        set
        {
            SetProperty(ref _isSplitByRecord, value);
            if (value)
            {
                IsSplitBySize = false;
                IsSplitByRow = false;
            }
        }
    }

    /// <summary>
    /// Follows the same clearing rule as IsSplitByRecord.
    /// </summary>
    public bool IsSplitBySize
    {
        get => _isSplitBySize;
        set
        {
            SetProperty(ref _isSplitBySize, value);
            if (value)
            {
                IsSplitByRecord = false;
                IsSplitByRow = false;
            }
        }
    }

    public bool IsSplitByRow
    {
        get => _isSplitByRow;
        set
        {
            SetProperty(ref _isSplitByRow, value);
            if (value)
            {
                IsSplitByRecord = false;
                IsSplitBySize = false;
            }
        }
    }

    public string PageNumber
    {
        get => _pageNumber;
        set => SetProperty(ref _pageNumber, value);
    }

    public string FileSize
    {
        get => _fileSize;
        set => SetProperty(ref _fileSize, value);
    }

    public ObservableCollection<string> SizeUnits => _sizeUnits;

    public string SelectedSizeUnit
    {
        get => _selectedSizeUnit;
        set => SetProperty(ref _selectedSizeUnit, value);
    }

    public string RecordCount
    {
        get => _recordCount;
        set => SetProperty(ref _recordCount, value);
    }

    /// <summary>
    /// When the value changes, also raises IsSheetRangeEnabled, which mirrors it.
    /// </summary>
    public bool AllSheets
    {
        get => _allSheets;
        set
        {
            if (SetProperty(ref _allSheets, value))
            {
                OnPropertyChanged(nameof(IsSheetRangeEnabled));
            }
        }
    }

    public bool IsSheetRangeEnabled => AllSheets;

    public int FromSheet
    {
        get => _fromSheet;
        set => SetProperty(ref _fromSheet, value);
    }

    public int ToSheet
    {
        get => _toSheet;
        set => SetProperty(ref _toSheet, value);
    }

    public bool CreateFolder
    {
        get => _createFolder;
        set => SetProperty(ref _createFolder, value);
    }

    public int KeepFirstRows
    {
        get => _keepFirstRows;
        set => SetProperty(ref _keepFirstRows, value);
    }

    bool _hasHeaderRow;

    public bool HasHeaderRow
    {
        get => _hasHeaderRow;
        set => SetProperty(ref _hasHeaderRow, value);
    }

    public string SplitEveryRows
    {
        get => _splitEveryRows;
        set => SetProperty(ref _splitEveryRows, value);
    }

    public ObservableCollection<string> OutputTypes => _outputTypes;

    public string SelectedOutputType
    {
        get => _selectedOutputType;
        set => SetProperty(ref _selectedOutputType, value);
    }


    private readonly long SizeMB = 0;
    private readonly int OnePage = 0;
    private int Recordrow = 0;

    #region Merge

    public bool UsePrimaryFile { get; set; } = true;

    string _selectedPrimaryFile;

    public string SelectedPrimaryFile
    {
        get => _selectedPrimaryFile;
        set => SetProperty(ref _selectedPrimaryFile, value);
    }

    bool _isSingleWorksheet = true;

    /// <summary>
    /// Setting true clears IsIndividualWorksheet, whose setter does the reverse, so at most one
    /// stays true; both can be false.
    /// </summary>
    public bool IsSingleWorksheet
    {
        get => _isSingleWorksheet;
        set
        {
            SetProperty(ref _isSingleWorksheet, value);
            if (value) IsIndividualWorksheet = false;
        }
    }

    bool _isIndividualWorksheet;

    public bool IsIndividualWorksheet
    {
        get => _isIndividualWorksheet;
        set
        {
            SetProperty(ref _isIndividualWorksheet, value);
            if (value) IsSingleWorksheet = false;
        }
    }

    public ObservableCollection<string> FileNames { get; set; } = new ObservableCollection<string>();

    #endregion


    /// <summary>
    /// Checks run in order and stop at the first failure with a plain message box. Only the active
    /// split mode's text is parsed, and none of it when Split is false. The parse types match those
    /// in GetSplitOptions, so "abc" or "10.5" fails the record count check here; the size of the
    /// number is not checked.
    /// </summary>
    bool Validate()
    {
        if (string.IsNullOrWhiteSpace(DestinationPath))
        {
            MessageBox.Show("Select destination folder.");
            return false;
        }

        if (Split)
        {
            if (IsSplitByRecord &&
                !int.TryParse(RecordCount, out _))
            {
                MessageBox.Show("Invalid record count.");
                return false;
            }

            if (IsSplitBySize &&
                !long.TryParse(FileSize, out _))
            {
                MessageBox.Show("Invalid file size.");
                return false;
            }

            if (IsSplitByRow &&
                !int.TryParse(SplitEveryRows, out _))
            {
                MessageBox.Show("Invalid split rows.");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// When splitting, falls through to Row when neither record nor size mode is set, even if all
    /// three flags are false.
    /// </summary>
    private SplitOptions GetSplitOptions()
    {
        SplitOptions options = new SplitOptions();
        if (!Split)
        {
            // Merging reads only the header settings below; the split fields, which Validate
            // leaves unchecked then, are not parsed.
        }
        else if (IsSplitByRecord)
        {
            options.SplitType = SplitType.Record;
            // Parses the text that Validate already accepted for record mode.
            options.RecordCount = int.Parse(RecordCount);
        }
        else if (IsSplitBySize)
        {
            options.SplitType = SplitType.Size;
            // Size stays in the chosen unit and is not converted here.
            options.Size = long.Parse(FileSize);
            options.SizeUnit = SelectedSizeUnit;
        }
        else
        {
            options.SplitType = SplitType.Row;
            options.SplitEveryRow = int.Parse(SplitEveryRows);

        }

        // The header, folder, sheet range and output settings are copied in both split and merge
        // mode.
        options.HasHeaderRow = HasHeaderRow;
        options.CreateFolder = CreateFolder;
        options.KeepFirstRows = KeepFirstRows;
        options.AllSheets = AllSheets;
        options.FromSheet = FromSheet;
        options.ToSheet = ToSheet;
        options.OutputType = SelectedOutputType;
        options.KeepHeaderRows = KeepHeaderRows;

        return options;
    }
    /// <summary>
    /// Copies the primary file and the worksheet mode; UsePrimaryFile is always true in the result.
    /// </summary>
    private MergeOptions GetMergeOptions()
    {
        return new MergeOptions
        {
            UsePrimaryFile = true,
            PrimaryFile = SelectedPrimaryFile,
            IsSingleWorksheet = IsSingleWorksheet,
            IsIndividualWorksheet = IsIndividualWorksheet,
        };
    }
}
