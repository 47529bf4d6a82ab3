/*
 * Appends one timestamped line per call to a daily log file, with every write serialized by one
 * lock. _activeLogsDirectory starts as the configured logs directory; when writing there fails
 * with a recoverable file-system error, the line is retried in the LocalAppData logs directory,
 * preceded by a warning line, and later writes stay there. If both fail, the line goes to standard
 * error instead.
 */
using System.Text;
using SOLVOTRA.ScannerAgent.Tray.Storage;

namespace SOLVOTRA.ScannerAgent.Tray.Diagnostics;

internal sealed class FileLogger
{
	private readonly AppPaths _paths;
	/// <summary>
	/// Changed only under _sync and only ever toward the fallback; nothing switches it back.
	/// </summary>
	private string _activeLogsDirectory;
	private readonly object _sync = new();

	public FileLogger(AppPaths paths)
	{
		_paths = paths;
		_activeLogsDirectory = paths.LogsDirectory;
	}

	public string LogsDirectory
	{
		get
		{
			lock (_sync)
			{
				return _activeLogsDirectory;
			}
		}
	}

	public void Info(string category, string message) => Write("INF", category, message);

	public void Warn(string category, string message) => Write("WRN", category, message);

	public void Error(string category, string message, Exception? exception = null) => Write("ERR", category, message, exception);

	private void Write(string level, string category, string message, Exception? exception = null)
	{
		// Built outside the lock with local time and UTC offset; an exception is appended with its
		// full text on the following lines.
		var logLine = $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] [{level}] [{category}] {message}";
		if (exception is not null)
		{
			logLine = $"{logLine}{Environment.NewLine}{exception}";
		}

		lock (_sync)
		{
			if (TryAppend(_activeLogsDirectory, logLine, out var primaryError))
			{
				return;
			}

			var fallbackLogsDirectory = AppPaths.CreateLocalAppData().LogsDirectory;
			// Skipped when the active directory already is the fallback, so a failing fallback is
			// not tried twice.
			if (!string.Equals(_activeLogsDirectory, fallbackLogsDirectory, StringComparison.OrdinalIgnoreCase) &&
				TryAppend(
					fallbackLogsDirectory,
					FormatFallbackLine(primaryError) + Environment.NewLine + logLine,
					out _))
			{
				_activeLogsDirectory = fallbackLogsDirectory;
				WriteDebugConsole(
					$"FileLogger switched to fallback log path. Primary='{_paths.LogsDirectory}', Fallback='{fallbackLogsDirectory}', Error={primaryError}");
				return;
			}

			// Both locations failed; the line itself is kept on standard error together with the
			// primary error.
			WriteDebugConsole(logLine + Environment.NewLine + "FileLogger write failed. PrimaryError=" + primaryError);
		}
	}

	private static bool TryAppend(string logsDirectory, string logLine, out string? errorMessage)
	{
		try
		{
			Directory.CreateDirectory(logsDirectory);
			// Named by the local date at write time, so lines roll into a new file after local
			// midnight.
			var fileName = $"{DateTime.Now:yyyyMMdd}.log";
			var logPath = Path.Combine(logsDirectory, fileName);
			File.AppendAllText(logPath, logLine + Environment.NewLine, Encoding.UTF8);
			errorMessage = null;
			return true;
		}
		catch (Exception exception) when (AppPaths.IsRecoverableFileSystemException(exception))
		{
			errorMessage = exception.GetType().Name + ": " + exception.Message;
			return false;
		}
	}

	private static string FormatFallbackLine(string? primaryError)
	{
		return
			$"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] [WRN] [FileLogger] Primary log path failed; switched to LocalAppData fallback. Error=" +
			$"{primaryError ?? "unknown"}";
	}

	private static void WriteDebugConsole(string message)
	{
		try
		{
			Console.Error.WriteLine(message);
		}
		catch
		{
			// Diagnostics must never crash the resident tray process.
		}
	}
}
