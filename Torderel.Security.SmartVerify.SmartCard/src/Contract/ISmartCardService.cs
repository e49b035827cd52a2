using System;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.Security.SmartVerify.SmartCard.Contract
{
    /// <summary>
    /// Interface for interacting with a smart card.
    /// </summary>
    public interface ISmartCardService
    {
        /// <summary>
        /// Retrieve the user's name from the smart card.
        /// </summary>
        /// <returns>A UserNameResponse object containing the user's name.</returns>
        UserNameResponse GetUserName();

        /// <summary>
        /// Encrypt the user's Password for Smartcard Login.
        /// </summary>
        EncryptPasswordResponse EncryptPassword(SecureString plaintextPassword);

        /// <summary>
        /// Decrypt of a Password for Smartcard Login Password.
        /// </summary>
        DecryptPasswordResponse DecryptPassword(byte[] encryptedPasswordCms);

        /// <summary>
        /// Encrypt the provided text using the smart card.
        /// </summary>
        /// <param name="text">The text to be encrypted.</param>
        /// <param name="pubCert">The public key certificate in base64-encoded format.</param>
        /// <returns>An EncryptResponse object containing the encrypted response.</returns>
        EncryptResponse Encrypt(SecureString text, string pubCert);

        /// <summary>
        /// Sign the provided data using the smart card.
        /// </summary>
        /// <param name="dataToSign">The data to be signed.</param>
        /// <returns>A SignResponse object containing the signed response.</returns>
        SignResponse Sign(byte[] dataToSign);

        /// <summary>
        /// Verify the signature of a signed response using the smart card.
        /// </summary>
        /// <param name="signedResponse">The signed response to be verified.</param>
        /// <returns>A VerifyResponse object containing the result of the signature verification.</returns>
        VerifyResponse Verify(SignResponse signedResponse);

        /// <summary>
        /// Authenticate a user using the provided PIN and certificate.
        /// </summary>
        AuthenticateResponse Authenticate(SecureString pin, X509Certificate2 certificate);

        /// <summary>
        /// Event triggered when the state of the smart card changes.
        /// </summary>
        event EventHandler<SmartCardState> SmartCardStateChanged;

        /// <summary>
        /// Event triggered when the keyboard mode changes.
        /// </summary>
        event EventHandler<KeyboardMode> KeyboardModeChanged;

        /// <summary>
        /// Indicates whether the CalvaNor smart card service is currently available.
        /// </summary>
        public bool IsCalvaNorAvailable { get; }
    }
}
