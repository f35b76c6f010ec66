/*
 * Disposable QR scanner contract: it reports device connection changes and scanned text, and is
 * fed key input or simulated scans.
 */
using System;
using System.Windows.Input;

namespace JalsaLio.Native.Services.Interfaces
{
    internal interface IQrScannerService : IDisposable
    {
        bool IsConnected { get; }
        string DeviceName { get; }

        event Action<bool, string>? DeviceConnectionChanged;
        event Action<string>? QrCodeScanned;

        void ProcessKeyInput(Key key, char? character);
        void SimulateScan(string qrText);
        void CheckDevices();
    }
}
