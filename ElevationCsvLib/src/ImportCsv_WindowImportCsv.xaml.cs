/*
 * A WPF dialog that previews the opening text of a delimited file as a table, lets the user pick
 * latitude, longitude and elevation columns and a coordinate system, and on save packs the choices
 * into a FileOpenDefinitions. On Loaded the window binds to itself, builds the preview from
 * FileStartText and then picks a starting Z column. Each PreviewReloadRequiredEvent from the
 * settings object rebuilds the preview. The static GetBestDelimeter and GetBestDecimalSeparator
 * guess the format from the same kind of text by counting candidate characters with
 * pickMostCommon.
 */
using System;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using System.Windows;
using System.Windows.Input;
using System.Data;
using System.Collections.ObjectModel;
using DotSpatial.Projections;
using System.Windows.Data;
using System.Windows.Controls;
using CommonWindows;
using System.Collections.Generic;
using System.Linq;

namespace ElevationCsvLib

{
    public partial class WindowImportCsv : NotifyableWindow
    {
        /// <summary>
        /// When true, save needs no Z column and skips the numeric check of the Z column.
        /// </summary>
        public bool IsGuide;

        /// <summary>
        /// Replaced by a new table on each loadPreview run that gets past its empty-input check;
        /// save reads its rows to test the Z column.
        /// </summary>
        public static readonly DependencyProperty DataTablePreviewProperty =
            DependencyProperty.Register("DataTablePreview", typeof(System.Data.DataTable),
             typeof(WindowImportCsv), new UIPropertyMetadata(new DataTable()));

        public DataTable DataTablePreview
        {
            get { return (DataTable)GetValue(DataTablePreviewProperty); }
            set { SetValue(DataTablePreviewProperty, value); }
        }

        /// <summary>
        /// Result of the dialog. It keeps its null default unless saveCommandHandler gets past
        /// parsing the custom projection.
        /// </summary>
        public static readonly DependencyProperty FileOpenDefinitionProperty =
            DependencyProperty.Register("FileOpenDefinition", typeof(FileOpenDefinitions),
             typeof(WindowImportCsv), new UIPropertyMetadata(null));

        public FileOpenDefinitions FileOpenDefinition
        {
            get { return (FileOpenDefinitions)GetValue(FileOpenDefinitionProperty); }
            set { SetValue(FileOpenDefinitionProperty, value); }
        }


        public static readonly DependencyProperty AllowZValueFilteringProperty =
           DependencyProperty.Register("AllowZValueFiltering", typeof(bool),
            typeof(WindowImportCsv), new UIPropertyMetadata(false));

        public bool AllowZValueFiltering
        {
            get { return (bool)GetValue(AllowZValueFilteringProperty); }
            set { SetValue(AllowZValueFilteringProperty, value); }
        }

        private ImportSettings_PointXYZdata _importSettings = new ImportSettings_PointXYZdata();

        /// <summary>
        /// Assigning here is the only path that attaches the preview-reload handler, so the
        /// constructor sets the settings through this property.
        /// </summary>
        public ImportSettings_PointXYZdata ImportSettings
        {
            get => _importSettings;
            set
            {
                _importSettings = value;
                // Removing before adding keeps one subscription when the same settings object is
                // assigned again, so one change causes one preview rebuild.
                _importSettings.PreviewReloadRequiredEvent -= importSettings_PreviewReloadRequiredEvent;
                _importSettings.PreviewReloadRequiredEvent += importSettings_PreviewReloadRequiredEvent;
                onPropertyChanged(nameof(ImportSettings));
            }
        }

        /// <summary>
        /// Filled by the coordinate-system button and parsed again on save when the coordinate type
        /// is Other.
        /// </summary>
        public string SelectedCoordinateSystemAsProj4String
        {
            get { return (string)GetValue(SelectedCoordinateSystemAsProj4StringProperty); }
            set { SetValue(SelectedCoordinateSystemAsProj4StringProperty, value); }
        }

        public static readonly DependencyProperty SelectedCoordinateSystemAsProj4StringProperty =
            DependencyProperty.Register(
                "SelectedCoordinateSystemAsProj4String", typeof(string),
                typeof(WindowImportCsv), new PropertyMetadata(string.Empty));

        /// <summary>
        /// Must be non-null by the time the window loads, because loadPreview calls Split on it.
        /// </summary>
        public string FileStartText { get; set; }




