/*
 * Keeps a running byte count, CRC-32, MD5, SHA-1 and SHA-256 over data fed to a Builder in chunks.
 * Each Append updates all five values, and Finish puts them into one record. Of wraps a single
 * Append and Finish for one span.
 */
using System;
using System.Security.Cryptography;

namespace DiskAnalyzer.Disks;

/// <summary>Whole-image digests, computed incrementally so memory use is independent of image size.</summary>
public sealed record Checksums(long Size, uint Crc32, byte[] Md5, byte[] Sha1, byte[] Sha256)
{
    public static Checksums Of(ReadOnlySpan<byte> bytes)
    {
        // Disposing the builder releases its three IncrementalHash instances after Finish has read
        // them.
        using var builder = new Builder();
        builder.Append(bytes);
        return builder.Finish();
    }

    public sealed class Builder : IDisposable
    {
        private readonly IncrementalHash md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        private readonly IncrementalHash sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        private readonly IncrementalHash sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        private uint crc;
        private long size;

        public void Append(ReadOnlySpan<byte> bytes)
        {
            // The CRC state lives in crc and is passed back into each call, so it carries across
            // Append calls.
            crc = DiskAnalyzer.Viruses.Crc32.Append(crc, bytes);
            md5.AppendData(bytes);
            sha1.AppendData(bytes);
            sha256.AppendData(bytes);
            size += bytes.Length;
        }

        /// <summary>
        /// GetHashAndReset returns the digest of everything appended so far.
        /// </summary>
        public Checksums Finish() => new(size, crc, md5.GetHashAndReset(), sha1.GetHashAndReset(), sha256.GetHashAndReset());

        public void Dispose()
        {
            md5.Dispose();
            sha1.Dispose();
            sha256.Dispose();
        }
    }
}
