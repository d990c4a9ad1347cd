namespace ValbeTo.Shared.Signing;

/// <summary>
/// The library (PKCS#11 module) that holds a certificate's key.
/// </summary>
public interface ISignatureLibrary
{
    /// <summary>
    /// True when the token asks for a PIN before it signs.
    /// </summary>
    bool IsPinRequired { get; }
}
