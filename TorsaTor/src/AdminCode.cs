using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace TorsaTor
{
  // "ticketpro" + eight random digits — these are sign-in passwords, so the
  // suffix has 100 000 000 combinations, too many to guess at a login page; the
  // generator retries a few hundred times to avoid handing out a code already in use.
  public static class AdminCode
  {
    public const string PREFIX = "ticketpro";

    private static readonly RandomNumberGenerator rnd = RandomNumberGenerator.Create();

    public static string Generate(System.Collections.Generic.ICollection<string> existing)
    {
      // Collisions grow likely as existing fills up; 500 tries bounds the loop.
      for (int attempt = 0; attempt < 500; attempt++)
      {
        // Format "00000000" keeps eight digits, e.g. 7 becomes ticketpro00000007.
        string code = PREFIX + NextSuffix().ToString("00000000");
        bool clash = false;
        if (existing != null)
          foreach (string e in existing)
            if (string.Equals(e, code, StringComparison.OrdinalIgnoreCase)) { clash = true; break; }
        if (!clash) return code;
      }
      // Callers must handle null; it is returned after 500 clashes even if some codes remain free.
      return null; // effectively out of unique codes
    }

    // Uniform value in [0, 100000000) from a cryptographic source.
    private static int NextSuffix()
    {
      byte[] buf = new byte[4];
      uint v;
      do
      {
        rnd.GetBytes(buf);
        v = BitConverter.ToUInt32(buf, 0);
      } while (v >= 4200000000u); // largest multiple of 100000000 below 2^32
      return (int)(v % 100000000);
    }
  }
}
