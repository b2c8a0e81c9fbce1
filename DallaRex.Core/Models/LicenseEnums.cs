namespace DallaRex.Core.Models;

/// <summary>Nivelul licenței active.</summary>
public enum LicenseTier
{
    Free,
    PremiumAdmin
}

/// <summary>
/// Aria pe care o deblochează licența. GenerateKey signs the upper-cased member name, so a member
/// is never renamed and no member aliases another.
/// </summary>
public enum LicenseScope
{
    Full,
    SoftwareOnly,
    UsbOnly
}
