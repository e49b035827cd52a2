namespace Torderel.CalvaNor.Cryptography
{
  /// <summary> 
  /// Public rsa key parameters
  /// </summary>
  public class PublicRSAParameters
  {
    /// <summary>
    /// public key modulo
    /// </summary>
    public byte[] Modulus { get; set; }

    /// <summary>
    /// public key exponent
    /// </summary>
    public byte[] Exponent { get; set; }
  }
}
