/*
 * Reads the file once in 1 MiB chunks and feeds every chunk to four incremental hashes (MD5,
 * SHA-1, SHA-256, SHA-512), then builds a FileHashItem holding their lowercase hex digests and a
 * match status. The expected hash is trimmed and compared, ignoring case, with each of the four
 * digests, so a digest from any of the algorithms counts as a match. The hashes are disposed in
 * the finally block, whether reading succeeds or throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DallaRex.Core.Models;

namespace DallaRex.Services.Tools;

/// <summary>Hashes a file in one pass with all four algorithms.</summary>
public class FileHashService : IFileHashService
{
    public async Task<FileHashItem> CalculateHashAsync(string path, string? expectedHash)
    {
        var algorithms = new[] { HashAlgorithmName.MD5, HashAlgorithmName.SHA1, HashAlgorithmName.SHA256, HashAlgorithmName.SHA512 };
        // There is one IncrementalHash per algorithm, in array order, so hex[0..3] are MD5, SHA-1,
        // SHA-256 and SHA-512, which the item's properties rely on.
        var hashes = algorithms.Select(IncrementalHash.CreateHash).ToArray();
        try
        {
            await using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, useAsync: true))
            {
                var buffer = new byte[1 << 20];
                int read;
                // ReadAsync returns 0 at end of file, and only the first `read` bytes of the
                // buffer are fresh, so each hash gets exactly that range.
                while ((read = await stream.ReadAsync(buffer)) > 0)
                {
                    foreach (var hash in hashes) hash.AppendData(buffer, 0, read);
                }
            }

            // GetHashAndReset finishes each digest; MD5 gives 32 hex characters and SHA-512 gives
            // 128.
            var hex = hashes.Select(h => Convert.ToHexStringLower(h.GetHashAndReset())).ToArray();
            string expected = expectedHash?.Trim() ?? string.Empty;
            var item = new FileHashItem
            {
                FilePath = path,
                FileName = Path.GetFileName(path),
                FileSizeBytes = new FileInfo(path).Length,
                ExpectedHash = expected,
                Md5 = hex[0],
                Sha1 = hex[1],
                Sha256 = hex[2],
                Sha512 = hex[3]
            };

            // Same texts and colours as the tools panel's re-check when the expected hash changes.
            if (expected.Length == 0)
            {
                // A missing or whitespace-only expected hash trims to "", so there is nothing to
                // compare and the status only reports the calculation.
                item.MatchStatus = "Calculat cu succes";
                item.MatchColor = "#10B981";
            }
            else if (hex.Any(h => string.Equals(h, expected, StringComparison.OrdinalIgnoreCase)))
            {
                // An uppercase SHA-256 pasted by the user still matches here, because each of the
                // four digests is compared ignoring case.
                item.MatchStatus = "✓ Identic (Autentic)";
                item.MatchColor = "#10B981";
            }
            else
            {
                item.MatchStatus = "⚠ Discrepanță (Modificat/Corupt)";
                item.MatchColor = "#EF4444";
            }
            return item;
        }
        finally
        {
            foreach (var hash in hashes) hash.Dispose();
        }
    }
}
