/*
 * Appends timestamped one-line entries to server.log in the configuration directory and reads back
 * the latest unresolved error. Append takes an OS lock on the whole file, trims the file once it
 * passes the size limit, then writes. LastError depends on each entry taking exactly one line,
 * with its level between spaces.
 */
namespace T2medServer;

/// <summary>Lokales Diagnoseprotokoll.</summary>
internal static class ServerLog
{
    /// <summary>
    /// Once the file passes MaxBytes, only the last KeepBytes are kept. With both at 20 MiB, a file
    /// of 20 MiB plus 500 bytes loses its first 500 bytes and then the rest of the line those bytes
    /// cut into.
    /// </summary>
    private const int MaxBytes = 20 * 1024 * 1024;
    private const int KeepBytes = 20 * 1024 * 1024;

    public static string FilePath => Path.Combine(ServerConfiguration.DirectoryPath, "server.log");

    public static void Write(string message) => Append("INFO", message);

    public static void Error(string message) => Append("FEHLER", message);

    public static string? LastError()
    {
        try
        {
            if (!File.Exists(FilePath))
                return null;
            string? result = null;
            // A line with the error marker sets the result to its text after the marker, and a
            // later line with the recovery phrase clears it, so an error followed by that phrase
            // yields null.
            foreach (var line in File.ReadLines(FilePath))
            {
                var marker = line.IndexOf(" FEHLER ", StringComparison.Ordinal);
                if (marker >= 0)
                {
                    result = line[(marker + " FEHLER ".Length)..];
                    continue;
                }
                if (line.Contains(" Scan wieder in Ordnung", StringComparison.Ordinal))
                    result = null;
            }
            return result;
        }
        catch (IOException)
        {
            // A file that cannot be read counts as no error, just like a missing one.
            return null;
        }
    }

    private static void Append(string level, string message)
    {
        try
        {
            // Every step here sits inside the catch-all, so logging never throws to its caller. An
            // entry that still finds the file locked after the last attempt is dropped.
            Directory.CreateDirectory(ServerConfiguration.DirectoryPath);
            var text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {OneLine(message)}{Environment.NewLine}";
            var data = System.Text.Encoding.UTF8.GetBytes(text);
            using var file = new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            // Lock does not wait, so while the other process holds the range it is tried again for
            // up to a second.
            for (var attempt = 0; ; attempt++)
                try { file.Lock(0, long.MaxValue); break; }
                catch (IOException) when (attempt < 100) { Thread.Sleep(10); }
            try
            {
                if (file.Length > MaxBytes)
                {
                    var keep = (int)Math.Min(KeepBytes, file.Length);
                    var tail = new byte[keep];
                    file.Position = file.Length - keep;
                    file.ReadExactly(tail);
                    // Skips past the first newline so the trimmed file starts at a whole entry.
                    // With no newline in the tail, start reaches the end and only the new entry
                    // remains.
                    var start = 0;
                    while (start < tail.Length && tail[start] != '\n') start++;
                    if (start < tail.Length) start++;
                    file.SetLength(0);
                    file.Write(tail, start, tail.Length - start);
                }
                // Seeking to the end after taking the lock appends behind anything another process
                // wrote since the stream was opened.
                file.Position = file.Length;
                file.Write(data);
            }
            finally { file.Unlock(0, long.MaxValue); }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Folds line breaks into spaces so a multi-line message stays one entry for the line scan in
    /// LastError.
    /// </summary>
    private static string OneLine(string message) => message.Replace('\r', ' ').Replace('\n', ' ').Trim();
}
