/*
 * Computes lowercase hex SHA-256 hashes of files. TryComputeSha256Async turns missing files and
 * read errors into null but still lets cancellation through. TryComputeSha256CachedAsync adds a
 * process-wide cache keyed by path. A cached hash is reused only while the file's length and
 * last-write time match what was seen when the hash was stored.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace RalleVex.Core.Services;

public static class HashService
{
    private const int BufferSize = 1024 * 1024;
    /// <summary>
    /// Keys are compared case-insensitively, so paths that differ only in case share one entry.
    /// Entries are never removed, only overwritten.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CachedHashEntry> HashCache = new(StringComparer.OrdinalIgnoreCase);

    private readonly record struct CachedHashEntry(long Size, long LastWriteUtcTicks, string Hash);

    public static async Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken = default)
    {
        // The file is opened for asynchronous reading with a 1 MiB buffer and allows other readers
        // at the same time.
        await using FileStream stream = new(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, true);
        using SHA256 sha = SHA256.Create();
        byte[] hash = await sha.ComputeHashAsync(stream, cancellationToken);
        // The 32-byte hash becomes 64 lowercase hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static async Task<string?> TryComputeSha256Async(string filePath, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            return await ComputeSha256Async(filePath, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// SHA256 mit Cache: gleiches Size + LastWriteTimeUtc liefert ohne Reread den gespeicherten Hash.
    /// </summary>
    public static async Task<string?> TryComputeSha256CachedAsync(string filePath, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            FileInfo info = new(filePath);
            // Size and time are taken before hashing, so the stored entry describes the file as it
            // was found before reading.
            long lastWriteTicks = info.LastWriteTimeUtc.Ticks;

            if (HashCache.TryGetValue(filePath, out CachedHashEntry cached)
                && cached.Size == info.Length
                && cached.LastWriteUtcTicks == lastWriteTicks)
            {
                return cached.Hash;
            }

            string hash = await ComputeSha256Async(filePath, cancellationToken);
            // A new entry replaces any stale one for the same path. Concurrent calls on one path
            // may both hash the file, and the last one to finish is stored.
            HashCache[filePath] = new CachedHashEntry(info.Length, lastWriteTicks, hash);
            return hash;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }
}