        /// <summary>
        /// Starts from a new default settings object.
        /// </summary>
        public WindowImportCsv(string fileStartText) : this(fileStartText, new ImportSettings_PointXYZdata()) { }
        public WindowImportCsv(string fileStartText, ImportSettings_PointXYZdata importSettings)
        {
            InitializeComponent();
            ImportSettings = importSettings;
            FileStartText = fileStartText;

            // The preview is built on Loaded, not here, together with setting the DataContext.
            this.Loaded += windowFileOpen_Loaded;
        }



        /// <summary>
        /// The order matters: loadPreview fills HeaderList and guesses latitude and longitude, and
        /// setupInitialZSelection reads both to avoid picking those columns for Z.
        /// </summary>
        private void windowFileOpen_Loaded(object sender, RoutedEventArgs e)
        {
            this.DataContext = this;

            loadPreview();

            setupInitialZSelection();
        }

        private void importSettings_PreviewReloadRequiredEvent(object sender, EventArgs e)
        {
            loadPreview();
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// If the custom projection fails to parse, the window stays open. Otherwise the definition
        /// is built, and the window closes unless the user cancels the non-numeric Z warning.
        /// </summary>
        private void saveCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {

            // Only the Other coordinate type with a non-empty proj4 string is parsed; an exception
            // is shown and the save stops before FileOpenDefinition is built.
            if (ImportSettings.CoordinateType == ImportCoordinateType.Other && !string.IsNullOrEmpty(SelectedCoordinateSystemAsProj4String))
            {
                try
                {
                    var proj = ProjectionInfo.FromProj4String(SelectedCoordinateSystemAsProj4String);
                    if (proj != null)
                    {
                        ImportSettings.CustomCoordinateSystem = proj;
                    }
                }
                catch (Exception ex)
                {
                    MessageBoxHelper.Show(ex.Message);
                    return;
                }
            }

            // The delimiter enum is turned back into its character here.
            FileOpenDefinition = new FileOpenDefinitions(ImportSettings.Filename, ImportSettings.LongitudeIndex,
                ImportSettings.LatitudeIndex,
                ImportSettings.ZValueIndex,
                ImportSettings.CoordinateType,
                ImportSettings.DegreesFormat,
                ImportSettings.HemisphereIndicator,
                ImportSettings.LatitudeHemisphereIndex,
                ImportSettings.LongitudeHemisphereIndex,
                ImportSettings.UtmZoneChoice, ImportSettings.ManualUtmZone, ImportSettings.ManualUtmHemisphere,
                ImportSettings.UtmZoneIndex, getCharDelimiter(), ImportSettings.HasHeaders,
                ImportSettings.NumberOfLinesToIgnore, ImportSettings.ZUnits,
                ImportSettings.MergeConsecutiveDelimiters, ImportSettings.DecimalSeparator)
            {
                ZValuesToExclude = ImportSettings.ZValuesToExclude
            };
            FileOpenDefinition.ZValuesToExclude = ImportSettings.ZValuesToExclude;
            // The custom coordinate system is set on the definition separately from the
            // constructor arguments.
            FileOpenDefinition.CustomCoordinateSystem = ImportSettings.CustomCoordinateSystem;

            bool hasProblems = false;

            // In guide mode ZValueIndex may be -1, which is allowed by saveCommandCanExecute, so
            // the rows are indexed by it only outside guide mode.
            if (!IsGuide)
            {
                // The header line is not a table row when HasHeaders is set, so only data cells
                // are tested. The scan stops at the first cell that is not a valid double.
                foreach (DataRow row in DataTablePreview.Rows)
                {
                    if (!TypeHelpers.IsValidDouble(row[ImportSettings.ZValueIndex]))
                    {
                        hasProblems = true;
                        break;
                    }
                }
                if (hasProblems)
                {
                    // Cancel returns with the window still open, though FileOpenDefinition has
                    // already been assigned above.
                    if (MessageBoxHelper.ShowResult("Your selected elevation column seems to contain non-numeric values. Are you sure you want to continue?", "This might not be super awesome.", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.Cancel)
                    {
                        return;
                    }
                }

            }

            this.Close();
        }

        /// <summary>
        /// Example: longitude 0, latitude 1 and Z 2 enable save, while Z 1 disables it. In guide
        /// mode Z may be -1, and then only latitude and longitude must differ, because both are at
        /// least 0.
        /// </summary>
        private void saveCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            //need the right # of columns chosen
            if (ImportSettings.LatitudeIndex >= 0 && ImportSettings.LongitudeIndex >= 0 &&
                (IsGuide || ImportSettings.ZValueIndex >= 0))
            {
                if (ImportSettings.LatitudeIndex != ImportSettings.LongitudeIndex
                   && ImportSettings.LatitudeIndex != ImportSettings.ZValueIndex &&
                    ImportSettings.LongitudeIndex != ImportSettings.ZValueIndex)
                {
                    e.CanExecute = true;
                    return;
                }
            }
            e.CanExecute = false;
        }




        /// <summary>
        /// Unknown enum values fall back to a comma.
        /// </summary>
        private char getCharDelimiter()
        {
            switch (ImportSettings.FieldDelimiter)
            {
                case ImportFileDelimiters.Tab:
                    return '\t';
                case ImportFileDelimiters.Semicolon:
                    return ';';
                case ImportFileDelimiters.Comma:
                    return ',';
                case ImportFileDelimiters.Space:
                    return ' ';
                default:
                    return ',';
            }
        }

        /// <summary>
        /// The inverse of getCharDelimiter: any character other than tab, semicolon or space maps
        /// to Comma.
        /// </summary>
        private static ImportFileDelimiters getEnumDelimeter(char c)
        {
            switch (c)
            {
                case '\t':
                    return ImportFileDelimiters.Tab;
                case ';':
                    return ImportFileDelimiters.Semicolon;
                case ' ':
                    return ImportFileDelimiters.Space;
                default:
                    return ImportFileDelimiters.Comma;
            }
        }

        /// <summary>
        /// Only a comma maps to Comma; every other character means Period.
        /// </summary>
        private static ImportDecimalSeparators getEnumDecimal(char c)
        {
            switch (c)
            {
                case ',':
                    return ImportDecimalSeparators.Comma;
                default:
                    return ImportDecimalSeparators.Period;
            }
        }



        /// <summary>
        /// Counts each option in the line and returns the option with the highest count only if no
        /// other option ties it; otherwise it returns options[0]. For example, with {',', '\t',
        /// ';', ' '}, "a;b;c,d" gives counts 1,0,2,0 and returns ';', while "a,b;c" ties 1,1 and
        /// returns ','. A line containing none of the options ties at zero and also returns
        /// options[0], as does a null line.
        /// </summary>
        private static char pickMostCommon(char[] options, string line)
        {
            char winner = options[0];
            if (line != null)
            {
                var separatorCount = options.Select(separator => (separator, Count: line.Count(letter => letter == separator))).ToArray();
                var maxCount = separatorCount.Max(SepCnt => SepCnt.Count);
                var first = separatorCount.First(SepCnt => SepCnt.Count == maxCount);

                char candidate = first.Item1;
                // first is the earliest option with the maximum count, so this test fails exactly
                // when a later option reaches the same count.
                if (separatorCount.All(SepCnt => SepCnt.separator == candidate || SepCnt.Count < maxCount))
                {
                    //The candidate only qualifies if no other option occurs as many times.
                    winner = candidate;
                }
            }

            return winner;
        }

        /// <summary>
        /// Only the first line is examined, up to the first CR or LF, or the whole text if there is
        /// none. Example: "x\ty\tz\n1\t2\t3" has first line "x\ty\tz" with two tabs and no other
        /// candidates, giving Tab. Text that is empty, null or starts with a line break yields
        /// Comma.
        /// </summary>
        public static ImportFileDelimiters GetBestDelimeter(string fileStartText)
        {
            ImportFileDelimiters result = ImportFileDelimiters.Comma;
            if (fileStartText != null && fileStartText.Length > 0)
            {
                //Where is the first line?
                int i = fileStartText.IndexOfAny(new[] { '\r', '\n' });
                if (i < 0) i = fileStartText.Length;
                if (i > 0)
                {
                    //Guess the delimeter based off the first line
                    //There must be atleast one. Choose the most common one that is conisistant
                    char[] possibleDelimeter = new[] { ',', '\t', ';', ' ' };
                    string firstLine = fileStartText.Substring(0, i);

                    result = getEnumDelimeter(pickMostCommon(possibleDelimeter, firstLine));
                }
            }

            return result;
        }

        /// <summary>
        /// Returns Period unless the text has a non-empty first line followed by a line break and
        /// that line's delimiter is not a comma. In that case '.' and ',' are counted in the rest
        /// of the text, and a tie gives Period. Example: "a;b\n1,5;2,7" has a semicolon delimiter,
        /// and the rest holds 0 periods and 2 commas, giving Comma.
        /// </summary>
        public static ImportDecimalSeparators GetBestDecimalSeparator(string fileStartText)
        {
            ImportDecimalSeparators result = ImportDecimalSeparators.Period;
            if (fileStartText != null)
            {
                //Where is the first line?
                int i = fileStartText.IndexOfAny(new[] { '\r', '\n' });
                if (i > 0 && GetBestDelimeter(fileStartText.Substring(0, i)) != ImportFileDelimiters.Comma)
                {
                    //If we are already using commas just pretend this didnt happen

                    //Guess the delimeter based off the remaininng text 
                    //There must be atleast one. Choose the most common one that is conisistant
                    char[] possibleDelimiters = new[] { '.', ',' };
                    // The rest of the text starts at the line break itself, so it covers every
                    // line after the first.
                    string remainText = fileStartText.Substring(i, fileStartText.Length - i);

                    result = getEnumDecimal(pickMostCommon(possibleDelimiters, remainText));
                }
            }

            return result;
        }

        /// <summary>
        /// Builds a new DataTable and header list from FileStartText using the current settings.
        /// Empty lines are dropped, then NumberOfLinesToIgnore lines are skipped. HasHeaders may be
        /// switched on by a numeric test of the first line, names are cleaned, rows are padded to
        /// the column count, and latitude and longitude are guessed again.
        /// </summary>
        private void loadPreview()
        {
            DataTable dataTableTemp = new DataTable();
            // Splits on CRLF, bare LF or bare CR line endings.
            List<string> lines = new List<string>(FileStartText.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries));

            // With MergeConsecutiveDelimiters, "1,,2" splits into 2 fields instead of 3 with an
            // empty middle field.
            char[] delimiter = { getCharDelimiter() };
            //this one have an option
            var splitOption =
                ImportSettings.MergeConsecutiveDelimiters
                ? StringSplitOptions.RemoveEmptyEntries
                : StringSplitOptions.None;

            //if they wanted to ignore some number of lines
            if (ImportSettings.NumberOfLinesToIgnore > 0)
            {
                // Empty lines are already gone, so blank lines do not count toward the lines
                // ignored. The loop stops early if the lines run out.
                for (int i = 0; i < ImportSettings.NumberOfLinesToIgnore && lines.Count > 0; i++)
                {
                    lines.RemoveAt(0);
                }
            }

            if (lines.Count == 0)
            {
                // With nothing left to show, the previous preview and HeaderList stay as they
                // were.
                return;
            }

            string firstLine = lines[0];
            int maxNumCols = firstLine.Split(delimiter, splitOption).Length;
            bool dataRowsAreConsistent = true;//Just so we only show this message once.
            //Modify the number of columns to accomadate all the rows.
            foreach (string row in lines)
            {
                // The loop stops at the first line whose field count differs. The column count
                // becomes the larger of the first line and that line, so fields beyond it in
                // later, longer lines are not shown. Example: counts 3, 5, 7 give 5 columns.
                if (maxNumCols != row.Split(delimiter, splitOption).Length)
                {
                    maxNumCols = Math.Max(maxNumCols, row.Split(delimiter, splitOption).Length);
                    if (dataRowsAreConsistent)
                    {
                        MessageBoxHelper.Show("This data set does not contain an equal number of fields in each line.", "Caution");
                        dataRowsAreConsistent = false;
                        break;
                    }
                }
            }
            //Build headers
            List<string> newHeaderList = new List<string>(maxNumCols);
            int firstDataLine = 0;// The first line of the data set that we will actually use for data.
            // The numeric test runs only when rows are consistent, so splits has exactly
            // maxNumCols fields. It can switch HasHeaders on but never off.
            if (!ImportSettings.HasHeaders && dataRowsAreConsistent)
            {
                //Do a test, if more than half of the variables can be converted to a float or double, assume we dont have headers
                string[] splits = firstLine.Split(delimiter, splitOption);
                int numOfFloatPass = 0;
                for (int i = 0; i < maxNumCols; i++)
                {
                    // Parsing uses the current culture's number format.
                    if (double.TryParse(splits[i].Trim(), out double _))
                    {
                        numOfFloatPass++;
                    }
                }
                // Integer division: 5 columns need at least 2 numeric fields to count as data, and
                // 3 columns need 1. A single column gives 0, so it is never treated as a header.
                ImportSettings.HasHeaders = numOfFloatPass < maxNumCols / 2;//Checkbox does not update unless hasHeaders is updated
            }
            //Go make some headers.
            for (int i = 0; i < maxNumCols; i++)//If the end of the list is a null, this is really an issue, but its okay.
            {                                  //It will render correctly, it will just be wrong in the Savings properties.
                // Placeholder names stay for any column that the header line does not reach.
                newHeaderList.Add("Column " + i);
            }
            //Guess Headers for data from the first line of data
            if (ImportSettings.HasHeaders)
            {
                // The header line is excluded from the data rows below.
                firstDataLine = 1;
                string[] splits = firstLine.Split(delimiter, splitOption);
                //Modify the guessed names if needed (should have the same number of columns as headers), then add them with an int to the end
                for (int i = 0; i < maxNumCols; i++)
                {
                    if (splits.Length > i)
                    {
                        string newColumnName = splits[i].Trim();
                        if (newColumnName.Length == 0)
                        {
                            newColumnName = "No Name";
                        }
                        // Example: "Depth [m.]" becomes "Depth (m_)", and unbalanced "a(b" becomes
                        // "a_b".
                        if (newColumnName.Contains("."))
                        {
                            newColumnName = newColumnName.Replace(".", "_");
                        }
                        if (newColumnName.Contains("["))
                        {
                            newColumnName = newColumnName.Replace("[", "(");
                        }
                        if (newColumnName.Contains("]"))
                        {
                            newColumnName = newColumnName.Replace("]", ")");
                        }
                        if (newColumnName.Count(c => c == '(') != newColumnName.Count(c => c == ')'))
                        {
                            newColumnName = newColumnName.Replace("(", "_").Replace(")", "_");
                        }
                        // The comparison ignores case and includes the "Column k" placeholders
                        // still in the list, so a second "elev" after "Elev" becomes "elev1".
                        if (newHeaderList.Contains(newColumnName, StringComparer.InvariantCultureIgnoreCase))
                        {
                            int suffix = 0;
                            string baseColumnName = newColumnName;
                            while (newHeaderList.Contains(newColumnName, StringComparer.InvariantCultureIgnoreCase))
                            {   //Append an integer onto the column header until it works.
                                suffix++;
                                newColumnName = baseColumnName + suffix.ToString();
                            }
                        }
                        newHeaderList[i] = newColumnName;
                    }
                }
            }

            //Add the datacolumns
            for (int i = 0; i < newHeaderList.Count; i++)
            {
                // Column names in the DataTable have every underscore doubled, so "Depth_m"
                // becomes "Depth__m", while HeaderList keeps the single underscores.
                string correctedName = newHeaderList[i].Replace("_", "__");
                DataColumn column = new DataColumn
                {
                    ColumnName = correctedName
                };
                dataTableTemp.Columns.Add(column);
            }

            //Add the data rows
            for (int i = firstDataLine; i < lines.Count; i++)
            {
                DataRow dataRow = dataTableTemp.NewRow();
                string[] splits = lines[i].Split(delimiter, splitOption);
                int row_length = splits.Length;
                for (int j = 0; j < maxNumCols; j++)
                {
                    // Fields missing from a short row become empty strings, and fields beyond
                    // maxNumCols are dropped.
                    dataRow[j] = j < row_length ? splits[j] : "";//if there is an index error
                }
                dataTableTemp.Rows.Add(dataRow);
            }

            //Apparently this command is the key to autosizing the table columns. Otherwise, you can do a * with the column header.
            foreach (DataGridColumn column in PreviewDataGrid.Columns)
            {
                column.MinWidth = column.ActualWidth;
                column.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
            }

            // HeaderList must be replaced before checkForDefaultHeaders, which reads it. The table
            // is published last.
            ImportSettings.HeaderList = new ObservableCollection<string>(newHeaderList);
            checkForDefaultHeaders();//Guess latitude and longitude columns, then actually use them.

            DataTablePreview = dataTableTemp;
        }

