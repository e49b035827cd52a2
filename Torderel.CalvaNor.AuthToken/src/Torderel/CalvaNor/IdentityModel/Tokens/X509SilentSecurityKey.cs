/*
 * Exposes a certificate as an asymmetric signing key whose private key is fetched silently from
 * the current-user store on first need. The constructor wraps the certificate in an
 * X509SecurityKey, which answers key size and JWK thumbprint questions. It also installs
 * X509SilentSecurityKeyCryptoProviderFactory as the key's custom crypto provider, so signature
 * providers for this key come from that factory. Every private-key status check goes through the
 * lazily resolved PrivateKey.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Torderel.CalvaNor.Cryptography;
using Torderel.CalvaNor.Cryptography.X509Certificates;
using Microsoft.IdentityModel.Tokens;

namespace Torderel.CalvaNor.IdentityModel.Tokens;

/// <inheritdoc />
/// <summary>
/// SecurityKey that can be used for SignWithCertificate.
/// </summary>
public class X509SilentSecurityKey : AsymmetricSecurityKey
{
    /// <summary>
    /// Constructor - You have to specify the certificate to be used.
    /// </summary>
    /// <param name="certificate"> X509Certficate2 </param>
    public X509SilentSecurityKey(X509Certificate2 certificate)
    {
        _x509SecurityKey = new X509SecurityKey(certificate);

        // Set the factory for SilentSiginingCryptoProvider    
        CryptoProviderFactory.CustomCryptoProvider = new X509SilentSecurityKeyCryptoProviderFactory(SilentMode.Silent);
    }

    /// <summary>
    /// Set in the constructor and never cleared; the null-forgiving uses rely on that.
    /// </summary>
    private X509SecurityKey? _x509SecurityKey;
    private AsymmetricAlgorithm? _privateKey;
    private bool _privateKeyAvailabilityDetermined;
    private object ThisLock => _thisLock;
    private object _thisLock = new object();
    public AsymmetricAlgorithm? PrivateKey
    {
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "StyleCop.CSharp.OrderingRules",
            "SA1202:ElementsMustBeOrderedByAccessCutomized",
            Justification = "Reviewed. Suppression is OK here.")]
        get
        {
            // Double-checked locking resolves the key once. A null result is cached too, so a
            // missing key is not looked up again.
            if (!_privateKeyAvailabilityDetermined)
            {
                lock (ThisLock)
                {
                    if (!_privateKeyAvailabilityDetermined)
                    {
                        // The lookup asks for silent mode, the same mode given to the factory in
                        // the constructor.
                        _privateKey = _x509SecurityKey!.Certificate.GetRSA(SilentMode.Silent, StoreLocation.CurrentUser);
                        _privateKeyAvailabilityDetermined = true;
                    }
                }
            }

            return _privateKey;
        }
    }

    public override int KeySize => _x509SecurityKey!.KeySize;

    [Obsolete("HasPrivateKey method is deprecated, please use PrivateKeyStatus.")]
    public override bool HasPrivateKey => PrivateKey != null;

    /// <summary>
    /// Reading this triggers the one-time private key lookup.
    /// </summary>
    public override PrivateKeyStatus PrivateKeyStatus
    {
        get
        {
            if (PrivateKey != null)
            {
                return PrivateKeyStatus.Exists;
            }

            return PrivateKeyStatus.DoesNotExist;
        }
    }

    public override bool CanComputeJwkThumbprint()
    {
        return _x509SecurityKey!.CanComputeJwkThumbprint();
    }

    public override byte[] ComputeJwkThumbprint()
    {
        return _x509SecurityKey!.ComputeJwkThumbprint();
    }

    /// <summary>
    /// Two keys are equal when their certificates have the same thumbprint.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is not X509SilentSecurityKey x509SilentSecurityKey)
        {
            return false;
        }

        return x509SilentSecurityKey._x509SecurityKey!.Certificate.Thumbprint!.ToString() == _x509SecurityKey!.Certificate.Thumbprint!.ToString();
    }

    public override int GetHashCode()
    {
        return _x509SecurityKey!.GetHashCode();
    }
}
