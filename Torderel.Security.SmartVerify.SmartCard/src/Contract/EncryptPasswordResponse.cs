using System;
using System.Text;
using Torderel.CalvaNor.Foundation.Extensions;

namespace Torderel.Security.SmartVerify.SmartCard.Contract
{
    /// <summary>
    /// contains the encrypted password or an error state
    /// </summary>
    public class EncryptPasswordResponse
    {
        /// <summary>
        /// The byte array is stored by reference, not copied, so later changes by the caller show
        /// through EncryptedPasswordCms.
        /// </summary>
        public EncryptPasswordResponse(ErrorStateEnum errorStateEnum, byte[] encryptedPasswordCms,
            Exception exception = null)
        {
            ErrorState = errorStateEnum;
            EncryptedPasswordCms = encryptedPasswordCms;
            Exception = exception;
        }

        public override string ToString()
        {
            // Create StringBuilder to build the string representation
            StringBuilder stringBuilder = new StringBuilder();

            // Append newlines for formatting
            stringBuilder.Append("\n\n");
            stringBuilder.Append("EncryptPasswordResponse:\n");

            // Append ErrorState and its string representation
            stringBuilder.Append("\tErrorState = " + ErrorState.ToString() + "\n");

            // Use the EncryptedPasswordCms property to get a string representation of the array
            string cmsAsString = EncryptedPasswordCms.ToHexStringUpperCase();
            // Unlike the user name and the password, the CMS bytes are written in full as
            // uppercase hex, not as a digest.
            stringBuilder.Append("\tEncryptedPasswordCms = " + cmsAsString + "\n");

            // Append Exception and its string representation
            if (Exception != null)
            {
                stringBuilder.Append("\tException = " + Exception?.ToString() + "\n");
            }
            else
            {
                stringBuilder.Append("\tException = null \n");
            }

            return stringBuilder.ToString();
        }

        public byte[] EncryptedPasswordCms { get; }
        public ErrorStateEnum ErrorState { get; }
        public Exception Exception { get; }

        /// <summary>
        /// The states split certificate lookup failures (authentication and crypt certificates, key
        /// container names) from a failure of the encryption itself. Exception covers anything else
        /// and pairs with a non-null Exception.
        /// </summary>
        public enum ErrorStateEnum
        {
            Successful,
            NoAuthenticationCertificate,
            MultipleAuthenticationCertificates,
            NoCryptCertificate,
            MultipleCryptCertificates,
            WrongKeyContainerName,
            DifferentUserIdsInKeyContainerNames,
            EncryptionError,
            Exception
        }
    }
}
