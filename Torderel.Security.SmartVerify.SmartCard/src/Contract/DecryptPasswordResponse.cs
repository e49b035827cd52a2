using System;
using System.Security;
using System.Text;
using Torderel.CalvaNor.Foundation;
using Torderel.CalvaNor.Foundation.Extensions;

namespace Torderel.Security.SmartVerify.SmartCard.Contract
{
    /// <summary>
    /// contains the decrypted password or an error state
    /// </summary>
    public class DecryptPasswordResponse
    {
        /// <summary>
        /// The SecureString is stored as given. ToString does not read it.
        /// </summary>
        public DecryptPasswordResponse(ErrorStateEnum errorStateEnum, SecureString password, Exception exception = null)
        {
            ErrorState = errorStateEnum;
            Password = password;
            Exception = exception;
        }

        public override string ToString()
        {
            // Create StringBuilder to build the string representation
            StringBuilder stringBuilder = new StringBuilder();

            // Append newlines for formatting
            stringBuilder.Append("\n\n");
            stringBuilder.Append("DecryptPasswordResponse:\n");

            // Append ErrorState and its string representation
            stringBuilder.Append("\tErrorState = " + ErrorState.ToString() + "\n");

            // The password never reaches the output, not even as a hash
            stringBuilder.Append("\tPassword = ***\n");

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

        public SecureString Password { get; }
        public ErrorStateEnum ErrorState { get; }
        public Exception Exception { get; }

        /// <summary>
        /// Only a decryption failure or an exception can occur here, because decryption needs no
        /// certificate lookup.
        /// </summary>
        public enum ErrorStateEnum
        {
            Successful,
            DecryptionError,
            Exception
        }
    }
}
