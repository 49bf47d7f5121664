/*
 * Every message lands as one line in diagnostics.log under the user's local application data,
 * prefixed with the local time and offset in round-trip format.
 */
using System.IO;

namespace Privitro.Windows;

/// <summary>
/// Appends timestamped lines to a local log. It never throws, because catch blocks call it.
/// </summary>
public static class StartupDiagnostics
{
    private static readonly object Gate = new();

    public static string LogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Privitro",
        "diagnostics.log");

    public static void WriteMessage(string message)
    {
        try
        {
            // The lock only orders writers within this process; CreateDirectory does nothing when
            // the folder already exists.
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
        }
    }

    public static void WriteException(string context, Exception exception)
    {
        WriteMessage($"{context}: {exception}");
    }
}
