/*
 * Checks whether the TWAIN scanner reached through SolvotraTwainNative is present and usable, and
 * turns what it finds into result objects plus detailed log lines. Probe reads the TWAIN state and
 * condition code and maps them to a DeviceState through ScannerErrorMapper. VerifyOpen may set the
 * data source name, then opens the source and closes it again only to prove it can be opened. Both
 * methods back off when a scan session is already active, and otherwise hold the native scan
 * session until they return, reporting busy when it cannot be taken. The Safe and Try helpers
 * absorb most native read failures and fall back to 0 or empty values.
 */
using System.Diagnostics;
using SOLVOTRA.ScannerAgent.Tray.Configuration;
using SOLVOTRA.ScannerAgent.Tray.Diagnostics;
using SOLVOTRA.ScannerAgent.Tray.Models;

namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

internal sealed class ScannerDeviceMonitor
{
    private readonly ScannerSettings _settings;
    private readonly FileLogger _logger;
    /// <summary>
    /// Only passed to SolvotraTwainNative.ResolveLatestNativeLogFile, so that log lines can name
    /// the newest native log file.
    /// </summary>
    private readonly string _nativeLogDirectory;

    public ScannerDeviceMonitor(ScannerSettings settings, FileLogger logger, string nativeLogDirectory)
    {
        _settings = settings;
        _logger = logger;
        _nativeLogDirectory = nativeLogDirectory;
    }

