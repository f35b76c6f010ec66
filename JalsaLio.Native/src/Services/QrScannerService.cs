/*
 * Detects barcode readers through three channels and raises every decoded code through
 * QrCodeScanned. The constructor starts a point-of-service device watcher, whose Added events try
 * to claim and enable a scanner. While a scanner is claimed, keystroke bursts are ignored and
 * CheckDevices just re-reports that device. Without a claim, CheckDevices opens serial ports and
 * runs a WMI keyword query on a background task, and ProcessKeyInput rebuilds fast keystroke
 * bursts that end in Enter. All paths report status through UpdateConnectionStatus, and Dispose
 * releases the watcher, the claim and the ports.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using JalsaLio.Native.Services.Interfaces;
using Windows.Devices.Enumeration;
using Windows.Devices.PointOfService;

namespace JalsaLio.Native.Services;

/// <summary>
/// One instance owns the claimed scanner and every serial port it opens, so Dispose must run to
/// release them.
/// </summary>
internal sealed class QrScannerService : IQrScannerService, IDisposable
{
    // Max time between key events to be still considered a hardware scan (input gun) burst
    private const int MaxInterKeyMs = 50;

    // Minimum QR length
    private const int MinQrLength = 2;

    private readonly ILoggingService _logger;

    // Windows POS API
    private DeviceWatcher? _deviceWatcher;
    /// <summary>
    /// Non-null from the moment a claim succeeds until DisconnectPosScanner. Its presence turns off
    /// key-wedge parsing and the background device scan.
    /// </summary>
    private ClaimedBarcodeScanner? _claimedScanner;
    /// <summary>
    /// _isConnected and _deviceName hold the last reported status, and UpdateConnectionStatus
    /// compares new values against them.
    /// </summary>
    private bool _isConnected;
    private string _deviceName = "Disconnected";
    /// <summary>
    /// Keyed by device id, so a re-announced id overwrites its entry instead of adding a duplicate.
    /// </summary>
    private readonly Dictionary<string, DeviceInformation> _availableScanners = new();
    /// <summary>
    /// Lets one connection attempt run at a time, so a second Added event waits and then finds the
    /// claim made by the first.
    /// </summary>
    private readonly SemaphoreSlim _connectGate = new(1, 1);

    // Keyboard Wedge / USB HID Emulation
    private readonly StringBuilder _keyBuffer = new();
    /// <summary>
    /// MinValue makes the first key's gap huge, so the buffer is always cleared before the first
    /// key is stored.
    /// </summary>
    private DateTime _lastKeyTime = DateTime.MinValue;

    // Serial Ports
    private readonly List<SerialPort> _openSerialPorts = new();

    /// <summary>
    /// Makes a second Dispose call return at once.
    /// </summary>
    private bool _disposed;

    public event Action<bool, string>? DeviceConnectionChanged;
    public event Action<string>? QrCodeScanned;

    public bool IsConnected => _isConnected;
    public string DeviceName => _deviceName;

    public QrScannerService(ILoggingService logger)
    {
        _logger = logger;
        
        // The watcher enumerates asynchronously, so CheckDevices runs right after it to give an
        // initial status from serial ports and the WMI query.
        InitializePosScannerMonitoring();
        CheckDevices();
    }

    private void InitializePosScannerMonitoring()
    {
        try
        {
            // GetDeviceSelector returns a device query that matches barcode scanner devices.
            string selector = BarcodeScanner.GetDeviceSelector();
            _deviceWatcher = DeviceInformation.CreateWatcher(selector);
            _deviceWatcher.Added += Watcher_Added;
            _deviceWatcher.Removed += Watcher_Removed;
            _deviceWatcher.Updated += Watcher_Updated;
            _deviceWatcher.EnumerationCompleted += Watcher_EnumerationCompleted;
            // Start begins asynchronous enumeration: each existing scanner arrives through Added,
            // followed by one EnumerationCompleted.
            _deviceWatcher.Start();
        }
        catch (Exception ex)
        {
            // If setup throws, only keystroke, serial and WMI detection remain.
            _logger.Write("[QR SCANNER] POS API watcher setup failed: " + ex.Message);
        }
    }

    private void Watcher_Added(DeviceWatcher sender, DeviceInformation args)
    {
        _availableScanners[args.Id] = args;
        _logger.Write($"[QR SCANNER] POS Scanner found: {args.Name}");
        // Fire-and-forget call; it returns immediately when a scanner is already claimed.
        TryConnectToPosScannerAsync();
    }

    private void Watcher_Removed(DeviceWatcher sender, DeviceInformationUpdate args)
    {
        _availableScanners.Remove(args.Id);
        // Only removal of the claimed device causes a reconnect; removing any other scanner just
        // drops it from the list.
        if (_claimedScanner != null && _claimedScanner.DeviceId == args.Id)
        {
            _logger.Write("[QR SCANNER] Active POS Scanner disconnected.");
            // Releases the claim first so that CheckDevices reports the fallback status, then
            // tries the scanners that remain.
            DisconnectPosScanner();
            CheckDevices();
            TryConnectToPosScannerAsync();
        }
    }

    private void Watcher_Updated(DeviceWatcher sender, DeviceInformationUpdate args)
    {
    }

    private void Watcher_EnumerationCompleted(DeviceWatcher sender, object args)
    {
        // Added handlers may have claimed a scanner already; if none did, the fallback detection
        // runs again.
        if (_claimedScanner == null)
        {
            CheckDevices();
        }
    }

    /// <summary>
    /// Walks the known scanners in dictionary order and stops at the first successful claim.
    /// Exceptions are caught here because an async void method cannot pass them to its caller; a
    /// claim that fails to enable is released, so key-wedge input and later attempts go on.
    /// </summary>
    private async void TryConnectToPosScannerAsync()
    {
        await _connectGate.WaitAsync();
        try
        {
            if (_claimedScanner != null) return;

            foreach (var kvp in _availableScanners)
            {
                var scanner = await BarcodeScanner.FromIdAsync(kvp.Key);
                if (scanner != null)
                {
                    _claimedScanner = await scanner.ClaimScannerAsync();
                    // A null claim makes the loop move on to the next scanner.
                    if (_claimedScanner != null)
                    {
                        // The handler is attached before EnableAsync so that reports arriving
                        // right after enabling are handled.
                        _claimedScanner.DataReceived += ClaimedScanner_DataReceived;
                        await _claimedScanner.EnableAsync();
                        UpdateConnectionStatus(true, kvp.Value.Name);
                        return;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Write("[QR SCANNER] Failed to claim POS Scanner: " + ex.Message);
            DisconnectPosScanner();
        }
        finally
        {
            _connectGate.Release();
        }
    }

    private void DisconnectPosScanner()
    {
        if (_claimedScanner != null)
        {
            // The handler is detached before disposal so the released scanner raises nothing more
            // into this service.
            _claimedScanner.DataReceived -= ClaimedScanner_DataReceived;
            _claimedScanner.Dispose();
            _claimedScanner = null;
        }
    }

    private void ClaimedScanner_DataReceived(ClaimedBarcodeScanner sender, BarcodeScannerDataReceivedEventArgs args)
    {
        try
        {
            if (args.Report?.ScanDataLabel != null)
            {
                var dataReader = Windows.Storage.Streams.DataReader.FromBuffer(args.Report.ScanDataLabel);
                // Reads the whole label buffer as a string and trims surrounding whitespace.
                string scannedStr = dataReader.ReadString(args.Report.ScanDataLabel.Length).Trim();
                // Shorter results are dropped; for example "A" is ignored and "AB" is raised.
                if (scannedStr.Length >= MinQrLength)
                {
                    _logger.Write($"[QR SCANNER] POS API scan: '{scannedStr}'");
                    QrCodeScanned?.Invoke(scannedStr);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Write("[QR SCANNER] Error reading POS scan data: " + ex.Message);
        }
    }

    /// <summary>
    /// Burst detection for keyboard-wedge readers. Keys more than 50 ms apart clear the buffer, so
    /// slow human typing never builds a code. For example, typing A, B and Enter at 200 ms
    /// intervals clears the buffer before each key, and Enter then finds it empty.
    /// </summary>
    public void ProcessKeyInput(Key key, char? character)
    {
        // A claimed point-of-service scanner delivers its data through DataReceived instead.
        if (_claimedScanner != null) return;

        var now = DateTime.UtcNow;
        double msSinceLast = (now - _lastKeyTime).TotalMilliseconds;
        // The timestamp is updated on every key, including Enter.
        _lastKeyTime = now;

        // Enter is timed as well: a slow Enter clears the buffer before it is read, so Enter must
        // also arrive within the burst.
        if (msSinceLast > MaxInterKeyMs)
        {
            _keyBuffer.Clear();
        }

        bool isEnter = key == Key.Return || key == Key.Enter;

        if (isEnter)
        {
            string scannedStr = _keyBuffer.ToString().Trim();
            _keyBuffer.Clear();

            if (scannedStr.Length >= MinQrLength)
            {
                _logger.Write($"[QR SCANNER] Key wedge scan detected: '{scannedStr}'");
                // Keeps the current name when a device is already reported as connected; otherwise
                // it uses a generic label.
                UpdateConnectionStatus(true, _isConnected ? _deviceName : "Physical QR Scanner (USB HID)");
                QrCodeScanned?.Invoke(scannedStr);
            }
        }
        else
        {
            // The supplied printable character is preferred because it reflects Shift and the
            // keyboard layout. The key-code mapping below is used only when no printable character
            // is given.
            if (character.HasValue && !char.IsControl(character.Value))
            {
                _keyBuffer.Append(character.Value);
                return;
            }

            if (key >= Key.A && key <= Key.Z)
            {
                // With no character, letters map to upper case; for example Key.C gives 'A' + 2 =
                // 'C'.
                _keyBuffer.Append((char)('A' + (key - Key.A)));
            }
            else if (key >= Key.D0 && key <= Key.D9)
            {
                _keyBuffer.Append((char)('0' + (key - Key.D0)));
            }
            else if (key >= Key.NumPad0 && key <= Key.NumPad9)
            {
                _keyBuffer.Append((char)('0' + (key - Key.NumPad0)));
            }
            else if (key == Key.OemMinus || key == Key.Subtract)
            {
                _keyBuffer.Append(character ?? '-');
            }
            else if (key == Key.OemPeriod || key == Key.Decimal)
            {
                _keyBuffer.Append('.');
            }
            else if (key == Key.OemQuestion || key == Key.Divide)
            {
                _keyBuffer.Append('/');
            }
            else if (key == Key.Space)
            {
                // Any key not listed here, such as Shift or OemComma, adds nothing.
                _keyBuffer.Append(' ');
            }
        }
    }

    /// <summary>
    /// Skips burst timing and the claimed-scanner check; input that is null or only whitespace is
    /// ignored.
    /// </summary>
    public void SimulateScan(string qrText)
    {
        if (string.IsNullOrWhiteSpace(qrText)) return;
        string trimmed = qrText.Trim();
        _logger.Write($"[QR SCANNER] Simulated scan: '{trimmed}'");
        UpdateConnectionStatus(true, _isConnected ? _deviceName : "Simulated QR Reader");
        QrCodeScanned?.Invoke(trimmed);
    }

    public void CheckDevices()
    {
        if (_claimedScanner != null)
        {
            // Only raises an event if the status actually changed.
            UpdateConnectionStatus(true, _deviceName);
            return;
        }

        // The task result is discarded; both helpers catch their own exceptions.
        _ = Task.Run(() =>
        {
            ScanSerialPorts();
            string? genericScannerName = QueryGenericScannerDevices();

            // Status updates are sent to the UI dispatcher so DeviceConnectionChanged handlers run
            // on the UI thread. Without an application they run on the pool thread. The reported
            // status reflects only the WMI result, not the ports that were just opened.
            var app = System.Windows.Application.Current;
            if (app?.Dispatcher != null)
            {
                app.Dispatcher.Invoke(() =>
                {
                    // A scanner claimed while the query ran keeps its status.
                    if (_claimedScanner != null) return;
                    if (!string.IsNullOrEmpty(genericScannerName))
                    {
                        UpdateConnectionStatus(true, genericScannerName);
                    }
                    else
                    {
                        UpdateConnectionStatus(false, "Disconnected");
                    }
                });
            }
            else if (_claimedScanner == null)
            {
                if (!string.IsNullOrEmpty(genericScannerName))
                {
                    UpdateConnectionStatus(true, genericScannerName);
                }
                else
                {
                    UpdateConnectionStatus(false, "Disconnected");
                }
            }
        });
    }

    /// <summary>
    /// Returns the first present device whose text matches a keyword, or null when none matches or
    /// the query fails.
    /// </summary>
    private string? QueryGenericScannerDevices()
    {
        try
        {
            // Win32_PnPEntity with Present = True lists the Plug and Play devices that are
            // currently attached.
            using var searcher = new ManagementObjectSearcher("SELECT Name, Description, DeviceID, PnPDeviceID FROM Win32_PnPEntity WHERE Present = True");
            var devices = searcher.Get();
            foreach (var obj in devices.Cast<ManagementObject>())
            {
                string name = Convert.ToString(obj["Name"]) ?? "";
                string desc = Convert.ToString(obj["Description"]) ?? "";
                string id = Convert.ToString(obj["DeviceID"]) ?? "";
                string combined = $"{name} {desc} {id}".ToLowerInvariant();

                // The keywords are matched against the lowercased combination of name, description
                // and device id.
                string[] keywords = { "barcode", "scanner", "qr", "symbol", "zebra", "honeywell", "netum", "datalogic", "eyoyo", "tera", "symcode", "pos", "nadamoo", "woneaco", "inateck", "trohestar", "taozi", "teemi" };
                foreach (var kw in keywords)
                {
                    // Keywords of three characters or fewer need word boundaries, so "pos" matches
                    // "pos scanner" but not "position". Longer keywords match anywhere as
                    // substrings.
                    bool matches = kw.Length <= 3 ? Regex.IsMatch(combined, @"\b" + kw + @"\b") : combined.Contains(kw);
                    if (matches)
                    {
                        string resultName = string.IsNullOrWhiteSpace(name) ? desc : name;
                        // Uses the name, then the description, then a generic label.
                        return string.IsNullOrWhiteSpace(resultName) ? "Physical QR Reader" : resultName;
                    }
                }
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Opens every port that is not already open at 9600 baud, 8 data bits, no parity and one stop
    /// bit, whatever device is attached. Ports that fail to open are skipped and tried again on the
    /// next CheckDevices call; held ports that were unplugged are released first, so they are
    /// opened again once they return.
    /// </summary>
    private void ScanSerialPorts()
    {
        try
        {
            string[] ports = SerialPort.GetPortNames();
            foreach (var gone in _openSerialPorts.Where(p => !p.IsOpen || !ports.Contains(p.PortName, StringComparer.OrdinalIgnoreCase)).ToList())
            {
                _openSerialPorts.Remove(gone);
                try
                {
                    gone.Dispose();
                }
                catch
                {
                }
            }
            for (int i = 0; i < ports.Length; i++)
            {
                var portName = ports[i];
                // Ports this service already holds are skipped, so repeated calls never open one
                // twice.
                if (_openSerialPorts.Any(p => p.PortName.Equals(portName, StringComparison.OrdinalIgnoreCase))) continue;

                try
                {
                    var sp = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One)
                    {
                        ReadTimeout = 500
                    };
                    // The lambda captures sp so the handler reads from the port that raised the
                    // event.
                    sp.DataReceived += (s, e) => OnSerialDataReceived(sp);
                    sp.Open();
                    // A port is added to the list only after Open succeeds.
                    _openSerialPorts.Add(sp);
                    _logger.Write("[QR SCANNER] Listening on Serial Port " + portName);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs on the serial event thread. ReadLine waits for the port's NewLine or the 500 ms
    /// ReadTimeout, and a timeout throws and is swallowed. Trim removes a trailing carriage return
    /// when the reader sends CR LF.
    /// </summary>
    private void OnSerialDataReceived(SerialPort port)
    {
        try
        {
            string scanned = port.ReadLine().Trim();
            if (scanned.Length >= MinQrLength)
            {
                _logger.Write($"[QR SCANNER] Serial scan on {port.PortName}: '{scanned}'");
                // The reported status names the port that produced the scan.
                UpdateConnectionStatus(true, "Physical QR Scanner (" + port.PortName + ")");
                QrCodeScanned?.Invoke(scanned);
            }
        }
        catch
        {
        }
    }

    private void UpdateConnectionStatus(bool connected, string name)
    {
        // Equal values produce no log and no event, so repeated scans from the same source do not
        // fire DeviceConnectionChanged again.
        if (_isConnected != connected || _deviceName != name)
        {
            _isConnected = connected;
            _deviceName = name;
            _logger.Write($"[QR SCANNER] Status changed: Connected={connected}, Device='{name}'");
            DeviceConnectionChanged?.Invoke(connected, name);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // Stop is only valid while the watcher runs; if it throws anyway, claim release is skipped
        // and cleanup continues with the serial ports.
        try
        {
            if (_deviceWatcher?.Status is DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted)
            {
                _deviceWatcher.Stop();
            }
            DisconnectPosScanner();
        }
        catch
        {
        }
        
        // Each port is closed in its own try, so one failure does not leave the others open.
        foreach (var sp in _openSerialPorts)
        {
            try
            {
                if (sp.IsOpen) sp.Close();
                sp.Dispose();
            }
            catch
            {
            }
        }
        _openSerialPorts.Clear();
    }
}
