/*
 * Contract for placing text on the clipboard.
 */
using JalsaLio.Native.Services;

namespace JalsaLio.Native.Services.Interfaces
{
    internal interface IClipboardService
    {
        void SetText(string text);
    }
}
