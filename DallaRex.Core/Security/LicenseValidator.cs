/*
 * Checks and builds license keys made of a text prefix plus a truncated HMAC-SHA256 hex signature
 * keyed by SecretSalt. ValidateKey cleans the key and hardware id, picks a branch by prefix,
 * recomputes each accepted signature form and returns validity, scope, a display name and a
 * message. GenerateKey and GenerateGlobalEnterpriseKey build keys through the same
 * GenerateSignature and FormatKey, so any change to the signature inputs, salt or length has to be
 * mirrored in ValidateKey or keys already handed out stop validating.
 */
using System;
using System.Security.Cryptography;

namespace DallaRex.Core.Security;

public static class LicenseValidator
{
    /// <summary>
    /// Every signature uses this as the HMAC key, so changing it invalidates every key already
    /// generated.
    /// </summary>
    private const string SecretSalt = "REPLACE_WITH_LICENSE_SIGNING_KEY";

    /// <summary>
    /// Failure results still carry LicenseScope.Full, so callers must check IsValid before trusting
    /// Scope.
    /// </summary>
    public static (bool IsValid, DallaRex.Core.Models.LicenseScope Scope, string UserName, string Message) ValidateKey(string key, string currentHwid)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return (false, DallaRex.Core.Models.LicenseScope.Full, string.Empty, "Cheia de licență nu poate fi goală.");
        }

        // Spaces and dashes are removed and letters uppercased, so a formatted key like
        // SO-FULL-1A2B-3C4D-5E6F becomes SOFULL1A2B3C4D5E6F (18 characters) and passes the length
        // check.
        string cleanKey = key.Trim().ToUpperInvariant().Replace(" ", "").Replace("-", "");
        // A six-character prefix plus the twelve signature characters GenerateKey emits gives 18,
        // above this 16 minimum.
        if (cleanKey.Length < 16)
        {
            return (false, DallaRex.Core.Models.LicenseScope.Full, string.Empty, "Formatul cheii de licență este invalid.");
        }

        // The hardware id is cleaned exactly as in GenerateKey, so casing, spaces and dashes in it
        // do not change the signature; a null id is treated as empty.
        string cleanHwid = (currentHwid ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", "").Replace("-", "");

        // 1. Verificare Cheie Master Administrator (Administrator de Sistem)
        // Format: SOMSTR + 10 caractere hex
        if (cleanKey.StartsWith("SOMSTR"))
        {
            string signature = cleanKey.Substring(6);
            string masterExpectedSignature = GenerateSignature("MASTER_ADMIN_TORBERIO", SecretSalt, 10);
            
            // Because StartsWith is used with a 10-character expected value, the 12-character
            // master signature from GenerateKey also matches, as both are leading slices of the
            // same hash.
            if (signature.StartsWith(masterExpectedSignature))
            {
                return (true, DallaRex.Core.Models.LicenseScope.Full, "Administrator de Sistem (Licență Master)", "Licență Master Administrator Activă (Acces Complet).");
            }
        }

        // 1.5. Verificare Licență Globală Enterprise / Admin — Doar Software
        // Format: SOPROG + 12 caractere hex
        if (cleanKey.StartsWith("SOPROG") || cleanKey.StartsWith("SOSOFT"))
        {
            string signature = cleanKey.Substring(6);
            string globalSoftwareSignature1 = GenerateSignature(cleanHwid + "_SOFTWAREONLY", SecretSalt, 12);
            string globalSoftwareSignature2 = GenerateSignature(cleanHwid + "_SOFTWARE_ONLY", SecretSalt, 12);

            // Both suffix spellings are accepted; GenerateKey appends the uppercased enum name,
            // which produces the SOFTWAREONLY form, and SOSOFT keys go through the same checks as
            // SOPROG.
            if (signature.Equals(globalSoftwareSignature1, StringComparison.OrdinalIgnoreCase) || 
                signature.Equals(globalSoftwareSignature2, StringComparison.OrdinalIgnoreCase))
            {
                return (true, DallaRex.Core.Models.LicenseScope.SoftwareOnly, $"PC Protejat ({currentHwid})", "Licență Activă (Exclusiv Modul Instalare Programe).");
            }

            // Verificare Licență Enterprise Generică (Globală pentru orice PC)
            string entSoftwareSignature1 = GenerateSignature("ENTERPRISE_GLOBAL_ADMIN_SOFTWARE_ONLY", SecretSalt, 12);
            // These inputs contain no hardware id, so one key validates on any machine;
            // GenerateGlobalEnterpriseKey with SoftwareOnly produces the SOFTWAREONLY form.
            string entSoftwareSignature2 = GenerateSignature("ENTERPRISE_GLOBAL_ADMIN_SOFTWAREONLY", SecretSalt, 12);

            if (signature.Equals(entSoftwareSignature1, StringComparison.OrdinalIgnoreCase) || 
                signature.Equals(entSoftwareSignature2, StringComparison.OrdinalIgnoreCase))
            {
                return (true, DallaRex.Core.Models.LicenseScope.SoftwareOnly, "Licență Enterprise (Doar Programe)", "Licență Enterprise Activată (Exclusiv Instalare Programe).");
            }
        }

        // 1.6. Verificare Licență Globală Enterprise / Admin — Doar USB
        // Format: SOUSBS sau SOUSB + 12 caractere hex
        if (cleanKey.StartsWith("SOUSBS") || cleanKey.StartsWith("SOUSB"))
        {
            // SOUSBS has to be tested before SOUSB because SOUSB is its prefix; otherwise an S
            // would be kept as the first signature character.
            int prefixLength = cleanKey.StartsWith("SOUSBS") ? 6 : 5; // SOUSBS are 6 caractere, SOUSB are 5
            string signature = cleanKey.Substring(prefixLength);
            // GenerateKey with UsbOnly hashes the cleaned id plus _USBONLY, the first of these two
            // forms.
            string globalUsbSignature1 = GenerateSignature(cleanHwid + "_USBONLY", SecretSalt, 12);
            string globalUsbSignature2 = GenerateSignature(cleanHwid + "_USB_ONLY", SecretSalt, 12);

            if (signature.Equals(globalUsbSignature1, StringComparison.OrdinalIgnoreCase) || 
                signature.Equals(globalUsbSignature2, StringComparison.OrdinalIgnoreCase))
            {
                return (true, DallaRex.Core.Models.LicenseScope.UsbOnly, $"PC Protejat ({currentHwid})", "Licență Activă (Exclusiv Modul Stick-uri USB).");
            }

            // Verificare Licență Enterprise Generică USB (Globală pentru orice PC)
            string entUsbSignature1 = GenerateSignature("ENTERPRISE_GLOBAL_ADMIN_USB_ONLY", SecretSalt, 12);
            string entUsbSignature2 = GenerateSignature("ENTERPRISE_GLOBAL_ADMIN_USBONLY", SecretSalt, 12);

            if (signature.Equals(entUsbSignature1, StringComparison.OrdinalIgnoreCase) || 
                signature.Equals(entUsbSignature2, StringComparison.OrdinalIgnoreCase))
            {
                return (true, DallaRex.Core.Models.LicenseScope.UsbOnly, "Licență Enterprise (Doar USB)", "Licență Enterprise Activată (Exclusiv Stick-uri USB).");
            }
        }

        // 2. Verificare Licență Comercială / Activare HWID (Totală)
        // Acceptă prefixele SOFULL și SOPREM
        if (cleanKey.StartsWith("SOFULL") || cleanKey.StartsWith("SOPREM"))
        {
            string signature = cleanKey.Substring(6);
            
            // Verificare FULL
            string fullHwidFull = GenerateSignature(cleanHwid + "_FULL", SecretSalt, 12);
            // A signature over the bare hardware id, with no suffix, is also accepted as full
            // scope.
            string fullHwidClassic = GenerateSignature(cleanHwid, SecretSalt, 12);

            if (signature.Equals(fullHwidFull, StringComparison.OrdinalIgnoreCase) || 
                signature.Equals(fullHwidClassic, StringComparison.OrdinalIgnoreCase))
            {
                return (true, DallaRex.Core.Models.LicenseScope.Full, $"PC Protejat Full ({currentHwid})", "Licență Completă Activată (Programe + USB).");
            }

            // Verificare Licență Enterprise Generică Full (Globală pentru orice PC)
            string entFullSignature1 = GenerateSignature("ENTERPRISE_GLOBAL_ADMIN_FULL", SecretSalt, 12);
            // GenerateGlobalEnterpriseKey with Full hashes ENTERPRISE_GLOBAL_ADMIN_FULL, the first
            // of these two forms.
            string entFullSignature2 = GenerateSignature("ENTERPRISE_GLOBAL_ADMIN", SecretSalt, 12);

            if (signature.Equals(entFullSignature1, StringComparison.OrdinalIgnoreCase) || 
                signature.Equals(entFullSignature2, StringComparison.OrdinalIgnoreCase))
            {
                return (true, DallaRex.Core.Models.LicenseScope.Full, "Licență Enterprise Full", "Licență Enterprise Completă Activată.");
            }
        }

        // Reached when no prefix matched or a known prefix carried a non-matching signature, since
        // each branch falls through instead of returning on mismatch.
        return (false, DallaRex.Core.Models.LicenseScope.Full, string.Empty, "Cheia de licență nu corespunde acestui computer sau este invalidă.");
    }

    /// <summary>
    /// Generează o cheie matematică de licență corespunzătoare HWID-ului furnizat.
    /// </summary>
    public static string GenerateKey(string hwid, bool isMaster = false, DallaRex.Core.Models.LicenseScope scope = DallaRex.Core.Models.LicenseScope.Full)
    {
        if (isMaster)
        {
            // The dash in SO-MSTR is stripped on validation, leaving the SOMSTR prefix ValidateKey
            // looks for.
            string masterSig = GenerateSignature("MASTER_ADMIN_TORBERIO", SecretSalt, 12);
            return FormatKey("SO-MSTR", masterSig);
        }

        string cleanHwid = (hwid ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", "").Replace("-", "");
        string prefix = scope switch
        {
            DallaRex.Core.Models.LicenseScope.SoftwareOnly => "SO-PROG",
            DallaRex.Core.Models.LicenseScope.UsbOnly => "SO-USBS",
            _ => "SO-FULL"
        };

        // The uppercased enum name becomes the suffix, e.g. UsbOnly gives the cleaned id plus
        // _USBONLY, matching the suffix forms ValidateKey checks for each prefix.
        string sig = GenerateSignature(cleanHwid + "_" + scope.ToString().ToUpperInvariant(), SecretSalt, 12);
        return FormatKey(prefix, sig);
    }

    /// <summary>
    /// Generează o cheie agnostică de HWID (globală) pentru Administrator și distribuție enterprise.
    /// </summary>
    public static string GenerateGlobalEnterpriseKey(DallaRex.Core.Models.LicenseScope scope = DallaRex.Core.Models.LicenseScope.Full)
    {
        string prefix = scope switch
        {
            DallaRex.Core.Models.LicenseScope.SoftwareOnly => "SO-PROG",
            DallaRex.Core.Models.LicenseScope.UsbOnly => "SO-USBS",
            _ => "SO-FULL"
        };

        // No hardware id goes into this hash, which is why the same key is accepted on every
        // machine by the enterprise checks in ValidateKey.
        string sig = GenerateSignature("ENTERPRISE_GLOBAL_ADMIN_" + scope.ToString().ToUpperInvariant(), SecretSalt, 12);
        return FormatKey(prefix, sig);
    }

    private static string GenerateSignature(string input, string salt, int length)
    {
        using var sha256 = new HMACSHA256(System.Text.Encoding.UTF8.GetBytes(salt));
        // Input is uppercased before hashing, so signatures ignore case; SHA-256 yields 32 bytes,
        // which become 64 hex characters before truncation.
        byte[] hashBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input.ToUpperInvariant()));
        var sb = new System.Text.StringBuilder();
        foreach (byte b in hashBytes)
        {
            // X2 writes two uppercase hex digits per byte, matching the uppercased cleaned key
            // compared in ValidateKey.
            sb.Append(b.ToString("X2"));
        }
        string hash = sb.ToString();
        // A length above 64 returns the whole hash rather than failing.
        return hash.Length >= length ? hash.Substring(0, length) : hash;
    }

    private static string FormatKey(string prefix, string raw)
    {
        var sb = new System.Text.StringBuilder(prefix);
        for (int i = 0; i < raw.Length; i++)
        {
            // A dash goes before every fourth character starting at index 0, so prefix SO-FULL
            // with ABCDEF123456 gives SO-FULL-ABCD-EF12-3456.
            if (i % 4 == 0)
            {
                sb.Append('-');
            }
            sb.Append(raw[i]);
        }
        return sb.ToString();
    }
}
