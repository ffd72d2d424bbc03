using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Telrino.Common.Utilities
{
  public enum ValidProducts { WinOnTime = 1, WebOnTime = 2, PowerTrack = 3 }

  /// <summary>Reads keys "PPVV-YYYYMMDD-UUUU-CCCCCCCC": product, key version, expiry, user count and
  /// the first 8 hex digits of SHA-256 over "COMPANY|PPVV-YYYYMMDD-UUUU". Keys are never made here.</summary>
  public static class KeyValidator
  {
    const int TrialUsers = 5;
    static readonly Regex _format = new Regex(@"^(\d\d)(\d\d)-(\d{8})-(\d{4})-([0-9A-F]{8})$");

    // The key's parts, or null when it is malformed (including an impossible date).
    static Match Parse(string key, out DateTime expiry)
    {
      Match m = _format.Match(key ?? "");
      expiry = DateTime.MinValue;
      return m.Success && DateTime.TryParseExact(m.Groups[3].Value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expiry) ? m : null;
    }

    // The parts of a key whose checksum fits the company, else null.
    static Match Check(string key, string company)
    {
      DateTime expiry;
      Match m = Parse(key, out expiry);
      if (m == null)
      {
        return null;
      }
      using (SHA256 sha = SHA256.Create())
      {
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(company.ToUpper() + "|" + key.Substring(0, 18)));
        return BitConverter.ToString(hash, 0, 4).Replace("-", "") == m.Groups[5].Value ? m : null;
      }
    }

    public static ValidProducts GetProductId(string key)
    {
      DateTime expiry;
      Match m = Parse(key, out expiry);
      return m == null ? 0 : (ValidProducts)int.Parse(m.Groups[1].Value);
    }

    public static bool IsProductRegistered(string key, string company, ValidProducts product, int minKeyVersion)
    {
      Match m = Check(key, company);
      return m != null && int.Parse(m.Groups[1].Value) == (int)product && int.Parse(m.Groups[2].Value) >= minKeyVersion;
    }

    public static DateTime GetKeyExpiration(string key)
    {
      DateTime expiry;
      Parse(key, out expiry);
      return expiry;
    }

    public static int GetMaxUsers(string key, string company)
    {
      Match m = Check(key, company);
      return m == null ? TrialUsers : int.Parse(m.Groups[4].Value);
    }
  }
}
