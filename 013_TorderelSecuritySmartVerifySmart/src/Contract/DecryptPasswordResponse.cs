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
        /// The SecureString is stored as given. ToString reads it, so it must not be disposed while
        /// this response is still logged.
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

            // Append the password only as a hash
            using TracelessArray<byte> passwordBytes = Password.ToUnprotectedBytes(Encoding.UTF8);
            // The plaintext bytes live only in passwordBytes, which the using declaration disposes
            // when ToString returns. Only their SHA-512 digest reaches the output.
            string password = passwordBytes.Values.ComputeSha512Hash().ToHexStringUpperCase();
            stringBuilder.Append("\tPassword as Sha512 Hash = " + password + "\n");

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
