/*
 * Derives a 24-hex-digit computer code from the Windows machine GUID and verifies license tokens
 * against it. Current hashes the GUID with SHA-256 and passes the first 24 hex digits to Format,
 * which normalizes them and groups them. Check splits a token into a base64 payload and a base64
 * RSA signature and verifies the signature with the embedded public key. It then checks the five
 * pipe-separated payload fields against the computer code and the clock. Read limits the file size
 * before the text reaches Check.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

static class Issuer
{
    // Public RSA key (XML) used to verify licenses.
    public const string Key =
@"<RSAKeyValue><Modulus>0+0Xb8UqE0yn6zGWRHRtTRDtlA0ueK9r5trUs8bYTbjGCTxCdlkt5xfGi/AiuGKA/BuN7yg8lU5OzYFh/hI/xHXbliCDufw9b/pA0jCnKILo2ajFLep2Gmlap51xBQSPvekAAeQOiWlh3iNbKT7FonRMsQ3Zmphd9BFhSZj3PQy7l2f1BqmDYcWfQXWQxwJjyLKW15saQQmFZegqloow0u9lYVnmbaPQZ5BHw+vq8EiSLIVPqXR0ZMrucPYxAQPSpGQIzd1MgaaQ6H5QlNvpR4qC4p4Ro+GyQF+/5BJ/B/Tv6bdf1eNipELcpjBTnyYR5wOGATlvLf2hCkRUO47MnTBw7JZ73Z3Be7jtHaAfzxRcH2se7XTRKeSGDM3YP/geMaN6/WueG3R8N9EAdhLMlGqOsjSndaWRBDnID9HbcuNUypxu1ruBuvji++1fWaFZFCIzPHsaBM9THNMoAf/hteT9HVJRTnBbMA/7kq34Tbxj+KHavI2nFBt+OOsaLeAt</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}

static class License
{
    // Deterministic fingerprint of the Windows installation. The short code the
    // customer sends is derived from it on every launch; no identifier is stored.
    public static string Current()
    {
        using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var k = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
        using (var sha = SHA256.Create())
        {
            // Parsing and then formatting with "N" gives 32 lowercase hex digits without braces or
            // hyphens, so differently written GUID strings give the same hash input.
            var machine = Guid.Parse((string)k.GetValue("MachineGuid")).ToString("N");
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes("PhotoManager.1." + machine));
            // SHA-256 yields 32 bytes, which BitConverter turns into 64 uppercase hex digits
            // joined by hyphens; after the hyphens are removed, the first 24 digits (12 bytes) go
            // to Format.
            return Format(BitConverter.ToString(hash).Replace("-", "").Substring(0, 24));
        }
    }

    public static string Format(string s)
    {
        // Accepts codes typed in lowercase or with spaces or hyphens; for example, "ab12-cd34 ..."
        // becomes "AB12CD34..." before the 24-digit check, and is then regrouped as six blocks of
        // four.
        s = s.Trim().ToUpperInvariant().Replace("-", "").Replace(" ", "");
        if (!Regex.IsMatch(s, "\\A[0-9A-F]{24}\\z")) throw new Exception("Проверьте код компьютера. Должно быть 24 символа.");
        return string.Join("-", Enumerable.Range(0, 6).Select(i => s.Substring(i * 4, 4)));
    }

    public static string Check(string token, string pc)
    {
        var p = token.Trim().Split('.');
        if (p.Length != 2) throw new Exception("Неверный файл лицензии.");
        var payload = Convert.FromBase64String(p[0]);
        using (var rsa = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey }))
        {
            rsa.FromXmlString(Issuer.Key);
            if (!rsa.VerifyData(payload, "SHA256", Convert.FromBase64String(p[1]))) throw new Exception("Подпись лицензии не совпадает.");
        }
        var f = Encoding.UTF8.GetString(payload).Split('|');
        // f[1] is compared as a string with pc, so the payload must carry the code in the same
        // grouped uppercase form that Format produces.
        if (f.Length != 5 || f[0] != "PMP1" || f[1] != pc) throw new Exception("Лицензия выпущена для другого компьютера.");
        var now = DateTime.UtcNow;
        // f[3] holds an issue time in ticks, and a clock that reads more than one day before it is
        // rejected; the one-day margin allows for clock drift.
        if (now.Ticks < long.Parse(f[3]) - TimeSpan.TicksPerDay) throw new Exception("Проверьте дату Windows.");
        var exp = long.Parse(f[4]);
        // An expiry of zero means the license never expires; any other value ends it at exactly
        // that UTC tick.
        if (exp != 0 && now.Ticks >= exp) throw new Exception("Срок лицензии истёк.");
        return exp == 0 ? "Бессрочно" : "До " + new DateTime(exp, DateTimeKind.Utc).ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    }

    public static string Read(string path)
    {
        // Rejects files larger than 4096 bytes before reading the whole file into memory.
        if (new FileInfo(path).Length > 4096) throw new Exception("Слишком большой файл.");
        return File.ReadAllText(path);
    }
}
