/*
 * Keeps one encrypted session record in a file that several processes may share. Read retries
 * briefly on sharing or access errors. It reports a missing or undecryptable file as None and a
 * file that stays locked as Unreadable. Save writes a unique temp file and then moves it over the
 * target. TryAcquireLockAsync polls for an exclusive handle on a sibling .lock file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using static DorleLix.Modules.Shared.Utils.Common;

namespace DorleLix.Modules.Shared.Services.Account;

/// <summary>
/// Record is non-null only when Status is Loaded.
/// </summary>
public readonly record struct SessionFileRead(SessionFileStatus Status, SessionRecord? Record);

public sealed class SessionFileStore : ISessionStore
{
    public string FilePath { get; }
    /// <summary>
    /// The lock lives in a separate file, so holding it never blocks opening the session file
    /// itself.
    /// </summary>
    private string LockPath => FilePath + ".lock";
    /// <summary>
    /// With 50 ms sleeps, Read waits at most about 200 ms (four sleeps) and Save about 950 ms (19
    /// sleeps).
    /// </summary>
    private const int ReadAttempts = 5;
    private const int ReplaceAttempts = 20;

    public SessionFileStore(string filePath)
    {
        FilePath = filePath;
    }

    public static SessionFileStore CreateDefault() =>
        new(CaminhosArquivos.AccountSession);

    public SessionFileRead Read()
    {
        for (var attempt = 1; attempt <= ReadAttempts; attempt++)
        {
            try
            {
                if (!File.Exists(FilePath))
                    return new SessionFileRead(SessionFileStatus.None, null);

                // Sharing ReadWrite and Delete lets another process replace or delete the file
                // while this reader has it open.
                using (var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var streamReader = new StreamReader(stream))
                {
                    var content = streamReader.ReadToEnd();
                    // The text is trimmed before base64 decoding. A corrupt file or one encrypted
                    // for another user reads as None, not Unreadable.
                    var record = ProtectedSessionStore.Unprotect(content.Trim());
                    return record == null
                        ? new SessionFileRead(SessionFileStatus.None, null)
                        : new SessionFileRead(SessionFileStatus.Loaded, record);
                }
            }
            catch (FileNotFoundException)
            {
                return new SessionFileRead(SessionFileStatus.None, null);
            }
            catch (IOException) when (attempt < ReadAttempts)
            {
                Thread.Sleep(50);
            }
            catch (UnauthorizedAccessException) when (attempt < ReadAttempts)
            {
                Thread.Sleep(50);
            }
            catch (IOException)
            {
                return new SessionFileRead(SessionFileStatus.Unreadable, null);
            }
            catch (UnauthorizedAccessException)
            {
                return new SessionFileRead(SessionFileStatus.Unreadable, null);
            }
        }

        return new SessionFileRead(SessionFileStatus.Unreadable, null);
    }

    public bool Save(SessionRecord record)
    {
        var blob = ProtectedSessionStore.Protect(record);
        // An empty blob means encryption failed, so nothing is written.
        if (string.IsNullOrEmpty(blob))
            return false;

        // A GUID name keeps concurrent savers apart, and CreateNew fails rather than reuse an
        // existing file.
        var temp = $"{FilePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var streamWriter = new StreamWriter(stream))
            {
                streamWriter.Write(blob);
                streamWriter.Flush();
                // Flush(true) pushes the bytes to disk before the move makes them visible.
                stream.Flush(true);
            }

            for (var attempt = 1; attempt <= ReplaceAttempts; attempt++)
            {
                try
                {
                    File.Move(temp, FilePath, true);
                    return true;
                }
                catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < ReplaceAttempts)
                {
                    Thread.Sleep(50);
                }
            }

            return false;
        }
        catch (Exception)
        {
            // A failed cleanup is ignored.
            try { File.Delete(temp); } catch { }
            return false;
        }
    }

    public void Delete()
    {
        try
        {
            // Errors are swallowed here, so Delete never throws.
            File.Delete(FilePath);
        }
        catch (Exception)
        {
        }
    }

    public async Task<IDisposable?> TryAcquireLockAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LockPath)!);
                // FileShare.None makes this open fail while another handle holds the file. The
                // returned stream is the lock, and disposing it releases the lock.
                return new FileStream(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Timeout is checked only after a failed open, so a zero timeout still tries once.
                if (clock.Elapsed >= timeout)
                    return null;
            }

            // Cancellation throws from Task.Delay instead of returning null.
            await Task.Delay(50, ct).ConfigureAwait(false);
        }
    }
}
