using System.Runtime.CompilerServices;

// The sources were written for .NET 8 Windows Forms; these fill the few members that net48 lacks
// and that Polyfill does not provide.
internal enum HighDpiMode
{
    SystemAware
}

internal sealed class PeriodicTimer(TimeSpan period) : IDisposable
{
    public async Task<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
    {
        await Task.Delay(period, cancellationToken);
        return true;
    }

    public void Dispose()
    {
    }
}

internal static class NetFrameworkCompat
{
    private static readonly ConditionalWeakTable<TextBox, string> PlaceholderTexts = new();

    extension(Application)
    {
        // net48 takes its DPI awareness from the application manifest, not from a call.
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }

    extension(ObjectDisposedException)
    {
        public static void ThrowIf(bool condition, object instance)
        {
            if (condition)
            {
                throw new ObjectDisposedException(instance.GetType().FullName);
            }
        }
    }

    extension(TextBox textBox)
    {
        public string PlaceholderText
        {
            get => PlaceholderTexts.TryGetValue(textBox, out var text) ? text : string.Empty;
            set
            {
                PlaceholderTexts.Remove(textBox);
                PlaceholderTexts.Add(textBox, value);
            }
        }
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(nint pointer)
    {
        public int ToInt32() => ((IntPtr)pointer).ToInt32();

        public long ToInt64() => ((IntPtr)pointer).ToInt64();
    }
}
