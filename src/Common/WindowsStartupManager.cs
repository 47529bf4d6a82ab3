/*
 * Writes or deletes a per-user Run entry holding the quoted path of the running executable, so
 * Windows launches the agent at sign-in only while the option is enabled.
 */
using Microsoft.Win32;
using SOLVOTRA.ScannerAgent.Tray.Diagnostics;

namespace SOLVOTRA.ScannerAgent.Tray.Common;

/// <summary>
/// Adds or removes the agent in the current user's Run key. Failures are logged and never thrown,
/// so a locked or missing registry never stops startup or a settings save.
/// </summary>
internal static class WindowsStartupManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "SOLVOTRA Scanner Agent";

    public static void Apply(bool enabled, FileLogger logger)
    {
        try
        {
            // CreateSubKey opens the key or creates it when absent. The using declaration closes
            // the handle at the end of the try, even when a later call throws.
            using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (runKey is null)
            {
                logger.Warn(nameof(WindowsStartupManager), $"Start with Windows not applied: the Run key could not be opened. Enabled={enabled}, Key='HKCU\\{RunKeyPath}'.");
                return;
            }

            if (enabled)
            {
                // The path is quoted so that a location containing spaces is read as one program
                // path.
                var command = $"\"{Application.ExecutablePath}\"";
                // The value is rewritten only when it differs, ignoring case, so repeated saves
                // leave the registry as it is. A moved executable produces a different command and
                // is written again.
                if (!string.Equals(runKey.GetValue(RunValueName) as string, command, StringComparison.OrdinalIgnoreCase))
                {
                    runKey.SetValue(RunValueName, command, RegistryValueKind.String);
                }

                logger.Info(nameof(WindowsStartupManager), $"Start with Windows enabled. Key='HKCU\\{RunKeyPath}', Value='{RunValueName}', Command={command}.");
            }
            else
            {
                // Passing throwOnMissingValue false lets disabling succeed when the entry was
                // never written.
                runKey.DeleteValue(RunValueName, throwOnMissingValue: false);
                logger.Info(nameof(WindowsStartupManager), $"Start with Windows disabled. Key='HKCU\\{RunKeyPath}', Value='{RunValueName}'.");
            }
        }
        catch (Exception exception)
        {
            logger.Error(nameof(WindowsStartupManager), $"Start with Windows could not be applied. Enabled={enabled}, Key='HKCU\\{RunKeyPath}'.", exception);
        }
    }
}
