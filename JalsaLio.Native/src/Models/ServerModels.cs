/*
 * Defines the data shapes the capture server passes around and keeps: device summaries,
 * blocked-device records, statistics and state snapshots, saved captures, capture folders,
 * per-device trust records, open connections and the header that arrives with each capture.
 * DeviceTrust holds a device's pairing secret, session token and public key, and a
 * BlockedDeviceRecord can keep one aside as SuspendedTrust. SavedCapture and CaptureSubfolder are
 * immutable records whose computed properties only format their stored values for display. On
 * SavedCapture these properties are marked JsonIgnore, so serializing it writes just the
 * positional fields.
 */
using JalsaLio.Native.Models;
using JalsaLio.Native.Services;
using QRCoder;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Drawing = System.Drawing;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaButton = System.Windows.Controls.Button;
using MediaColor = System.Windows.Media.Color;
using MediaColorConverter = System.Windows.Media.ColorConverter;
using MediaFontFamily = System.Windows.Media.FontFamily;
using MediaOrientation = System.Windows.Controls.Orientation;
using MediaPoint = System.Windows.Point;
using MediaTextBox = System.Windows.Controls.TextBox;
using WinFormsScreen = System.Windows.Forms.Screen;
namespace JalsaLio.Native.Models {
    /// <summary>
    /// Per-device view sent out in ServerState.Devices; Id is init-only while the rest can be
    /// updated in place.
    /// </summary>
    public sealed class DeviceSummary {
        public string Id { get; init; } = "";
        public string Name { get; set; } = "";
        public bool Connected { get; set; }
        public long ImagesReceived { get; set; }
        public long BytesReceived { get; set; }
        public DateTimeOffset LastSeen { get; set; }

        /// <summary>
        /// These blocked-device fields match BlockedDeviceRecord's own names and types, so the same
        /// summary can describe a blocked entry.
        /// </summary>
        public bool IsBlocked { get; set; }
        public string AuthMode { get; set; } = "pairing-secret";
        public string Fingerprint { get; set; } = "";
        public DateTimeOffset BlockedAt { get; set; }
        public bool CanRestoreTrust { get; set; }
    }

    internal sealed class BlockedDeviceRecord {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public long ImagesReceived { get; set; }
        public long BytesReceived { get; set; }
        public DateTimeOffset LastSeen { get; set; }
        public string RemoteAddress { get; set; } = "";
        public string AuthMode { get; set; } = "pairing-secret";
        public string Fingerprint { get; set; } = "";
        public DateTimeOffset BlockedAt { get; set; }
        /// <summary>
        /// Nullable, so a block record may carry no DeviceTrust to bring back.
        /// </summary>
        public DeviceTrust? SuspendedTrust { get; set; }
    }

    public sealed class ServerStats {
        public long ImagesReceived { get; init; }
        public long BytesReceived { get; init; }
        public int ConnectedDevices { get; init; }
        public int TrustedDevices { get; init; }
        /// <summary>
        /// Nullable, so a stats snapshot can carry no start time at all.
        /// </summary>
        public DateTimeOffset? StartedAt { get; init; }
    }

    public sealed class ServerState {
        public bool Running { get; init; }
        public int Port { get; init; }
        public int DiscoveryPort { get; init; }
        public int HeartbeatPort { get; init; }
        public int MaxDevices { get; init; }
        public long PairingExpiresAt { get; init; }
        /// <summary>
        /// Defaults to 2, while DeviceTrust and CaptureHeader default to 1; System.Text.Json keeps
        /// the initializer value when a property is missing from the JSON.
        /// </summary>
        public int ProtocolVersion { get; init; } = 2;
        public string PairingKey { get; init; } = "";
        public string PairingToken { get; init; } = "";
        public string StoragePath { get; init; } = "";
        public string SelectedFolder { get; init; } = "";
        public bool StayInTray { get; init; }
        public bool DesktopWindowOpen { get; init; } = true;
        public LanTransportSummary? NetworkSummary { get; init; }
        /// <summary>
        /// Collection expressions give a default-constructed state empty lists rather than null
        /// ones.
        /// </summary>
        public IReadOnlyList<string> Capabilities { get; init; } = [];
        public IReadOnlyList<string> Addresses { get; init; } = [];
        public IReadOnlyList<DeviceSummary> Devices { get; init; } = [];
        public ServerStats Stats { get; init; } = new();
    }