    /// <summary>
    /// Checks run in a fixed order. An active scan session gives BUSY before the DLL file is even
    /// looked at, and a missing DLL gives NOT_DETECTED. A session that cannot be taken gives BUSY,
    /// and only after that is native state read. DLL load errors surface as exceptions inside the
    /// try and are mapped by the catch blocks at its end.
    /// </summary>
    public ScannerDeviceInfo Probe()
    {
        var dllPath = Path.Combine(AppContext.BaseDirectory, "SolvotraTwainScan.dll");
        var runtimeDiagnostics = BuildRuntimeDiagnostics(dllPath);
        _logger.Info("ScannerDeviceMonitor", $"SDK init start. Adapter=solvotra-twain-sdk, {runtimeDiagnostics}.");
        if (SolvotraTwainNative.IsScanSessionActive)
        {
            _logger.Info(
                "ScannerDeviceMonitor",
                $"SDK init skipped because an active scan session owns the TWAIN SDK. Adapter=solvotra-twain-sdk, DeviceProbeResult={DeviceState.BUSY}, {runtimeDiagnostics}.");
            // These busy values, TwainState 4 and ConditionCode 0, are fixed and not read from the
            // SDK, because the SDK is not touched on this path.
            return new ScannerDeviceInfo
            {
                DeviceId = "solvotra-twain",
                DeviceName = _settings.PreferredDeviceName,
                DeviceState = DeviceState.BUSY,
                TwainState = 4,
                ConditionCode = 0,
                StatusMessage = "Scanner is busy."
            };
        }
        if (!File.Exists(dllPath))
        {
            _logger.Warn("ScannerDeviceMonitor", $"SDK init end. Adapter=solvotra-twain-sdk, DllLoadSucceeded=False, DsmLoaded=False, DsmOpen=False, DeviceProbeResult=missing_dll, DeviceState={DeviceState.NOT_DETECTED}, {runtimeDiagnostics}.");
            return new ScannerDeviceInfo
            {
                DeviceId = "solvotra-twain",
                DeviceName = _settings.PreferredDeviceName,
                DeviceState = DeviceState.NOT_DETECTED,
                StatusMessage = "스캐너 제어 모듈 파일을 찾을 수 없습니다."
            };
        }
        // The session is disposed when Probe returns, on every path below including the catch
        // blocks, so the native SDK stays held for the whole probe.
        using var scanSession = SolvotraTwainNative.TryBeginScanSession();
        if (scanSession is null)
        {
            _logger.Info(
                "ScannerDeviceMonitor",
                $"SDK init skipped because the TWAIN SDK is busy. Adapter=solvotra-twain-sdk, DeviceProbeResult={DeviceState.BUSY}, {runtimeDiagnostics}.");
            return new ScannerDeviceInfo
            {
                DeviceId = "solvotra-twain",
                DeviceName = _settings.PreferredDeviceName,
                DeviceState = DeviceState.BUSY,
                TwainState = 4,
                ConditionCode = 0,
                StatusMessage = "Scanner is busy."
            };
        }

        try
        {
            // If the state read throws, twainState stays 0, which MapDeviceState turns into
            // NOT_DETECTED. The exception is logged further down instead of being rethrown; a DLL
            // that cannot be loaded goes on to the catch blocks below.
            var twainStateResult = TryGetTwainState(out var twainState, out var twainStateException);
            var conditionCode = SafeGetConditionCode();
            // A preferred name equal to the test scanner name, in any letter case, is reported as
            // the generic TWAIN scanner name; any other name passes through unchanged.
            var deviceName = string.Equals(_settings.PreferredDeviceName, "SOLVOTRA 테스트 스캐너", StringComparison.OrdinalIgnoreCase)
                ? "SOLVOTRA TWAIN 스캐너"
                : _settings.PreferredDeviceName;
            // Certain condition codes override the state here; see MapDeviceState.
            var deviceState = ScannerErrorMapper.MapDeviceState(twainState, conditionCode);
            var dsmLoaded = IsDsmLoaded(twainState);
            var dsmOpen = IsDsmOpen(twainState);
            _logger.Info(
                "ScannerDeviceMonitor",
                $"SDK init end. Adapter=solvotra-twain-sdk, DllLoadSucceeded={twainStateResult}, TwainStateReadSucceeded={twainStateResult}, TwainState={twainState}, ConditionCode={conditionCode}, DsmLoaded={dsmLoaded}, DsmOpen={dsmOpen}, DeviceProbeResult={deviceState}, {runtimeDiagnostics}.");
            // This line also records whether the mapped state counts as authoritative, as decided
            // by IsProbeAuthoritative.
            _logger.Info(
                "ScannerDeviceMonitor",
                $"scanner.device.probe.completed Adapter=solvotra-twain-sdk, PreferredDeviceName='{_settings.PreferredDeviceName}', PrimaryDeviceName='{deviceName}', ProbeDeviceState={deviceState}, TwainState={twainState}, ConditionCode={conditionCode}, DsmLoaded={dsmLoaded}, DsmOpen={dsmOpen}, DllLoadSucceeded={twainStateResult}, IsProbeAuthoritative={IsProbeAuthoritative(deviceState)}.");
            if (!twainStateResult)
            {
                // The probe still returns a normal result after a failed state read; this warning
                // is the only place the exception type and message appear.
                _logger.Warn("ScannerDeviceMonitor", $"TWAIN state probe failed. Adapter=solvotra-twain-sdk, DllLoadSucceeded=False, ExceptionType={twainStateException?.GetType().Name ?? "unknown"}, Error={twainStateException?.Message ?? "none"}, {runtimeDiagnostics}.");
            }
            if (deviceState == DeviceState.NOT_DETECTED)
            {
                _logger.Warn("ScannerDeviceMonitor", $"Device NOT_DETECTED diagnostics. Adapter=solvotra-twain-sdk, PrimaryDeviceName='{deviceName}', TwainState={twainState}, ConditionCode={conditionCode}, DsmLoaded={dsmLoaded}, DsmOpen={dsmOpen}, DllLoadSucceeded={twainStateResult}, {runtimeDiagnostics}.");
            }
            // StatusMessage carries the raw state and condition code numbers, so a user-visible
            // message can be matched with the log.
            return new ScannerDeviceInfo
            {
                DeviceId = "solvotra-twain",
                DeviceName = deviceName,
                DeviceState = deviceState,
                TwainState = twainState,
                ConditionCode = conditionCode,
                StatusMessage = $"스캐너 상태를 확인했습니다. 상태 코드={twainState}, 조건 코드={conditionCode}"
            };
        }
        catch (BadImageFormatException exception)
        {
            // A BadImageFormatException gives ERROR rather than NOT_DETECTED, with a message
            // asking to run in x86 mode. The runtime diagnostics log the process and OS bitness to
            // compare against.
            _logger.Error("ScannerDeviceMonitor", $"SDK init end. Adapter=solvotra-twain-sdk, DllLoadSucceeded=False, DeviceProbeResult=bad_image_format, DeviceState={DeviceState.ERROR}, {runtimeDiagnostics}.", exception);
            return new ScannerDeviceInfo
            {
                DeviceId = "solvotra-twain",
                DeviceName = _settings.PreferredDeviceName,
                DeviceState = DeviceState.ERROR,
                StatusMessage = "스캐너 모듈과 프로그램 실행 환경이 맞지 않습니다. x86 모드로 실행해 주세요."
            };
        }
        catch (DllNotFoundException exception)
        {
            // A DLL that exists on disk but cannot be loaded is reported like a missing device, as
            // NOT_DETECTED.
            _logger.Error("ScannerDeviceMonitor", $"SDK init end. Adapter=solvotra-twain-sdk, DllLoadSucceeded=False, DeviceProbeResult=dll_not_found, DeviceState={DeviceState.NOT_DETECTED}, {runtimeDiagnostics}.", exception);
            return new ScannerDeviceInfo
            {
                DeviceId = "solvotra-twain",
                DeviceName = _settings.PreferredDeviceName,
                DeviceState = DeviceState.NOT_DETECTED,
                StatusMessage = "스캐너 제어 모듈을 불러오지 못했습니다."
            };
        }
        catch (Exception exception)
        {
            // Any other exception thrown inside the try becomes ERROR, so no exception from the
            // native reads leaves Probe.
            _logger.Error("ScannerDeviceMonitor", $"SDK init end. Adapter=solvotra-twain-sdk, DllLoadSucceeded=False, DeviceProbeResult=unexpected_error, DeviceState={DeviceState.ERROR}, {runtimeDiagnostics}.", exception);
            return new ScannerDeviceInfo
            {
                DeviceId = "solvotra-twain",
                DeviceName = _settings.PreferredDeviceName,
                DeviceState = DeviceState.ERROR,
                StatusMessage = "스캐너 상태를 확인하는 중 오류가 발생했습니다."
            };
        }
    }

