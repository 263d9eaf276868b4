/*
 * Reads the running app's version once, when the type is first used, from the entry assembly or
 * else the executing one, and compares version strings. Compare strips a leading 'v' and uses
 * System.Version when neither side contains a letter. Otherwise it walks parts split on '.', '-'
 * and '+', comparing each part's leading number first and then its lowercase suffix.
 */
using System;
using System.Reflection;

namespace IxteBex.Core;

/// <summary>Текущая версия приложения (зашита в сборку) + сравнение semver-строк.</summary>
public static class AppVersion
{
    /// <summary>Версия из AssemblyInformationalVersion/AssemblyVersion, без '+hash'-хвоста.</summary>
    public static string Current { get; } = ReadCurrent();

    private static string ReadCurrent()
    {
        try
        {
            var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

            var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            if (info != null && !string.IsNullOrWhiteSpace(info.InformationalVersion))
            {
                var v = info.InformationalVersion;
                var plus = v.IndexOf('+');
                // Drops everything from the first '+', so "2.0.3+abc" becomes "2.0.3".
                return plus >= 0 ? v[..plus] : v;
            }

            var ver = asm.GetName().Version;
            // Falls back to AssemblyVersion with only three parts, so the revision number is not
            // included.
            return ver != null ? $"{ver.Major}.{ver.Minor}.{ver.Build}" : "0.0.0";
        }
        catch
        {
            // Any failure while reading the assembly or its attributes yields "0.0.0", so
            // initializing Current does not throw from here.
            return "0.0.0";
        }
    }

    /// <summary>Срезает префикс 'v' (GitHub-теги вроде 'v2.0.3.0').</summary>
    public static string Normalize(string v) => (v ?? "").TrimStart('v', 'V');

    /// <summary>&lt; 0 если a &lt; b, 0 — равны, &gt; 0 если a &gt; b. Части делятся по '.', '-', '+'.</summary>
    public static int Compare(string a, string b)
    {
        a = Normalize(a);
        b = Normalize(b);

        // Null becomes empty through Normalize, and an empty version sorts below any non-empty
        // one.
        if (a.Length == 0 && b.Length == 0) return 0;
        if (a.Length == 0) return -1;
        if (b.Length == 0) return 1;

        // This fast path runs only for letter-free strings that System.Version accepts, which
        // means 2 to 4 numeric parts; anything else goes to the part-by-part loop.
        if (!HasLetterSuffix(a) && !HasLetterSuffix(b)
            && Version.TryParse(a, out var va) && Version.TryParse(b, out var vb))
        {
            // A part that one side lacks counts as 0 here too, so "1.2" equals "1.2.0.0".
            return Pad(va).CompareTo(Pad(vb));
        }

        var pa = a.Split('.', '-', '+');
        var pb = b.Split('.', '-', '+');
        var n = Math.Max(pa.Length, pb.Length);
        for (var i = 0; i < n; i++)
        {
            // A part one side lacks counts as "0", so "1.2-rc" against "1.2" compares "rc" with
            // "0" ordinally, and the "rc" version ranks higher.
            var x = i < pa.Length ? pa[i] : "0";
            var y = i < pb.Length ? pb[i] : "0";
            var cmp = ComparePart(x, y);
            if (cmp != 0) return cmp;
        }
        return 0;
    }

    private static Version Pad(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    private static bool HasLetterSuffix(string v)
    {
        foreach (var c in v) if (char.IsLetter(c)) return true;
        return false;
    }

    private static int ComparePart(string a, string b)
    {
        var (an, ac) = SplitNumericSuffix(a);
        var (bn, bc) = SplitNumericSuffix(b);
        if (an != null && bn != null)
        {
            var cmp = an.Value.CompareTo(bn.Value);
            if (cmp != 0) return cmp;
            if (ac.Length == 0 && bc.Length == 0) return 0;
            // When the numbers are equal, a bare number ranks below one with a suffix, so "3" <
            // "3a".
            if (ac.Length == 0) return -1;
            if (bc.Length == 0) return 1;
            return string.Compare(ac, bc, StringComparison.Ordinal);
        }
        // If either side has no leading number, the whole parts are compared ordinally, ignoring
        // case.
        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }

    private static (int? Number, string Suffix) SplitNumericSuffix(string s)
    {
        if (string.IsNullOrEmpty(s)) return (null, "");
        var i = 0;
        while (i < s.Length && char.IsDigit(s[i])) i++;
        if (i == 0) return (null, s.ToLowerInvariant());
        // A digit run too large for int fails TryParse, and the part is then treated as having no
        // number.
        return int.TryParse(s.AsSpan(0, i), out var num)
            ? (num, (i < s.Length ? s[i..] : "").ToLowerInvariant())
            : (null, s.ToLowerInvariant());
    }
}
