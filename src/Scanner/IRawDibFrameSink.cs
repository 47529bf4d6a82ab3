/*
 * Declares a receiver of raw DIB frames whose boolean result reports acceptance.
 */
using System.Buffers.Binary;
using System.Numerics;
using SOLVOTRA.ScannerAgent.Tray.Common;

namespace SOLVOTRA.ScannerAgent.Tray.Scanner;

internal interface IRawDibFrameSink
{
    bool TryEnqueue(RawDibFrame frame);
}
