/*
 * Implements IClipboardService by placing text on the WPF system clipboard.
 */
using JalsaLio.Native.Services.Interfaces;

namespace JalsaLio.Native.Services;

internal sealed class ClipboardService : IClipboardService
{
    public void SetText(string text)
    {
        System.Windows.Clipboard.SetText(text);
    }
}
