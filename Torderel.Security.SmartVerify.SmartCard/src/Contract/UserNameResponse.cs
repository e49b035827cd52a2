using System;
using System.Text;
using Torderel.CalvaNor.Foundation.Extensions;

namespace Torderel.Security.SmartVerify.SmartCard.Contract
{
    /// <summary>
    /// contains the username or error state
    /// </summary>
    public class UserNameResponse
    {
        /// <summary>
        /// All three values are stored exactly as given. On error paths userName may be null, and
        /// exception is null on success.
        /// </summary>
        public UserNameResponse(ErrorStateEnum errorState, string userName, Exception exception = null)
        {
            ErrorState = errorState;
            UserName = userName;
            Exception = exception;
        }

        public override string ToString()
        {
            // Create StringBuilder to build the string representation
            StringBuilder stringBuilder = new StringBuilder();

            // Append newlines for formatting
            stringBuilder.Append("\n\n");
            stringBuilder.Append("UserNameResponse:\n");

            // Append ErrorState and its string representation
            stringBuilder.Append("\tErrorState = " + ErrorState.ToString() + "\n");

            // Append the user name only as a hash
            string username = UserName?.ToBytes(Encoding.UTF8).ComputeSha512Hash().ToHexStringUpperCase();
            // The name is logged only as an uppercase hex SHA-512 digest of its UTF-8 bytes. Log
            // lines for the same user can still be matched without the name itself showing.
            stringBuilder.Append("\tUserName as Sha512 Hash = " + username + "\n");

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


        public string UserName { get; }
        public ErrorStateEnum ErrorState { get; }
        public Exception Exception { get; }

        /// <summary>
        /// Numeric values follow declaration order, so inserting a member shifts every later value.
        /// </summary>
        public enum ErrorStateEnum
        {
            Successful,
            NoAuthenticationCertificate,
            MultipleAuthenticationCertificates,
            WrongKeyContainerName,
            Exception
        }
    }
}