        /// <summary>
        /// Runs on every preview rebuild, so the latitude and longitude choices are reset each
        /// time. Longitude 0 and latitude 1 are used only when neither column is found; if only one
        /// is found, the other stays -1 and save stays disabled.
        /// </summary>
        private void checkForDefaultHeaders()
        {
            ImportSettings.LatitudeIndex = SphericalCoordCalcs.IndexOfLatitudeString(ImportSettings.HeaderList.ToList());
            ImportSettings.LongitudeIndex = SphericalCoordCalcs.IndexOfLongitudeString(ImportSettings.HeaderList.ToList());
            if (ImportSettings.LongitudeIndex == -1 && ImportSettings.LatitudeIndex == -1)
            {
                ImportSettings.LongitudeIndex = 0;
                ImportSettings.LatitudeIndex = 1;
            }
        }

        /// <summary>
        /// Call manually
        /// </summary>
        private void setupInitialZSelection()
        {
            // Picks the first column that is neither latitude nor longitude, then overrides it
            // with the first header starting with "elev", else "height", else "alt", ignoring
            // case. ZValueIndex follows through listBoxZColumns_SelectionChanged. Example: headers
            // Lon, Lat, Z, Elevation with longitude 0 and latitude 1 select Z first, then
            // Elevation.
            for (int i = 0; i < ImportSettings.HeaderList.Count; i++)
            {
                if (i != ImportSettings.LatitudeIndex && i != ImportSettings.LongitudeIndex)
                {
                    listBoxZColumns.SelectedItem = ImportSettings.HeaderList[i];
                    break;
                }
            }
            if (ImportSettings.HeaderList.Where(h => h.StartsWith("elev",
                     System.StringComparison.InvariantCultureIgnoreCase)).ToList().Count > 0)
            {
                listBoxZColumns.SelectedItem = ImportSettings.HeaderList.Where(h => h.StartsWith("elev",
                        System.StringComparison.InvariantCultureIgnoreCase)).ToList()[0];
            }
            else if (ImportSettings.HeaderList.Where(h => h.StartsWith("height",
                          System.StringComparison.InvariantCultureIgnoreCase)).ToList().Count > 0)
            {
                listBoxZColumns.SelectedItem = ImportSettings.HeaderList.Where(h => h.StartsWith("height",
                        System.StringComparison.InvariantCultureIgnoreCase)).ToList()[0];
            }
            else if (ImportSettings.HeaderList.Where(h => h.StartsWith("alt",
                        System.StringComparison.InvariantCultureIgnoreCase)).ToList().Count > 0)
            {
                listBoxZColumns.SelectedItem = ImportSettings.HeaderList.Where(h => h.StartsWith("alt",
                        System.StringComparison.InvariantCultureIgnoreCase)).ToList()[0];
            }
        }

