using System.Drawing;
using System.Drawing.Imaging;
using SOLVOTRA.ScannerAgent.Tray.Scanner;

namespace SOLVOTRA.ScannerAgent.Tray.Tests;

/// <summary>Fills a folder with sheets for the device stand-in's feeder (SCANNER_STUB_FEEDER_DIR).</summary>
internal static class Feeder
{
    public const string Variable = "SCANNER_STUB_FEEDER_DIR";

    /// <summary>Milliseconds the stand-in's Close takes, as a driver slow to let the device go.</summary>
    public const string CloseDelayVariable = "SCANNER_STUB_CLOSE_DELAY_MS";

    // The native side keeps the last callbacks it was given; as in the agent, adapters live as long as the process.
    private static readonly List<SolvotraTwainSdkAdapter> Adapters = [];

    /// <summary>An SDK adapter built as AppBootstrapper builds it, over the agent's paths.</summary>
    public static SolvotraTwainSdkAdapter SdkAdapter(TestAgent agent)
    {
        var adapter = new SolvotraTwainSdkAdapter(agent.Settings.Scanner, agent.Logger, agent.Paths.TwainNativeLogsDirectory);
        Adapters.Add(adapter);
        return adapter;
    }

    /// <summary>A new feeder folder, one 24-bit BMP per entry: white when false, with dark bars when true; set as the stand-in's feeder.</summary>
    public static string Load(params bool[] printedSheets)
    {
        var directory = Path.Combine(Path.GetTempPath(), "feeder-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        for (var i = 0; i < printedSheets.Length; i++)
        {
            using var bitmap = new Bitmap(400, 560, PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                for (var line = 0; printedSheets[i] && line < 12; line++)
                {
                    graphics.FillRectangle(Brushes.Black, 60, 80 + line * 35, 280, 12);
                }
            }

            bitmap.Save(Path.Combine(directory, $"sheet{i:00}.bmp"), ImageFormat.Bmp);
        }

        Environment.SetEnvironmentVariable(Variable, directory);
        return directory;
    }
}
