/*
 * Loads the native Clp linear-programming engine from a folder next to this assembly that matches
 * the process architecture, and exposes the engine's C interface as static P/Invoke declarations.
 * The static constructor builds the DLL path, checks that the file exists and calls ReloadLibrary.
 * ReloadLibrary loads the file by full path through LoadLibrary, so the DllImport declarations,
 * which name only the file, bind to that already-loaded copy. Every load failure is written to
 * Clper.LastClpLoadErrorString, reported through Telemetry.TrackException and then thrown. Callers
 * pass opaque native handles into the functions: a model from Clp_newModel and, when needed, a
 * solve-options object from ClpSolve_new, each released by its matching delete call.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using CommonLib;

namespace ClpHub
{
    /// <summary>
    /// Holds only static members, and all state lives in the native library. The static constructor
    /// runs before the first member is used. If it throws, the CLR marks the type as failed, and
    /// every later access in the process raises TypeInitializationException instead of retrying.
    /// </summary>
    public class Clp
    {
        /// <summary>
        /// Bound with CharSet.Unicode, so the wide-character entry point is used and the full path,
        /// including non-ASCII folder names, reaches Windows intact.
        /// </summary>
        [ DllImport(@"kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode) ]
        private static extern IntPtr LoadLibrary(string dllToLoad);

        /// <summary>
        /// Releases one reference on a module handle returned by LoadLibrary. ReloadLibrary ignores
        /// its result.
        /// </summary>
        [ DllImport(@"kernel32.dll", SetLastError = true) ]
        private static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Every engine import below names this file only. Each resolves to the module that
        /// ReloadLibrary has already loaded from the Win32 or Win64 subfolder, because Windows
        /// reuses a loaded module with the same name.
        /// </summary>
        public const string DllName = "libClp.dll";

        /// <summary>
        /// Objective-sense values in the form that Clp_setObjSense, Clp_setOptimizationDirection
        /// and Clp_writeMps take: 1 minimises, -1 maximises, and 0 ignores the objective.
        /// </summary>
        public const double OptMinimise = 1;
        public const double OptMaximise = -1;
        public const double OptIgnore = 0;

        /// <summary>
        /// Handle from the most recent successful LoadLibrary call. It is IntPtr.Zero before the
        /// first load and after a failed load, and ReloadLibrary uses it to decide whether a
        /// previous handle needs freeing.
        /// </summary>
        private static IntPtr _dllPointer;
        /// <summary>
        /// Set once by the static constructor and reused on every reload, so a reload always opens
        /// the same file.
        /// </summary>
        private static string _dllPath;

        /// <summary>
        /// Delegate for Clp callback. Matches declaration in Coin\Clp\src\Clp_C_Interface.cpp
        /// </summary>
        /// <param name="simplexModel"></param>
        /// <param name="msgno"></param>
        /// <param name="ndouble"></param>
        /// <param name="dvec"></param>
        /// <param name="nint"></param>
        /// <param name="ivec"></param>
        /// <param name="nchar"></param>
        /// <param name="cvec"></param>
        public delegate void clp_callback(IntPtr simplexModel, int msgno,
            int ndouble, double[] dvec,
            int nint, int[] ivec,
            int nchar, [MarshalAs(UnmanagedType.LPArray,
            ArraySubType = UnmanagedType.LPStr)] string[] cvec);

        /// <summary>
        /// Runs once, on first use of Clp. It has to succeed before any engine function can be
        /// called, because it is what puts the DLL into the process.
        /// </summary>
        static Clp()
        {
            _dllPointer = IntPtr.Zero;
            // CodeBase is a file URI, and converting it through Uri.LocalPath yields a plain path
            // to the assembly file, whose directory becomes the search root.
            string assemblyDirectory = Path.GetDirectoryName(new Uri(typeof(Clp).Assembly.CodeBase).LocalPath);
            // Picks the subfolder by the running process, not by the operating system. A 32-bit
            // process on 64-bit Windows therefore loads from Win32, for example
            // assemblyDirectory\Win32\libClp.dll.
            string platformFolder = Environment.Is64BitProcess ? "Win64" : "Win32";
            _dllPath = Path.Combine(assemblyDirectory, platformFolder, DllName);
            // Checked up front so that a missing file gives a clear not-found message with the
            // full path, rather than a loader error code from ReloadLibrary.
            if (!File.Exists(_dllPath))
            {
                FileNotFoundException notFound = new FileNotFoundException("Could not locate optimisation engine \"" + _dllPath + "\"");
                // The message is stored where other code can read it, and the exception is
                // reported with false as the second telemetry argument. It is then thrown, which
                // leaves the type unusable for the rest of the process.
                Clper.LastClpLoadErrorString = notFound.Message;
                Telemetry.TrackException(notFound, false);
                throw notFound;
            }
            // Loads the library. Any failure propagates out of the static constructor.
            ReloadLibrary();
        }

        /// <summary>
        /// Public so the library can be loaded again after a failure, for example once a missing
        /// runtime has been installed. It throws if the load fails, and in that case _dllPointer
        /// stays IntPtr.Zero.
        /// </summary>
        public static void ReloadLibrary()
        {
            // Releases the handle this class holds before loading again, so repeated reloads do
            // not build up extra references from this class.
            if (_dllPointer != IntPtr.Zero)
            {
                FreeLibrary(_dllPointer);
            }
            // Loads by full path. With a plain file name, Windows would search its normal
            // directories and might find another copy, or none.
            _dllPointer = LoadLibrary(_dllPath);
            // Read immediately after LoadLibrary and before any other call that could overwrite
            // the thread's last Win32 error. Only the error case uses it.
            int errorCode = Marshal.GetLastWin32Error();
            // A zero handle means the load failed. Success leaves the new handle stored and
            // returns without touching the error fields.
            if (_dllPointer == IntPtr.Zero)
            {
                bool offerDownload;
                // ERROR_BAD_EXE_FORMAT
                if (errorCode == 193)
                {
                    // For a bad-image-format error, a download address matching the process
                    // architecture is stored, and the user-facing message asks whether to download
                    // the runtime. The flag that follows tells telemetry a download is offered.
                    Clper.CppRedistributableUrl = Environment.Is64BitProcess ? "https://aka.ms/vs/16/release/vc_redist.x64.exe" : "https://aka.ms/vs/16/release/vc_redist.x86.exe";
                    Clper.LastClpLoadErrorString = "Cannot load the optimization DLL. This is usually resolved by installing Microsoft's 2019 Visual C++ Redistributable and restarting SOLRORA Design.\nDo you want to download it now?";
                    offerDownload = true;
                }
                else
                {
                    // Every other error code goes into a message together with the DLL path, so
                    // the specific loader failure can be identified from the text alone.
                    Clper.LastClpLoadErrorString = string.Format("Cannot load \"{0}\" for optimization (code: {1}). It may help to install the latest Visual C++ Redistributable from Microsoft.", _dllPath, errorCode);
                    // Cleared here so an address stored by an earlier failed reload is not offered
                    // for an unrelated error.
                    Clper.CppRedistributableUrl = string.Empty;
                    offerDownload = false;
                }
                // The exception carries the same message that was just stored. Callers catching it
                // and callers reading Clper.LastClpLoadErrorString therefore see identical text.
                AppDomainUnloadedException loadError = new AppDomainUnloadedException(Clper.LastClpLoadErrorString);
                Telemetry.TrackException(loadError, offerDownload);
                // Thrown after telemetry is sent, so the report is made even when the caller
                // swallows the exception.
                throw loadError;
            }
        }

        /// <summary>
        /// Returns a pointer to a native C string. Read it with Marshal.PtrToStringAnsi; the three
        /// numeric version parts are available separately below.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]  public static extern IntPtr Clp_Version();
        [DllImport(DllName, SetLastError = true)]  public static extern int Clp_VersionMajor();
        [DllImport(DllName, SetLastError = true)]  public static extern int Clp_VersionMinor();
        [DllImport(DllName, SetLastError = true)]  public static extern int Clp_VersionRelease();
        /// <summary>
        /// Creates an empty native model and returns its handle. Every function taking simplexModel
        /// or modelObject expects this handle.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]  public static extern IntPtr Clp_newModel();
        /// <summary>
        /// Destroys a model created by Clp_newModel. The handle, and any array pointer read from
        /// that model, must not be used after this call.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]  public static extern void Clp_deleteModel(IntPtr simplexModel);


        /// <summary>
        /// From Clp_C_Interface.h
        /// </summary>

        [DllImport(DllName, SetLastError = true)] public static extern IntPtr ClpSolve_new();

        /// <summary>
        /// Releases an options object created by ClpSolve_new. It does not affect any model that
        /// was solved with it.
        /// </summary>
        [DllImport(DllName, SetLastError = true)] public static extern void ClpSolve_delete(IntPtr solver);

        /// <summary>
        /// Loads a whole problem with the matrix stored column by column. bigIndexStart holds
        /// numcols+1 offsets into index (row numbers) and value (coefficients). For two columns,
        /// where column 0 has entries in rows 0 and 1 and column 1 has an entry in row 1, pass
        /// starts {0,2,3}, index {0,1,1} and three values. The column arrays (collb, colub, obj)
        /// have numcols entries, and rowlb and rowub have numrows entries.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_loadProblem(IntPtr simplexModel, int numcols, int numrows,
                // CoinBigIndex * 
                int[] bigIndexStart,
                int[] index,
                double[] value,
                double[] collb, double[] colub,
                double[] obj,
                double[] rowlb, double[] rowub);

        /// <summary>
        /// The start array is passed as a raw pointer, so the caller has to supply unmanaged or
        /// pinned memory holding numberColumns+1 offsets that index into columns and element.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_loadQuadraticObjective(IntPtr simplexModel,
                                                     int numberColumns,
                                                     // CoinBigIndex * columnStart,
                                                     IntPtr pCoinBigIndexStart,
                                                     int[] columns,
                                                     double[] element);

        /// <summary>
        /// The file name is marshalled as an ANSI string, so the path is converted to the system
        /// code page before the engine sees it.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_readMps(IntPtr simplexModel,
                                     [MarshalAs(UnmanagedType.LPStr)] string filename,
                                     int keepNames,
                                     int ignoreErrors);
        /// <summary>
        /// objSense takes the same values as OptMinimise and OptMaximise. The two enum arguments
        /// choose the output layout.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_writeMps(IntPtr simplexModel,
                                    [MarshalAs(UnmanagedType.LPStr)] string filename,
                                     FormatType formatType,
                                     NumberAcross numberAcross,
                                     double objSense);
        /// <summary>
        /// The information string holds one character per column, marking which columns are
        /// integer. Clp_deleteIntegerInformation removes these marks again.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_copyInIntegerInformation(IntPtr /* Clp_Simplex */ simplexModel, [MarshalAs(UnmanagedType.LPStr)] string /* char * */ information);
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_deleteIntegerInformation(IntPtr /* Clp_Simplex */ simplexModel);

        /// <summary>
        /// Changes the model to the given row and column counts in a single call.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_resize(IntPtr simplexModel, int newNumberRows, int newNumberColumns);
        /// <summary>
        /// which holds number row indices to remove. Row positions reported afterwards refer to the
        /// reduced model.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_deleteRows(IntPtr simplexModel, int number,
             int[] which);
        /// <summary>
        /// Adds rows stored row by row. The starts pointer must reach number+1 offsets in unmanaged
        /// or pinned memory. For two new rows, where row 0 uses columns 0 and 2 and row 1 uses
        /// column 1, pass starts {0,2,3}, columns {0,2,1} and three elements, plus number lower and
        /// upper bounds.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_addRows(IntPtr simplexModel, int number,
            double[] rowLower, double[] rowUpper,
            //const CoinBigIndex * 
            IntPtr pCoinBigIndexRowStarts,
            int[] columns,
            double[] elements);
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_deleteColumns(IntPtr simplexModel, int number,
               int[] which);
        /// <summary>
        /// Mirrors Clp_addRows for columns, but the starts go in as a managed int array. The arrays
        /// for bounds and objective each have number entries.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_addColumns(IntPtr simplexModel, int number,
                                       double[] columnLower, double[] columnUpper,
                                       double[] objective,
                                      //const CoinBigIndex * 
                                      int[] columnStarts,
                                       /* column starts (numberColumns+1) or MULTIPLES of numberColumns */
                                       int[] rows,
                                       double[] elements);
        /// <summary>
        /// These change calls take one full array, numberRows or numberColumns long, and replace
        /// every bound or cost at once rather than a single entry.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_chgRowLower(IntPtr simplexModel,
                /* const */  double[] rowLower);
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_chgRowUpper(IntPtr simplexModel,
                 /* const */ double[] rowUpper);
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_chgColumnLower(IntPtr simplexModel,
                    /* const */ double[] columnLower);
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_chgColumnUpper(IntPtr simplexModel,
                   /* const */  double[] columnUpper);
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_chgObjCoefficients(IntPtr simplexModel,
               /* const */ double[] objIn);


        /// <summary>
        /// Removes all row and column names from the model. Clp_copyNames sets them again.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_dropNames(IntPtr simplexModel);
        /// <summary>
        /// Each array element is marshalled as a separate ANSI string, with one name per row and
        /// one per column, in index order.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_copyNames(IntPtr simplexModel,
          [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] /* char ** */  string[] rowNames,
          [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] /* char ** */ string[] columnNames);
        /// <summary>
        /// Use this count, and Clp_numberColumns, to size the managed copies of the row and column
        /// arrays that the pointer-returning getters expose.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_numberRows(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_numberColumns(IntPtr simplexModel);



        /// <summary>
        /// Each tolerance and limit below comes as a getter followed by its setter, and each pair
        /// reads or writes one value stored on the model.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern double Clp_primalTolerance(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_setPrimalTolerance(IntPtr simplexModel,
                      double value);
        [DllImport(DllName, SetLastError = true)]
        public static extern double Clp_dualTolerance(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_setDualTolerance(IntPtr simplexModel,
                     double value);
        [DllImport(DllName, SetLastError = true)]
        public static extern double Clp_dualObjectiveLimit(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_setDualObjectiveLimit(IntPtr simplexModel, double value);
        [DllImport(DllName, SetLastError = true)]
        public static extern double Clp_objectiveOffset(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_setObjectiveOffset(IntPtr simplexModel,
                  double value);
        /// <summary>
        /// The caller owns the byte buffer. The name is written into it as a C string, so decode
        /// only up to the first zero byte.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_problemName(IntPtr simplexModel, int maxNumberCharacters, /* char * */byte[] array);
        /// <summary>
        /// Takes the new name as raw bytes, with maxNumberCharacters bounding how many are read.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_setProblemName(IntPtr simplexModel, int maxNumberCharacters, /* char * */byte[] array);
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_numberIterations(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_setNumberIterations(IntPtr simplexModel,
                    int numberIterations);
        [DllImport(DllName, SetLastError = true)]
        public static extern int maximumIterations(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_setMaximumIterations(IntPtr simplexModel,
                    int value);
        /// <summary>
        /// A limit in seconds on the running time of a solve, set per model.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern double Clp_maximumSeconds(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_setMaximumSeconds(IntPtr simplexModel,
                  double value);
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_hitMaximumIterations(IntPtr simplexModel);
        /// <summary>
        /// Reports the outcome of the most recent solve as a Status value. Clp_secondaryStatus
        /// gives further detail on that outcome.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern Status Clp_status(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_setProblemStatus(IntPtr simplexModel, Status problemStatus);
        [DllImport(DllName, SetLastError = true)]
        public static extern Substatus Clp_secondaryStatus(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_setSecondaryStatus(IntPtr simplexModel,
                         Substatus status);
        /// <summary>
        /// Returns the same 1, -1 or 0 convention as the OptMinimise, OptMaximise and OptIgnore
        /// constants.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern double Clp_optimizationDirection(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_setOptimizationDirection(IntPtr simplexModel, double value);
        /// <summary>
        /// These solution getters return pointers into arrays owned by the model. Copy numberRows
        /// or numberColumns doubles with Marshal.Copy before the model is changed or deleted.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern /* const double* */ IntPtr Clp_primalRowSolution(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern /* const double* */ IntPtr Clp_primalColumnSolution(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern /* const double* */ IntPtr Clp_dualRowSolution(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern /* const double* */ IntPtr Clp_dualColumnSolution(IntPtr simplexModel);
        /// <summary>
        /// Also a pointer into model-owned storage, holding the current row bounds, objective and
        /// column bounds. Read with Marshal.Copy rather than freeing it.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern /* const  double* */ IntPtr Clp_rowLower(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern /* const double* */ IntPtr Clp_rowUpper(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern /* const  double* */ IntPtr Clp_objective(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern /* const  double* */ IntPtr Clp_columnLower(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern /* const  double* */ IntPtr Clp_columnUpper(IntPtr simplexModel);

        /// <summary>
        /// Number of stored matrix coefficients, which is the length to use when copying from
        /// Clp_getIndices and Clp_getElements.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_getNumElements(IntPtr /* Clp_Simplex */ simplexModel);
        /// <summary>
        /// These four pointers describe the stored matrix column by column. Read column i as
        /// Clp_getVectorLengths[i] entries beginning at offset Clp_getVectorStarts[i] in the
        /// indices and elements arrays.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern /* const CoinBigIndex * */ IntPtr Clp_getVectorStarts(IntPtr /* Clp_Simplex */ modelObject);
        [DllImport(DllName, SetLastError = true)]
        public static extern /* const int * */ IntPtr Clp_getIndices(IntPtr /* Clp_Simplex */ modelObject);
        [DllImport(DllName, SetLastError = true)]
        public static extern /* const int * */ IntPtr Clp_getVectorLengths(IntPtr /* Clp_Simplex */ modelObject);
        [DllImport(DllName, SetLastError = true)]
        public static extern /* const double * */ IntPtr Clp_getElements(IntPtr /* Clp_Simplex */ modelObject);

        /// <summary>
        /// Objective value of the current solution, in the model's optimisation direction.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern double Clp_objectiveValue(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern /* const  char* */ IntPtr Clp_integerInformation(IntPtr simplexModel);

        /// <summary>
        /// Unlike the other pointer getters, each ray is handed to the caller and must be released
        /// with Clp_freeRay. Check for IntPtr.Zero before reading it.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern /* const double * */ IntPtr Clp_infeasibilityRay(IntPtr simplexModel);

        [DllImport(DllName, SetLastError = true)]
        public static extern /* const double * */ IntPtr Clp_unboundedRay(IntPtr simplexModel);

        /// <summary>
        /// Releases a ray obtained from Clp_infeasibilityRay or Clp_unboundedRay, and must be
        /// called once for each ray.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_freeRay(IntPtr simplexModel, /* const double* */ IntPtr ray);
        /// <summary>
        /// Nonzero when the model holds basis status information, which Clp_statusArray then
        /// exposes as a byte pointer.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_statusExists(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern /* const unsigned char* */ IntPtr Clp_statusArray(IntPtr simplexModel);

        /// <summary>
        /// Supplies a starting basis status for each variable; the enum array is marshalled as a
        /// flat native array.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_copyinStatus(IntPtr simplexModel,
             [MarshalAs(UnmanagedType.LPArray)] VariableStatus[] statusArray);
        /// <summary>
        /// Status access for one variable by its sequence number, with separate calls for columns
        /// and for rows.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_getColumnStatus(IntPtr simplexModel, int sequence);
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_getRowStatus(IntPtr simplexModel, int sequence);
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_setColumnStatus(IntPtr simplexModel, int sequence, int value);
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_setRowStatus(IntPtr simplexModel, int sequence, int value);
        /// <summary>
        /// Stores an arbitrary pointer on the model. The engine hands it back through
        /// Clp_getUserPointer and these declarations never interpret it.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_setUserPointer(IntPtr simplexModel, IntPtr pointer);
        [DllImport(DllName, SetLastError = true)]
        public static extern IntPtr Clp_getUserPointer(IntPtr simplexModel);
        /// <summary>
        /// The marshaller turns the delegate into a native function pointer. The managed delegate
        /// must stay referenced, for example in a field, for as long as it is registered; otherwise
        /// it can be garbage-collected while native code still calls it.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_registerCallBack(IntPtr simplexModel,
                    clp_callback userCallBack);
        /// <summary>
        /// Call before dropping the last managed reference to a delegate passed to
        /// Clp_registerCallBack.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_clearCallBack(IntPtr simplexModel);
        /// <summary>
        /// Controls how much the engine prints while solving, and 0 turns its messages off.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_setLogLevel(IntPtr simplexModel, int value);
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_logLevel(IntPtr simplexModel);
        /// <summary>
        /// Longest name length the model stores. A buffer for Clp_rowName or Clp_columnName needs
        /// room for that many bytes plus a terminating zero.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_lengthNames(IntPtr simplexModel);
        /// <summary>
        /// Writes the name as a C string into the caller's byte array. Decode only up to the first
        /// zero byte.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_rowName(IntPtr simplexModel,

                                      int iRow,

                /* char * */ byte[] name);
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_columnName(IntPtr simplexModel,
                                         int iColumn,
                /* char * */  byte[] name);

        /// <summary>
        /// The name is marshalled as an ANSI string, as are the other string arguments in this
        /// class.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_setRowName(IntPtr simplexModel,
                       int iRow, [MarshalAs(UnmanagedType.LPStr)] string name);
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_setColumnName(IntPtr simplexModel,
                    int iColumn, [MarshalAs(UnmanagedType.LPStr)] string name);



        /// <summary>
        /// Each of the solve entry points returns the resulting Status. Solution values are read
        /// afterwards through the getters above.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern Status Clp_initialSolve(IntPtr simplexModel);
        /// <summary>
        /// solver is a handle from ClpSolve_new, configured beforehand through the ClpSolve_set
        /// calls below, and the same handle can be reused across solves.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern Status Clp_initialSolveWithOptions(IntPtr simplexModel, IntPtr solver);
        [DllImport(DllName, SetLastError = true)]
        public static extern Status Clp_initialDualSolve(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern Status Clp_initialPrimalSolve(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern Status Clp_initialBarrierSolve(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern Status Clp_initialBarrierNoCrossSolve(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern Status Clp_dual(IntPtr simplexModel, int ifValuesPass);
        [DllImport(DllName, SetLastError = true)]
        public static extern Status Clp_primal(IntPtr simplexModel, int ifValuesPass);



        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_idiot(IntPtr simplexModel,
                      int tryhard);
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_scaling(IntPtr simplexModel,
                       int mode);
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_scalingFlag(IntPtr simplexModel);
        /// <summary>
        /// Builds a starting basis before simplex runs, and returns an int result code.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_crash(IntPtr simplexModel, double gap, int pivot);
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_primalFeasible(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_dualFeasible(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern double Clp_dualBound(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_setDualBound(IntPtr simplexModel,
                     double value);
        [DllImport(DllName, SetLastError = true)]
        public static extern double Clp_infeasibilityCost(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_setInfeasibilityCost(IntPtr simplexModel,
                     double value);

        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_perturbation(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_setPerturbation(IntPtr simplexModel,
                    int value);
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_algorithm(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_setAlgorithm(IntPtr simplexModel,
                     int value);
        [DllImport(DllName, SetLastError = true)]
        public static extern double Clp_sumDualInfeasibilities(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_numberDualInfeasibilities(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern double Clp_sumPrimalInfeasibilities(IntPtr simplexModel);
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_numberPrimalInfeasibilities(IntPtr simplexModel);
        /// <summary>
        /// Writes or reads the model through a file path marshalled as ANSI, returning an int
        /// result code.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_saveModel(IntPtr simplexModel, [MarshalAs(UnmanagedType.LPStr)] string fileName);
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_restoreModel(IntPtr simplexModel, [MarshalAs(UnmanagedType.LPStr)] string fileName);




        /// <summary>
        /// Clp_checkSolution and the Clp_get/Clp_is calls take the same model handle as the
        /// functions above, under the parameter name modelObject.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_checkSolution(IntPtr simplexModel);
        /// <summary>
        /// Row and column counts of the model, the same values that Clp_numberRows and
        /// Clp_numberColumns return.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_getNumRows(IntPtr modelObject);
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_getNumCols(IntPtr modelObject);
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_getIterationCount(IntPtr modelObject);
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_isAbandoned(IntPtr modelObject);
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_isProvenOptimal(IntPtr modelObject);
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_isProvenPrimalInfeasible(IntPtr modelObject);
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_isProvenDualInfeasible(IntPtr modelObject);
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_isPrimalObjectiveLimitReached(IntPtr modelObject);
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_isDualObjectiveLimitReached(IntPtr modelObject);
        [DllImport(DllName, SetLastError = true)]
        public static extern int Clp_isIterationLimitReached(IntPtr modelObject);
        /// <summary>
        /// Returns the objective sense in the same 1 or -1 form as OptMinimise and OptMaximise.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern double Clp_getObjSense(IntPtr modelObject);
        // Set objective function sense (1 for min (default), -1 for max)
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_setObjSense(IntPtr modelObject, double objsen);

        /// <summary>
        /// Row activities and the column solution, read through pointers into model-owned arrays
        /// that are numberRows and numberColumns long.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern IntPtr /* const double* */ Clp_getRowActivity(IntPtr modelObject);

        /// <summary>
        /// Clp_setColSolution takes a managed array with one value per column.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern IntPtr /* const double* */ Clp_getColSolution(IntPtr modelObject);
        // Set column solution
        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_setColSolution(IntPtr modelObject, double[] input);

        [DllImport(DllName, SetLastError = true)]
        public static extern IntPtr /* const double* */ Clp_getRowPrice(IntPtr modelObject);

        [DllImport(DllName, SetLastError = true)]
        public static extern IntPtr /* const double* */ Clp_getReducedCost(IntPtr modelObject);

        [DllImport(DllName, SetLastError = true)]
        public static extern IntPtr /* const double* */ Clp_getRowLower(IntPtr modelObject);

        [DllImport(DllName, SetLastError = true)]
        public static extern IntPtr /* const double* */ Clp_getRowUpper(IntPtr modelObject);

        [DllImport(DllName, SetLastError = true)]
        public static extern IntPtr /* const double* */ Clp_getObjCoefficients(IntPtr modelObject);

        [DllImport(DllName, SetLastError = true)]
        public static extern IntPtr /* const double* */ Clp_getColLower(IntPtr modelObject);

        [DllImport(DllName, SetLastError = true)]
        public static extern IntPtr /* const double* */ Clp_getColUpper(IntPtr modelObject);

        /// <summary>
        /// Objective value of the current solution, read through this form of getter.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern double Clp_getObjValue(IntPtr modelObject);

        //------------------ new things added

        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_printModel(IntPtr simplexModel,
                     [MarshalAs(UnmanagedType.LPStr)] string /* const char * */ prefix);

        /// <summary>
        /// Magnitude below which matrix coefficients are treated as zero. Clp_setSmallElementValue
        /// changes it.
        /// </summary>
        [DllImport(DllName, SetLastError = true)]
        public static extern double Clp_getSmallElementValue(IntPtr simplexModel);

        [DllImport(DllName, SetLastError = true)]
        public static extern void Clp_setSmallElementValue(IntPtr simplexModel,
                              double value);

        /* for Dantzig pivot selection  we should set 
           solveType === ClpSolveUsePrimalOrSprint
           startup === startFromArtificial
           and then set  specialOption bit (1)
           that says use Devex/steepest edge as well.
           (as well means 2) */

        /* Special options
           1 - bit - try EKK factorization if problem has > this number of rows (default 10,000)
           even if dense elements (can be neg)
           2 - bit - Set if primal can stop when no free variables for pricing.
           4 - bit - Set to say solution is optimal if dual feasible after
           paraclte (in parallel)
           also allows all processors to stop once one does
           (for testing and repeatabilty)
           8 - bit - Dantzig pivot selection rule for primal and try steepest edge in Dual
           16 - bit - If wasted time exceed this - extra factorization may happen (obsolete)
           32 - bit - no perturbation in presolved problem
           64 - bit - for barrier - don't bother to re-factorize whatever size
           128 - bit - do most of optimization twice - first with full tolerance and then
           with given tolerance.
           256 - bit - Alternate slacks at ubound rather than lbound for natural slack_value
           512 - bit - Always include slacks in initial basis
           1024 - bit - Do not use obvious inconsistencies to change algorithm
           2048 - bit - Use dynamic pivoting (i.e. slow down if problem looks odd)
           4096 - bit - Turn off all matrix row starts (Primal and Dual)
           8192 - bit - at end of dual go back to last clean basis before threshold primal as
           pivot threshold was causing trouble otherwise
           16384 - bit - not used as deleted
           32768 - bit - Don't bother with duals - just give me the basis
           65536 - bit - Optionlly ignore status passed in (for Kestrel)
           131072 - bit - internal use only - signifies pseudo SOS range rows
           262144 - bit - say problem is in MPS or GMPL form - so we can adjust bounds
           524288 - bit - don't be clever when dual reduction - solution better be feasible and without user bounds

           Extra settings obtained by setting extraInfo (in call to simplex) to something >= 0.
           So that settings are (extraInfo+1)*2**shift+miniShift
           0 - unset
           1 - (used internally)

        */
        // Special options, see Clp_C_Interface.h
        [DllImport(DllName, SetLastError = true)] public static extern void ClpSolve_setSpecialOption(IntPtr solver, int which, int value, int extraInfo);
        /// <summary>
        /// Reads back one special option by its which index, as set by ClpSolve_setSpecialOption.
        /// </summary>
        [DllImport(DllName, SetLastError = true)] public static extern int ClpSolve_getSpecialOption(IntPtr solver, int which);

        //values for dual and primal (also can use 2 -> use if feasible or infeasible simplex -
        // same as dual except it could be primal)
        [DllImport(DllName, SetLastError = true)] public static extern void ClpSolve_setSolveType(IntPtr solver, SolveType method, int extraInfo);
        /// <summary>
        /// Returns the solve type currently stored in the options object.
        /// </summary>
        [DllImport(DllName, SetLastError = true)] public static extern SolveType ClpSolve_getSolveType(IntPtr solver);

        /* 0 - off (but if user tells Clp to presolve, it will)
           1 - on - but just numerical stuff and dual stuff
           2 - on - full
        */
        [DllImport(DllName, SetLastError = true)] public static extern void ClpSolve_setPresolveType(IntPtr solver, PresolveType amount, int extraInfo);
        /// <summary>
        /// Presolve type and number of presolve passes stored in the options object.
        /// </summary>
        [DllImport(DllName, SetLastError = true)] public static extern PresolveType ClpSolve_getPresolveType(IntPtr solver);
        [DllImport(DllName, SetLastError = true)] public static extern int ClpSolve_getPresolvePasses(IntPtr solver);

        // ints that can be passed in
        [DllImport(DllName, SetLastError = true)] public static extern int ClpSolve_getExtraInfo(IntPtr solver, int which);

        // flags see Clp_Solve.hpp
        [DllImport(DllName, SetLastError = true)] public static extern void ClpSolve_setInfeasibleReturn(IntPtr solver, int trueFalse);
        /// <summary>
        /// These getter and setter pairs read and write single flags on the options object, with 1
        /// meaning on and 0 meaning off.
        /// </summary>
        [DllImport(DllName, SetLastError = true)] public static extern int ClpSolve_infeasibleReturn(IntPtr solver);
        /// <summary>
        /// Each doX getter reports whether one kind of presolve reduction is enabled, and the
        /// matching setter switches it.
        /// </summary>
        [DllImport(DllName, SetLastError = true)] public static extern int ClpSolve_doDual(IntPtr solver);
        [DllImport(DllName, SetLastError = true)] public static extern void ClpSolve_setDoDual(IntPtr solver, int doDual);
        [DllImport(DllName, SetLastError = true)] public static extern int ClpSolve_doSingleton(IntPtr solver);
        [DllImport(DllName, SetLastError = true)] public static extern void ClpSolve_setDoSingleton(IntPtr solver, int doSingleton);
        [DllImport(DllName, SetLastError = true)] public static extern int ClpSolve_doDoubleton(IntPtr solver);
        [DllImport(DllName, SetLastError = true)] public static extern void ClpSolve_setDoDoubleton(IntPtr solver, int doDoubleton);
        [DllImport(DllName, SetLastError = true)] public static extern int ClpSolve_doTripleton(IntPtr solver);
        [DllImport(DllName, SetLastError = true)] public static extern void ClpSolve_setDoTripleton(IntPtr solver, int doTripleton);
        [DllImport(DllName, SetLastError = true)] public static extern int ClpSolve_doTighten(IntPtr solver);
        [DllImport(DllName, SetLastError = true)] public static extern void ClpSolve_setDoTighten(IntPtr solver, int doTighten);
        [DllImport(DllName, SetLastError = true)] public static extern int ClpSolve_doForcing(IntPtr solver);
        [DllImport(DllName, SetLastError = true)] public static extern void ClpSolve_setDoForcing(IntPtr solver, int doForcing);
        [DllImport(DllName, SetLastError = true)] public static extern int ClpSolve_doImpliedFree(IntPtr solver);
        [DllImport(DllName, SetLastError = true)] public static extern void ClpSolve_setDoImpliedFree(IntPtr solver, int doImpliedFree);
        [DllImport(DllName, SetLastError = true)] public static extern int ClpSolve_doDupcol(IntPtr solver);
        [DllImport(DllName, SetLastError = true)] public static extern void ClpSolve_setDoDupcol(IntPtr solver, int doDupcol);
        [DllImport(DllName, SetLastError = true)] public static extern int ClpSolve_doDuprow(IntPtr solver);
        [DllImport(DllName, SetLastError = true)] public static extern void ClpSolve_setDoDuprow(IntPtr solver, int doDuprow);
        [DllImport(DllName, SetLastError = true)] public static extern int ClpSolve_doSingletonColumn(IntPtr solver);
        [DllImport(DllName, SetLastError = true)] public static extern void ClpSolve_setDoSingletonColumn(IntPtr solver, int doSingleton);

        /* presolve actions:
            0x0001    make +- 1 matrix
            0x0002    try and make matrix triangular
            0x0004    try and make column memory contiguous and on major diagonal
            Number is sum */
        [DllImport(DllName, SetLastError = true)] public static extern int ClpSolve_presolveActions(IntPtr solver);
        /// <summary>
        /// Sets the sum of the presolve action bits listed above, for example 1+2 = 3 to request a
        /// plus-or-minus-one matrix and an attempt at a triangular matrix.
        /// </summary>
        [DllImport(DllName, SetLastError = true)] public static extern void ClpSolve_setPresolveActions(IntPtr solver, int action);

        /* If 1 then does primal substitution to get as triangular as possible
        */
        [DllImport(DllName, SetLastError = true)] public static extern int ClpSolve_substitution(IntPtr solver);
        /// <summary>
        /// Writes the primal substitution setting described above onto the options object.
        /// </summary>
        [DllImport(DllName, SetLastError = true)] public static extern void ClpSolve_setSubstitution(IntPtr solver, int value);
    } // class Clp
} // namespace ClpHub
