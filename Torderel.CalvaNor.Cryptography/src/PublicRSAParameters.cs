namespace Torderel.CalvaNor.Cryptography
{
  /// <summary> 
  /// Public rsa key parameters
  /// Actual public key parameters of an RSA algorithm.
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