    public sealed record DesktopRuntimeState(bool StayInTray, bool DesktopWindowOpen);

    public sealed record SavedCapture(
        string Id,
        string CaptureId,
        string DeviceId,
        string DeviceName,
        string FileName,
        string FilePath,
        string Format,
        long DataLength,
        DateTimeOffset ReceivedAt,
        int Width,
        int Height)
    {
        /// <summary>
        /// Name of the folder holding the file. For example, C:\Captures\Work\a.png gives "Work".
        /// For C:\a.png the parent is the root C:\, whose file name is empty, so the full parent
        /// C:\ is returned. An empty FilePath has no parent and gives "".
        /// </summary>
        [JsonIgnore]
        public string FolderName
        {
            get
            {
                var parent = Path.GetDirectoryName(FilePath);
                if (string.IsNullOrWhiteSpace(parent))
                {
                    return "";
                }

                var folderName = Path.GetFileName(parent);
                return string.IsNullOrWhiteSpace(folderName) ? parent : folderName;
            }
        }

        /// <summary>
        /// Falls back to a fixed label when the device sent a blank or whitespace name.
        /// </summary>
        [JsonIgnore]
        public string DisplayDevice
        {
            get
            {
                return string.IsNullOrWhiteSpace(DeviceName) ? "Linked Android" : DeviceName;
            }
        }

        /// <summary>
        /// Compares calendar days in local time, so a capture from 23:30 last night reads
        /// "Yesterday". Older dates, and also future ones, use the culture's day and short month,
        /// such as "05 Mar".
        /// </summary>
        [JsonIgnore]
        public string DayBadgeText
        {
            get
            {
                var localDate = ReceivedAt.ToLocalTime().Date;
                var today = DateTime.Now.Date;
                if (localDate == today)
                {
                    return "Today";
                }

                if (localDate == today.AddDays(-1))
                {
                    return "Yesterday";
                }

                return localDate.ToString("dd MMM");
            }
        }

        /// <summary>
        /// Uses 1024-based units with one decimal place. For example, 1023 gives "1023 B", 1536
        /// gives "1.5 KB" and 1048576 gives "1.0 MB".
        /// </summary>
        [JsonIgnore]
        public string SizeText
        {
            get
            {
                if (DataLength >= 1024 * 1024)
                {
                    return $"{DataLength / 1024.0 / 1024.0:0.0} MB";
                }

                if (DataLength >= 1024)
                {
                    return $"{DataLength / 1024.0:0.0} KB";
                }

                return $"{DataLength} B";
            }
        }

        /// <summary>
        /// Decodes the file again on every get, with no caching. OnLoad reads the whole image
        /// during EndInit, so no file handle stays open afterwards. DecodePixelWidth 220 shrinks
        /// the decode and keeps the aspect ratio. Freeze lets other threads use the bitmap. A
        /// missing file or any load error returns null instead of throwing.
        /// </summary>
        [JsonIgnore]
        public System.Windows.Media.ImageSource? Thumbnail
        {
            get
            {
                try
                {
                    if (!File.Exists(FilePath))
                    {
                        return null;
                    }

                    var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bitmap.UriSource = new Uri(FilePath, UriKind.Absolute);
                    bitmap.DecodePixelWidth = 220;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    return bitmap;
                }
                catch
                {
                    return null;
                }
            }
        }
    }

