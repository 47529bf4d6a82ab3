/*
 * Declares the scanning DLL's exports and wraps the few that need care. It keeps a process-wide
 * scan session count that callers take before driving the scanner, runs logging initialisation
 * once and caches its first result, and reads and writes the data source name, whose character
 * width the DLL does not report. Leases and HoldScanSessionUntil share the session count, so the
 * session stays active while any holder remains. The helpers turn native failures into false or a
 * result record instead of throwing.
 */
using System.Runtime.InteropServices;

namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

/// <summary>
/// P/Invoke wrapper over SolvotraTwainScan.dll. Exports are StdCall (WINAPI) and callbacks Cdecl;
/// the DLL is built MBCS, so its TCHAR strings are ANSI. Callers keep the callback delegates alive
/// for as long as the DLL may call them.
/// </summary>
internal static class SolvotraTwainNative
{
    private const string DllName = "SolvotraTwainScan.dll";

    /// <summary>
    /// Guards the cached result so that concurrent first callers run SetInitialize only once.
    /// </summary>
    private static readonly object InitializationSync = new();
    /// <summary>
    /// Null until the first initialisation call and never reset afterwards, even when that call
    /// failed.
    /// </summary>
    private static NativeTwainInitializationResult? _initializationResult;
    /// <summary>
    /// A count of holders rather than a flag. Zero means free, a lease raises it from 0 to 1, and
    /// each HoldScanSessionUntil adds one more.
    /// </summary>
    private static int _scanSessionActive;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ImageDataCallback(nint data, int length);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ResultCodeCallback(int resultCode, int conditionCode);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void StateEventCallback(int twainState);

    /// <summary>
    /// A volatile read, so a polling thread sees the value other threads wrote with Interlocked.
    /// </summary>
    public static bool IsScanSessionActive => Volatile.Read(ref _scanSessionActive) != 0;

    /// <summary>
    /// Null while another caller holds the session; disposing the lease releases it.
    /// </summary>
    public static IDisposable? TryBeginScanSession()
    {
        // Succeeds only when the count is 0, moving it to 1 atomically. A pending hold keeps the
        // count above 0, so no new lease is granted until that task ends.
        return Interlocked.CompareExchange(ref _scanSessionActive, 1, 0) == 0 ? new ScanSessionLease() : null;
    }

    /// <summary>
    /// Keeps the session taken until the task ends, even after the lease that took it is released:
    /// for a Close that was abandoned while it still runs in the SDK.
    /// </summary>
    public static void HoldScanSessionUntil(Task task)
    {
        // The increment comes before the continuation is attached, so a task that has already
        // finished gives the slot back at once. The continuation runs whether the task succeeded,
        // faulted or was cancelled.
        Interlocked.Increment(ref _scanSessionActive);
        task.ContinueWith(_ => Interlocked.Decrement(ref _scanSessionActive), TaskScheduler.Default);
    }

    /// <summary>
    /// Runs SetInitialize once per process; later calls get the first result with
    /// AlreadyInitialized set.
    /// </summary>
    public static NativeTwainInitializationResult InitializeNativeLoggingOnce(string logDirectory, bool enabled)
    {
        lock (InitializationSync)
        {
            // Arguments of later calls are ignored, so a different directory or enabled flag on a
            // second call has no effect.
            if (_initializationResult is { } firstResult)
            {
                return firstResult with { AlreadyInitialized = true };
            }

            // A blank directory is passed to the DLL as an empty string and no folder is created.
            // Any other path is first made absolute against the process's current directory.
            var fullLogDirectory = string.IsNullOrWhiteSpace(logDirectory) ? string.Empty : Path.GetFullPath(logDirectory);
            NativeTwainInitializationResult result;
            try
            {
                if (fullLogDirectory.Length > 0)
                {
                    Directory.CreateDirectory(fullLogDirectory);
                }

                // Zero is taken as success. Any other code is kept in the error text, for example
                // 'SetInitialize returned 3.'.
                var resultCode = SetInitialize(fullLogDirectory, enabled);
                result = new NativeTwainInitializationResult(
                    resultCode == 0,
                    false,
                    fullLogDirectory,
                    enabled,
                    resultCode == 0 ? null : $"SetInitialize returned {resultCode}.",
                    ResolveLatestNativeLogFile(fullLogDirectory));
            }
            catch (Exception ex)
            {
                // A missing DLL or a directory that cannot be created ends up here. The failure is
                // cached too, so initialisation is not retried for the rest of the process.
                result = NativeTwainInitializationResult.NotInitialized with
                {
                    LogDirectory = fullLogDirectory,
                    LogEnabled = enabled,
                    Error = $"{ex.GetType().Name}: {ex.Message}"
                };
            }

            _initializationResult = result;
            return result;
        }
    }