        /// <summary>
        /// Binds each cell to the row's field named by the column header. The header cleaning in
        /// loadPreview keeps square brackets out of these names.
        /// </summary>
        private void previewDataGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            //for some reason, the datatable text based ones are automatically binded with the correct text you might want to put in them.
            (e.Column as DataGridTextColumn).Binding = new Binding("[" + e.Column.Header + "]");
        }

        private void listBoxZColumns_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ListBox listBox)
            {
                // SelectedIndex is -1 when nothing is selected, which disables save outside guide
                // mode.
                ImportSettings.ZValueIndex = (listBox.SelectedIndex);
            }
        }

        private void buttonSelectCoordinateSystem_Click(object sender, RoutedEventArgs e)
        {
            // Modal, so the projection is read only after the dialog closes.
            var window = new WindowSelectProjection(null) { Owner = this };
            window.ShowDialog();
            if (!window.IsCancelled)
            {
                ProjectionInfo proj = null;
                try
                {
                    proj = window.Data.GetSelectedProjectionInfoCsv();
                }
                catch (Exception ex)
                {
                    // A failure leaves both the proj4 string and the custom coordinate system
                    // unchanged.
                    MessageBoxHelper.Show(ex.Message, "Projection Error");
                    return;
                }

                // Both the text form and the projection object are stored, and save parses the
                // text again when the coordinate type is Other.
                SelectedCoordinateSystemAsProj4String = proj.ToProj4String();
                ImportSettings.CustomCoordinateSystem = proj;
            }
        }

    }
}