    /// <summary>
    /// Proves the selected source can be opened, then closes it again. It backs off on an active or
    /// unavailable scan session, records the current data source, and fails at OpenDSM if the DLL
    /// file is missing. It sets the data source name only when one is requested, calls Open, and
    /// closes whenever the source manager ended up open. IsSuccess is true only when Open returns
    /// Success.
    /// </summary>
    public ScannerOpenCheckResult VerifyOpen()
    {
        var dllPath = Path.Combine(AppContext.BaseDirectory, "SolvotraTwainScan.dll");
        var selectedDeviceName = SolvotraTwainOptionMapper.ResolveDeviceName(_settings);
        // Selecting the generic TWAIN scanner name means no specific data source: the requested
        // name becomes empty, so SetDataSourceName is skipped and Open is called without setting a
        // name first.
        var requestedDataSourceName = string.Equals(selectedDeviceName, "SOLVOTRA TWAIN 스캐너", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : selectedDeviceName;
        var runtimeDiagnostics = BuildRuntimeDiagnostics(dllPath);
        if (SolvotraTwainNative.IsScanSessionActive)
        {
            _logger.Info(
                "ScannerDeviceMonitor",
                $"scanner.device.open.skipped PreferredDeviceName='{_settings.PreferredDeviceName}', RequestedDataSourceName='{FormatEmpty(requestedDataSourceName)}', Reason=active_scan_session, {runtimeDiagnostics}.");
            // These values are fixed, not read from the SDK. No Close follows, because this call
            // opened nothing.
            return new ScannerOpenCheckResult
            {
                IsSuccess = false,
                PreferredDeviceName = _settings.PreferredDeviceName,
                RequestedDataSourceName = requestedDataSourceName,
                SelectedDeviceName = selectedDeviceName,
                ActualOpenedDeviceName = selectedDeviceName,
                ResultCode = 1,
                ConditionCode = 0,
                TwainState = 4,
                DsmLoaded = true,
                DsmOpen = true,
                FailureStage = "ActiveScan",
                Message = "Scanner is busy; open verification skipped."
            };
        }
        using var scanSession = SolvotraTwainNative.TryBeginScanSession();
        if (scanSession is null)
        {
            _logger.Info(
                "ScannerDeviceMonitor",
                $"scanner.device.open.skipped PreferredDeviceName='{_settings.PreferredDeviceName}', RequestedDataSourceName='{FormatEmpty(requestedDataSourceName)}', Reason=native_session_busy, {runtimeDiagnostics}.");
            return new ScannerOpenCheckResult
            {
                IsSuccess = false,
                PreferredDeviceName = _settings.PreferredDeviceName,
                RequestedDataSourceName = requestedDataSourceName,
                SelectedDeviceName = selectedDeviceName,
                ActualOpenedDeviceName = selectedDeviceName,
                ResultCode = 1,
                ConditionCode = 0,
                TwainState = 4,
                DsmLoaded = true,
                DsmOpen = true,
                FailureStage = "ActiveScan",
                Message = "Scanner is busy; open verification skipped."
            };
        }
        // This read happens before the DLL check and goes through the Try wrapper, which falls
        // back to an empty result. Its value is reported as CurrentDataSourceName when no name
        // gets set.
        var beforeDataSourceRead = ReadDataSourceName();
        var beforeDataSourceName = beforeDataSourceRead.Value;
        _logger.Info("ScannerDeviceMonitor", $"scanner.device.open.start PreferredDeviceName='{_settings.PreferredDeviceName}', RequestedDataSourceName='{FormatEmpty(requestedDataSourceName)}', RequestedDataSourceNameLength={requestedDataSourceName.Length}, {DescribeDataSourceRead("CurrentDataSourceName", beforeDataSourceRead)}, SelectedDeviceName='{selectedDeviceName}', NativeLogDirectory='{FormatEmpty(_nativeLogDirectory)}', NativeLogFilePath='{FormatEmpty(ResolveLatestNativeLogFile())}', {runtimeDiagnostics}.");
        if (!File.Exists(dllPath))
        {
            // setSucceeded is passed as false here, and result code 1 with condition and state 0
            // are fixed values rather than native reads.
            return BuildOpenFailure("OpenDSM", selectedDeviceName, requestedDataSourceName, beforeDataSourceName, beforeDataSourceName, false, 1, 0, 0, "스캐너 제어 모듈 파일을 찾을 수 없습니다.");
        }

        // Starts true, so a run with no requested name reports SetDataSourceNameSucceeded as true.
        var setSucceeded = true;
        try
        {
            if (!string.IsNullOrWhiteSpace(requestedDataSourceName))
            {
                // The result reports the Unicode and ANSI attempts separately and reads the name
                // back after the set; only Succeeded decides whether Open is attempted.
                var dataSourceSetResult = SolvotraTwainNative.SetDataSourceNameWithDiagnostics(requestedDataSourceName);
                setSucceeded = dataSourceSetResult.Succeeded;
                var afterSetRead = dataSourceSetResult.AfterSet;
                var afterSetName = afterSetRead.Value;
                _logger.Info("ScannerDeviceMonitor", $"scanner.device.datasource.set PreferredDeviceName='{_settings.PreferredDeviceName}', InputDeviceName='{requestedDataSourceName}', InputLength={requestedDataSourceName.Length}, Encoding={dataSourceSetResult.InputEncoding}, SetDataSourceNameResult={setSucceeded}, UnicodeSetSucceeded={dataSourceSetResult.UnicodeSucceeded}, AnsiSetSucceeded={dataSourceSetResult.AnsiSucceeded}, UnicodeSetException={FormatEmpty(dataSourceSetResult.UnicodeException)}, AnsiSetException={FormatEmpty(dataSourceSetResult.AnsiException)}, GetDataSourceNameAfterSet='{FormatEmpty(afterSetName)}', GetDataSourceNameLength={afterSetName.Length}, GetDataSourceNameEncoding={afterSetRead.Encoding}, UnicodeCandidate='{FormatEmpty(afterSetRead.UnicodeValue)}', UnicodeCandidateLength={afterSetRead.UnicodeValue.Length}, AnsiCandidate='{FormatEmpty(afterSetRead.AnsiValue)}', AnsiCandidateLength={afterSetRead.AnsiValue.Length}, TwainState={SafeGetTwainState()}, ConditionCode={SafeGetConditionCode()}.");
                if (!setSucceeded)
                {
                    // Open is not attempted after a failed set, and no Close is issued on this
                    // path.
                    return BuildOpenFailure("SetDataSourceName", selectedDeviceName, requestedDataSourceName, afterSetName, afterSetName, false, 1, SafeGetConditionCode(), SafeGetTwainState(), "TWAIN 드라이버명을 적용하지 못했습니다.");
                }
                // From here on, failure results report the name read back after the set, not the
                // one read at the start, as CurrentDataSourceName.
                beforeDataSourceName = afterSetName;
            }

            // Condition code, state and data source name are read right after Open, so they
            // describe its outcome before any Close changes them.
            var openResult = SolvotraTwainNative.Open();
            var conditionCode = SafeGetConditionCode();
            var twainState = SafeGetTwainState();
            var afterOpenRead = ReadDataSourceName();
            var actualOpenedDeviceName = afterOpenRead.Value;
            var dsmLoaded = IsDsmLoaded(twainState);
            var dsmOpen = IsDsmOpen(twainState);
            // Any code other than Success counts as a failure, Cancel included.
            if (openResult != (int)SolvotraTwainResultCode.Success)
            {
                // A state below SourceManagerOpen means the source manager itself never opened, so
                // the failure is put on OpenDSM. At or above it, the source manager was open and
                // opening the data source failed.
                var stage = twainState < (int)SolvotraTwainState.SourceManagerOpen ? "OpenDSM" : "OpenDS";
                var failure = BuildOpenFailure(
                    stage,
                    selectedDeviceName,
                    requestedDataSourceName,
                    beforeDataSourceName,
                    actualOpenedDeviceName,
                    setSucceeded,
                    openResult,
                    conditionCode,
                    twainState,
                    "스캐너 열기 검증에 실패했습니다.");
                // Close runs only when the source manager reached open state, so a failed check
                // does not leave it open; below that state there is nothing to close.
                if (dsmOpen)
                {
                    TryCloseAfterOpenCheck(selectedDeviceName);
                }
                return failure;
            }

            _logger.Info("ScannerDeviceMonitor", $"scanner.device.open.succeeded PreferredDeviceName='{_settings.PreferredDeviceName}', RequestedDataSourceName='{FormatEmpty(requestedDataSourceName)}', RequestedDataSourceNameLength={requestedDataSourceName.Length}, {DescribeDataSourceRead("CurrentDataSourceName", afterOpenRead)}, SelectedDeviceName='{selectedDeviceName}', ActualOpenedDeviceName='{ResolveActualDeviceName(actualOpenedDeviceName, selectedDeviceName)}', ActualOpenedDeviceNameLength={ResolveActualDeviceName(actualOpenedDeviceName, selectedDeviceName).Length}, TwainState={twainState}, DsmLoaded={dsmLoaded}, DsmOpen={dsmOpen}, ResultCode={openResult}, ConditionCode={conditionCode}, NativeLogDirectory='{FormatEmpty(_nativeLogDirectory)}', NativeLogFilePath='{FormatEmpty(ResolveLatestNativeLogFile())}'.");
            // Close runs after success too, because this is only a check. The result below is
            // built from values read before the close.
            TryCloseAfterOpenCheck(selectedDeviceName);
            return new ScannerOpenCheckResult
            {
                IsSuccess = true,
                PreferredDeviceName = _settings.PreferredDeviceName,
                RequestedDataSourceName = requestedDataSourceName,
                CurrentDataSourceName = actualOpenedDeviceName,
                SelectedDeviceName = selectedDeviceName,
                ActualOpenedDeviceName = ResolveActualDeviceName(actualOpenedDeviceName, selectedDeviceName),
                SetDataSourceNameSucceeded = setSucceeded,
                ResultCode = openResult,
                ConditionCode = conditionCode,
                TwainState = twainState,
                DsmLoaded = dsmLoaded,
                DsmOpen = dsmOpen,
                Message = "스캐너 Open 검증이 완료되었습니다."
            };
        }
        catch (Exception exception)
        {
            // Every value in this log line comes from a fresh "Safe" read, because the exception
            // may have hit before any local values were assigned. A DSM left open is closed, as
            // after a failed Open.
            _logger.Error("ScannerDeviceMonitor", $"scanner.device.open.failed PreferredDeviceName='{_settings.PreferredDeviceName}', RequestedDataSourceName='{FormatEmpty(requestedDataSourceName)}', RequestedDataSourceNameLength={requestedDataSourceName.Length}, {DescribeDataSourceRead("CurrentDataSourceName", ReadDataSourceName())}, SelectedDeviceName='{selectedDeviceName}', ActualOpenedDeviceName='unknown', ActualOpenedDeviceNameLength=0, TwainState={SafeGetTwainState()}, DsmLoaded={IsDsmLoaded(SafeGetTwainState())}, DsmOpen={IsDsmOpen(SafeGetTwainState())}, ResultCode=none, NativeErrorCode=none, ConditionCode={SafeGetConditionCode()}, FailureStage=OpenDSM, NativeLogDirectory='{FormatEmpty(_nativeLogDirectory)}', NativeLogFilePath='{FormatEmpty(ResolveLatestNativeLogFile())}', Error={exception.Message}", exception);
            // ActualOpenedDeviceName stays empty here because which source, if any, was opened is
            // not known after an exception.
            var failure = new ScannerOpenCheckResult
            {
                IsSuccess = false,
                PreferredDeviceName = _settings.PreferredDeviceName,
                RequestedDataSourceName = requestedDataSourceName,
                CurrentDataSourceName = beforeDataSourceName,
                SelectedDeviceName = selectedDeviceName,
                ActualOpenedDeviceName = string.Empty,
                SetDataSourceNameSucceeded = setSucceeded,
                ResultCode = 1,
                ConditionCode = SafeGetConditionCode(),
                TwainState = SafeGetTwainState(),
                DsmLoaded = IsDsmLoaded(SafeGetTwainState()),
                DsmOpen = IsDsmOpen(SafeGetTwainState()),
                FailureStage = "OpenDSM",
                Message = exception.Message
            };
            // DsmOpen was read again after the exception, so this close decision follows the
            // native state at that moment.
            if (failure.DsmOpen)
            {
                TryCloseAfterOpenCheck(selectedDeviceName);
            }
            return failure;
        }
    }

    /// <summary>
    /// Returns false and sets the state to 0 if the call throws, and hands back the exception so
    /// the caller can log its type. A DLL that cannot be loaded is thrown on to the caller.
    /// </summary>
    private static bool TryGetTwainState(out int twainState, out Exception? exception)
    {
        try
        {
            twainState = SolvotraTwainNative.GetTwainState();
            exception = null;
            return true;
        }
        catch (Exception caught) when (caught is not (BadImageFormatException or DllNotFoundException))
        {
            twainState = 0;
            exception = caught;
            return false;
        }
    }

    /// <summary>
    /// Shared by the failure paths before and after Open. It derives DsmLoaded and DsmOpen from the
    /// given state, logs one warning with every field, and returns the matching result. It closes
    /// nothing; callers decide that.
    /// </summary>
    private ScannerOpenCheckResult BuildOpenFailure(string failureStage, string selectedDeviceName, string requestedDataSourceName, string currentDataSourceName, string actualOpenedDeviceName, bool setDataSourceNameSucceeded, int resultCode, int conditionCode, int twainState, string message)
    {
        var dsmLoaded = IsDsmLoaded(twainState);
        var dsmOpen = IsDsmOpen(twainState);
        _logger.Warn("ScannerDeviceMonitor", $"scanner.device.open.failed PreferredDeviceName='{_settings.PreferredDeviceName}', RequestedDataSourceName='{FormatEmpty(requestedDataSourceName)}', RequestedDataSourceNameLength={requestedDataSourceName.Length}, CurrentDataSourceName='{FormatEmpty(currentDataSourceName)}', CurrentDataSourceNameLength={currentDataSourceName.Length}, SetDataSourceNameSucceeded={setDataSourceNameSucceeded}, SelectedDeviceName='{selectedDeviceName}', ActualOpenedDeviceName='{FormatEmpty(actualOpenedDeviceName)}', ActualOpenedDeviceNameLength={actualOpenedDeviceName.Length}, TwainState={twainState}, DsmLoaded={dsmLoaded}, DsmOpen={dsmOpen}, ResultCode={resultCode}, NativeErrorCode=none, ConditionCode={conditionCode}, FailureStage={failureStage}, NativeLogDirectory='{FormatEmpty(_nativeLogDirectory)}', NativeLogFilePath='{FormatEmpty(ResolveLatestNativeLogFile())}', Message='{message}'.");
        return new ScannerOpenCheckResult
        {
            IsSuccess = false,
            PreferredDeviceName = _settings.PreferredDeviceName,
            RequestedDataSourceName = requestedDataSourceName,
            CurrentDataSourceName = currentDataSourceName,
            SelectedDeviceName = selectedDeviceName,
            ActualOpenedDeviceName = actualOpenedDeviceName,
            SetDataSourceNameSucceeded = setDataSourceNameSucceeded,
            ResultCode = resultCode,
            ConditionCode = conditionCode,
            TwainState = twainState,
            DsmLoaded = dsmLoaded,
            DsmOpen = dsmOpen,
            FailureStage = failureStage,
            Message = message
        };
    }

    /// <summary>
    /// Logs the close result code and the state afterwards. Any exception is logged as a warning
    /// and swallowed, so a close problem never replaces the result VerifyOpen already built.
    /// </summary>
    private void TryCloseAfterOpenCheck(string selectedDeviceName)
    {
        try
        {
            var closeResult = SolvotraTwainNative.Close();
            _logger.Info("ScannerDeviceMonitor", $"scanner.device.open.close_completed SelectedDeviceName='{selectedDeviceName}', ResultCode={closeResult}, TwainState={SafeGetTwainState()}, ConditionCode={SafeGetConditionCode()}.");
        }
        catch (Exception exception)
        {
            _logger.Warn("ScannerDeviceMonitor", $"scanner.device.open.close_failed SelectedDeviceName='{selectedDeviceName}', TwainState={SafeGetTwainState()}, ConditionCode={SafeGetConditionCode()}, Error={exception.Message}");
        }
    }

    private static string TryGetDataSourceName()
    {
        // Returns an empty string when the native read reports failure.
        return SolvotraTwainNative.TryGetDataSourceName(out var dataSourceName) ? dataSourceName : string.Empty;
    }

    private static DataSourceNameReadResult ReadDataSourceName()
    {
        // Falls back to DataSourceNameReadResult.Empty when the native read reports failure,
        // instead of passing on a failed read.
        return SolvotraTwainNative.TryGetDataSourceNameRead(out var result) ? result : DataSourceNameReadResult.Empty;
    }

    private static string DescribeDataSourceRead(string label, DataSourceNameReadResult result)
    {
        // Each field is prefixed with the label, so label CurrentDataSourceName yields
        // CurrentDataSourceName='…', CurrentDataSourceNameLength=… and so on. Lengths are taken
        // from the raw values, so a blank value logs as none together with its real length.
        return $"{label}='{FormatEmpty(result.Value)}', {label}Length={result.Value.Length}, {label}Encoding={result.Encoding}, {label}UnicodeCandidate='{FormatEmpty(result.UnicodeValue)}', {label}UnicodeCandidateLength={result.UnicodeValue.Length}, {label}AnsiCandidate='{FormatEmpty(result.AnsiValue)}', {label}AnsiCandidateLength={result.AnsiValue.Length}";
    }

    private string ResolveLatestNativeLogFile()
    {
        return SolvotraTwainNative.ResolveLatestNativeLogFile(_nativeLogDirectory);
    }

    private static string ResolveActualDeviceName(string actualDataSourceName, string selectedDeviceName)
    {
        // Example: a blank name read back with selected name X gives X, while any non-blank read
        // is used as is.
        return string.IsNullOrWhiteSpace(actualDataSourceName) ? selectedDeviceName : actualDataSourceName;
    }

    private static string FormatEmpty(string value)
    {
        // Null, empty and whitespace-only values become the text none, so a blank field is still
        // visible in a log line.
        return string.IsNullOrWhiteSpace(value) ? "none" : value;
    }

    private static int SafeGetConditionCode()
    {
        // Returns 0 whenever the native try-read reports failure, so 0 also stands for a condition
        // code that could not be read.
        return SolvotraTwainNative.TryGetConditionCode(out var conditionCode) ? conditionCode : 0;
    }

    private static int SafeGetTwainState()
    {
        // Unlike TryGetTwainState, this catches every exception, including DLL load errors, and
        // returns 0; the log and failure paths can therefore call it at any point.
        try
        {
            return SolvotraTwainNative.GetTwainState();
        }
        catch
        {
            return 0;
        }
    }

    private static bool IsDsmLoaded(int twainState)
    {
        // The comparison uses enum order, so every state at or above SourceManagerLoaded counts as
        // loaded; IsDsmOpen works the same way with SourceManagerOpen.
        return twainState >= (int)SolvotraTwainState.SourceManagerLoaded;
    }

    private static bool IsDsmOpen(int twainState)
    {
        return twainState >= (int)SolvotraTwainState.SourceManagerOpen;
    }

    internal static bool IsProbeAuthoritative(DeviceState deviceState)
    {
        // Only READY, DISCONNECTED and ERROR count as authoritative; DETECTING, BUSY, NOT_DETECTED
        // and UNKNOWN do not.
        return deviceState is DeviceState.READY or DeviceState.DISCONNECTED or DeviceState.ERROR;
    }

    private static string BuildRuntimeDiagnostics(string dllPath)
    {
        // Built fresh on each call, so DllExists reflects the file at that moment. Process and OS
        // bitness sit side by side, so a 32-bit process on a 64-bit OS shows as
        // ProcessBitness=x86, OsBitness=x64.
        return $"DllPath='{dllPath}', DllExists={File.Exists(dllPath)}, ProcessBitness={GetProcessBitness()}, OsBitness={GetOsBitness()}, SessionType={GetSessionType()}, UserInteractive={Environment.UserInteractive}, SessionId={GetSessionId()}";
    }

    private static string GetProcessBitness()
    {
        return Environment.Is64BitProcess ? "x64" : "x86";
    }

    private static string GetOsBitness()
    {
        return Environment.Is64BitOperatingSystem ? "x64" : "x86";
    }

    private static string GetSessionType()
    {
        return Environment.UserInteractive ? "interactive" : "non_interactive";
    }

    private static int GetSessionId()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            return process.SessionId;
        }
        catch
        {
            // -1 means the session id could not be read.
            return -1;
        }
    }
}