    /// <summary>
    /// The most recently written log file in the directory, or empty when there is none.
    /// </summary>
    public static string ResolveLatestNativeLogFile(string logDirectory)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(logDirectory) || !Directory.Exists(logDirectory))
            {
                return string.Empty;
            }

            // Only the top folder is searched, and the newest file by last write time is chosen.
            return new DirectoryInfo(logDirectory)
                .GetFiles("*.log")
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .Select(file => file.FullName)
                .FirstOrDefault() ?? string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are swallowed; any other exception reaches the caller.
            return string.Empty;
        }
    }

    /// <summary>
    /// Sets the name as ANSI first and, only when that is not read back unchanged, as UTF-16; both
    /// attempts are recorded.
    /// </summary>
    public static DataSourceNameSetResult SetDataSourceNameWithDiagnostics(string dataSourceName)
    {
        // The name is read before and after the attempts, so the result shows what the DLL held on
        // each side, whichever encoding was used.
        var beforeSet = TryGetDataSourceNameRead(out var beforeRead) ? beforeRead : DataSourceNameReadResult.Empty;
        var ansiSucceeded = false;
        string? ansiException = null;
        try
        {
            // A true return from the set call is not enough on its own: the name must also read
            // back exactly, case included.
            ansiSucceeded = SetDataSourceNameAnsi(dataSourceName) && ReadsBackAs(dataSourceName);
        }
        catch (Exception ex)
        {
            ansiException = $"{ex.GetType().Name}: {ex.Message}";
        }

        var unicodeSucceeded = false;
        string? unicodeException = null;
        // UTF-16 is tried only when the ANSI attempt did not read back unchanged, for example a
        // name whose characters the ANSI code page cannot hold.
        if (!ansiSucceeded)
        {
            try
            {
                unicodeSucceeded = SetDataSourceNameUnicode(dataSourceName) && ReadsBackAs(dataSourceName);
            }
            catch (Exception ex)
            {
                unicodeException = $"{ex.GetType().Name}: {ex.Message}";
            }
        }

        var afterSet = TryGetDataSourceNameRead(out var afterRead) ? afterRead : DataSourceNameReadResult.Empty;
        // The encoding reads utf-16 whenever ANSI failed, even if the UTF-16 attempt failed as
        // well, so it means something only when the first field is true.
        return new DataSourceNameSetResult(
            ansiSucceeded || unicodeSucceeded,
            ansiSucceeded ? "ansi" : "utf-16",
            beforeSet,
            afterSet,
            unicodeSucceeded,
            ansiSucceeded,
            unicodeException,
            ansiException);
    }

    public static bool TryGetDataSourceName(out string dataSourceName)
    {
        var succeeded = TryGetDataSourceNameRead(out var result);
        // On failure the out value is the empty result's Value.
        dataSourceName = result.Value;
        return succeeded;
    }

    /// <summary>
    /// The DLL returns a TCHAR pointer, so the buffer is decoded both as ANSI and as UTF-16 and
    /// the value takes the reading its bytes fit: a zero second byte means UTF-16.
    /// </summary>
    public static bool TryGetDataSourceNameRead(out DataSourceNameReadResult result)
    {
        result = DataSourceNameReadResult.Empty;
        try
        {
            var pointer = GetDataSourceName();
            if (pointer == nint.Zero)
            {
                return false;
            }

            // Both decodings are taken from the same pointer, and the one not chosen is kept in
            // the result for diagnostics.
            var ansiValue = Marshal.PtrToStringAnsi(pointer) ?? string.Empty;
            var unicodeValue = Marshal.PtrToStringUni(pointer) ?? string.Empty;
            // A non-zero first byte followed by a zero byte is how a UTF-16 Latin character is
            // laid out, e.g. 'A' as 41 00. An empty name has a zero first byte and is read as
            // ANSI.
            var looksUnicode = Marshal.ReadByte(pointer) != 0 && Marshal.ReadByte(pointer, 1) == 0;
            // The source is none when the ANSI reading is empty, which covers an empty string at
            // the pointer.
            result = new DataSourceNameReadResult(
                looksUnicode ? unicodeValue : ansiValue,
                ansiValue.Length == 0 ? "none" : looksUnicode ? "utf-16" : "ansi",
                unicodeValue,
                ansiValue,
                pointer);
            return true;
        }
        catch (Exception)
        {
            // Any failure, including a missing DLL or entry point, returns false with the empty
            // result.
            return false;
        }
    }

    public static bool TryGetConditionCode(out int conditionCode)
    {
        try
        {
            // A failing native call is reported through the false return instead of being thrown.
            conditionCode = GetConditionCode();
            return true;
        }
        catch (Exception)
        {
            conditionCode = 0;
            return false;
        }
    }

    private static bool ReadsBackAs(string dataSourceName)
    {
        // An ordinal comparison, so a read-back that differs only in case still counts as not
        // applied.
        return TryGetDataSourceNameRead(out var read) && string.Equals(read.Value, dataSourceName, StringComparison.Ordinal);
    }

    /// <summary>
    /// The directory goes as an ANSI string to match the DLL's strings, and the flag as a 4-byte
    /// Win32 BOOL.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    private static extern int SetInitialize([MarshalAs(UnmanagedType.LPStr)] string logDirectory, [MarshalAs(UnmanagedType.Bool)] bool enableLog);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern int Open();

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern int Close();

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern int Scan();

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern void StopScan();

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern int SelectScanner();

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern int ShowSetupWindow();

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern void SetParentHandle(nint parentWindowHandle);

    /// <summary>
    /// This and the next declaration bind to the same export and differ only in passing the name as
    /// ANSI or UTF-16. The read-back check above decides at run time which of them took effect.
    /// </summary>
    [DllImport(DllName, EntryPoint = "SetDataSourceName", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetDataSourceNameAnsi([MarshalAs(UnmanagedType.LPStr)] string dataSourceName);

    [DllImport(DllName, EntryPoint = "SetDataSourceName", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetDataSourceNameUnicode([MarshalAs(UnmanagedType.LPWStr)] string dataSourceName);

    /// <summary>
    /// A raw pointer is returned rather than a string so the caller can choose the decoding.
    /// Nothing here frees it.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    private static extern nint GetDataSourceName();

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern void SetImageDataCallbackFunc(ImageDataCallback callback);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern void SetResultCodeCallbackFunc(ResultCodeCallback callback);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern void SetStateEventCallbackFunc(StateEventCallback callback);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern void SetShowUI([MarshalAs(UnmanagedType.Bool)] bool showUi);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern void SetModalUI([MarshalAs(UnmanagedType.Bool)] bool modalUi);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern void SetThreadMode([MarshalAs(UnmanagedType.Bool)] bool threadMode);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern void SetFileFormat(ushort fileFormat);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    public static extern void SetFileName([MarshalAs(UnmanagedType.LPStr)] string fileName);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern int SetFeederEnabled(ushort enabled);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern int GetFeederEnabled(out ushort enabled);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern int SetDuplexEnabled(ushort enabled);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern int GetDuplexEnabled(out ushort enabled);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern int SetPixelType(ushort pixelType);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern int GetPixelType(out ushort pixelType);

    /// <summary>
    /// The exports are spelled SetDPI and GetDPI, so EntryPoint maps them to these managed names.
    /// </summary>
    [DllImport(DllName, EntryPoint = "SetDPI", CallingConvention = CallingConvention.StdCall)]
    public static extern int SetDpi(uint dpi);

    [DllImport(DllName, EntryPoint = "GetDPI", CallingConvention = CallingConvention.StdCall)]
    public static extern int GetDpi(out uint dpi);

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    public static extern int GetTwainState();

    [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
    private static extern int GetConditionCode();

    /// <summary>
    /// Decrements the shared count at most once. A second Dispose does nothing, so disposing twice
    /// cannot release a slot that belongs to another holder.
    /// </summary>
    private sealed class ScanSessionLease : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                Interlocked.Decrement(ref _scanSessionActive);
            }
        }
    }
}
