/*
 * Computes MD5 hashes as uppercase hex without dashes and compares them with expected checksums,
 * both for single files and for whole folders. A folder checksum is the MD5 of its per-file hashes
 * joined in path order, where the order comes from a custom comparer.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using JoinInLauncher2.Common.ExtensionClasses;

namespace JoinInLauncher2.Common.Utilities;

[ExcludeFromCodeCoverage]
public class ChecksumValidator : IChecksumValidator
{
  /// <summary>
  /// Non-seekable streams are hashed through a clone. BitConverter gives "AB-CD", which becomes
  /// "ABCD" here; the later string comparison is case-sensitive, so expected checksums must be
  /// uppercase.
  /// </summary>
  private static string GetHash(Stream stream)
  {
    using var md5 = MD5.Create();

    byte[] hashBytes;
    if (!stream.CanSeek)
    {
      using var tmpStream = stream.CloneStream();
      hashBytes = md5.ComputeHash(tmpStream);
    }
    else
    {
      hashBytes = md5.ComputeHash(stream);
    }

    return BitConverter.ToString(hashBytes).Replace("-", "");
  }

  public bool IsFileValid(string checksum, Stream file)
  {
    return checksum == GetHash(file);
  }

  /// <summary>
  /// Paths only set the order and are not part of the hashed text. The joined hex text is ASCII, so
  /// the encoded bytes match its characters.
  /// </summary>
  public bool IsArchiveValid(string checksum, IEnumerable<(string, Stream)> files)
  {
    var filePathAndHash = new StringBuilder();
    foreach (var (_, stream) in files.OrderBy(x => x.Item1, new StringCompareLikeJava()))
    {
      var hash = GetHash(stream);
      filePathAndHash.Append(hash);
    }

    return GetHash(new MemoryStream(Encoding.Default.GetBytes(filePathAndHash.ToString()))) == checksum;
  }

  /// <summary>
  /// Orders strings for IsArchiveValid. When the first difference is between two non-letter,
  /// non-digit characters, the culture-aware CompareTo result is negated; otherwise it is used as
  /// is. A string sorts before any string that is its own prefix, so "a/b/c" comes before "a/b".
  /// </summary>
  private class StringCompareLikeJava : IComparer<string>
  {
    public int Compare(string? x, string? y)
    {
      if (x == null)
      {
        throw new ArgumentNullException(x);
      }

      if (y == null)
      {
        throw new ArgumentNullException(y);
      }

      for (var i = 0; i < x.Length; i++)
      {
        if (x[i] == y[i])
        {
          if (i == y.Length - 1 && x.Length > y.Length)
          {
            return -1;
          }

          continue;
        }

        if (!char.IsLetterOrDigit(x[i]) && !char.IsLetterOrDigit(y[i]))
        {
          return -x.CompareTo(y);
        }

        return x.CompareTo(y);
      }

      if (x.Length < y.Length)
      {
        return 1;
      }

      return 0;
    }
  }
}
