/*
 * Resolves the volume that holds a path and describes it as a StorageLocationIdentity. The path is
 * made absolute and cut to its root, DriveInfo supplies the root, label and drive type once the
 * drive reports ready, and on Windows the volume serial number is added through
 * GetVolumeInformation. Every failure along the way, whether an empty root, a drive that is not
 * ready or a listed exception, gives null instead of throwing.
 */
using System.Runtime.InteropServices;
using Dallavio.Core.Domain;
using Dallavio.Core.Providers;

namespace Dallavio.Infrastructure.Windows;

/// <summary>
/// Reads the volume behind a path. The serial number comes from Win32 and is only read on Windows.
/// </summary>
public sealed class WindowsStorageIdentityProbe : IStorageIdentityProbe
{
    /// <summary>
    /// Null when the root can't be found or read.
    /// </summary>
    public StorageLocationIdentity? GetIdentity(string rootPath)
    {
        try
        {
            // GetFullPath runs first so that a relative path resolves against the current
            // directory before its root is taken.
            var root = Path.GetPathRoot(Path.GetFullPath(rootPath));
            if (string.IsNullOrEmpty(root))
            {
                return null;
            }

            var drive = new DriveInfo(root);
            // Reading VolumeLabel on a drive that is not ready throws, so a drive that is not
            // ready returns null before any property is read.
            if (!drive.IsReady)
            {
                return null;
            }

            return new StorageLocationIdentity
            {
                RootPath = drive.RootDirectory.FullName,
                VolumeLabel = drive.VolumeLabel,
                DriveType = drive.DriveType,
                VolumeSerialNumber = OperatingSystem.IsWindows() ? ReadSerialNumber(root) : null
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // ArgumentException covers malformed paths, which GetFullPath and the DriveInfo
            // constructor can reject.
            return null;
        }
    }

    private static string? ReadSerialNumber(string root)
    {
        // Only the serial number is wanted, so both name buffers are null with size zero. The uint
        // is formatted as eight uppercase hex digits, for example 0x1A2B3C gives "001A2B3C".
        return GetVolumeInformation(root, null, 0, out var serial, out _, out _, null, 0)
            ? serial.ToString("X8")
            : null;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetVolumeInformation(
        string rootPathName,
        char[]? volumeNameBuffer,
        int volumeNameSize,
        out uint volumeSerialNumber,
        out uint maximumComponentLength,
        out uint fileSystemFlags,
        char[]? fileSystemNameBuffer,
        int fileSystemNameSize);
}