    /// <summary>
    /// Summary of one capture folder for display; the Last* values are all nullable for a folder
    /// without captures.
    /// </summary>
    public sealed record CaptureSubfolder(
        string Key,
        string Name,
        string FolderPath,
        bool IsMainFolder,
        int CaptureCount,
        string? LastCaptureFileName,
        string? LastCaptureFilePath,
        DateTimeOffset? LastCaptureReceivedAt)
    {
        /// <summary>
        /// Singular only for exactly one; zero reads "0 captures".
        /// </summary>
        public string CountText => CaptureCount == 1 ? "1 capture" : $"{CaptureCount} captures";
        public string LastCaptureText => LastCaptureFileName is null ? "No captures yet" : $"Last: {LastCaptureFileName}";
        /// <summary>
        /// "g" is the culture's short date plus short time; the text is empty when there is no last
        /// capture.
        /// </summary>
        public string LastCaptureTimeText => LastCaptureReceivedAt?.ToString("g") ?? "";
        /// <summary>
        /// Tests the path, not the name, so LastCaptureText can show a name while this stays false.
        /// </summary>
        public bool HasLastCapture => !string.IsNullOrWhiteSpace(LastCaptureFilePath);
    }

    /// <summary>
    /// Stored record for one paired device. The times are plain long values, and the counters add
    /// up over all of its connections.
    /// </summary>
    public sealed class DeviceTrust {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string RemoteAddress { get; set; } = "";
        public string PairingSecret { get; set; } = "";
        public string SessionToken { get; set; } = "";
        public string DevicePublicKey { get; set; } = "";
        public int ProtocolVersion { get; set; } = 1;
        public long FirstSeen { get; set; }
        public long LastSeen { get; set; }
        public long TrustedAt { get; set; }
        public long KeyUpdatedAt { get; set; }
        public long ImagesReceived { get; set; }
        public long BytesReceived { get; set; }

        /// <summary>
        /// Recomputed from DevicePublicKey on every read and left out of JSON, so it always follows
        /// the current key.
        /// </summary>
        [JsonIgnore]
        public string Fingerprint => JalsaLioCrypto.FingerprintPublicKey(DevicePublicKey);
    }

    /// <summary>
    /// Pairs an open TCP connection with its device id; both are required and must be set in the
    /// object initializer.
    /// </summary>
    internal sealed class ActiveClient {
        public required TcpClient Client { get; init; }
        public required string DeviceId { get; init; }
        /// <summary>
        /// A count of 1 lets only one writer hold the lock at a time, so writes to this client's
        /// stream don't interleave.
        /// </summary>
        public SemaphoreSlim WriteLock { get; } = new(1, 1);
    }

    /// <summary>
    /// One header type carries two kinds of fields: the authentication and image fields of a
    /// capture, and the Command fields with folder and rename values. When a field is missing,
    /// AuthVersion reads 0 and ProtocolVersion reads 1.
    /// </summary>
    internal sealed class CaptureHeader {
        public string DeviceId { get; init; } = "";
        public string DeviceName { get; init; } = "";
        public string PairingKey { get; init; } = "";
        public string PairingToken { get; init; } = "";
        public string SessionToken { get; init; } = "";
        public int AuthVersion { get; init; }
        public int ProtocolVersion { get; init; } = 1;
        public string SignatureAlgorithm { get; init; } = "";
        public string DevicePublicKey { get; init; } = "";
        public string HeaderSignature { get; init; } = "";
        public string BodySha256 { get; init; } = "";
        public string CaptureId { get; init; } = "";
        public string Format { get; init; } = "";
        public string FileName { get; init; } = "";
        public long Timestamp { get; init; }
        public int Width { get; init; }
        public int Height { get; init; }
        /// <summary>
        /// Length of the body that follows the header; BodySha256 carries a hash of that body.
        /// </summary>
        public long DataLength { get; init; }
        public string Command { get; init; } = "";
        public string FolderPath { get; init; } = "";
        public string FolderName { get; init; } = "";
        public string SavedPath { get; init; } = "";
        public string NewFileName { get; init; } = "";
    }
}
