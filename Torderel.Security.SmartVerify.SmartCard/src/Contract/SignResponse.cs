using System;
using System.Text;
using Torderel.CalvaNor.Foundation.Extensions;

namespace Torderel.Security.SmartVerify.SmartCard.Contract
{
    /// <summary>
    /// contains the signed response or an error state
    /// </summary>
    public class SignResponse
    {
        /// <summary>
        /// The signed response is kept as a string, and Verify takes this whole object back as its
        /// input.
        /// </summary>
        public SignResponse(ErrorStateEnum errorStateEnum, string signedResponse, Exception exception = null)
        {
            ErrorState = errorStateEnum;
            Response = signedResponse;
            Exception = exception;
        }

        public override string ToString()
        {
            // Create StringBuilder to build the string representation
            StringBuilder stringBuilder = new StringBuilder();

            // Append newlines for formatting
            stringBuilder.Append("\n\n");
            stringBuilder.Append("SignResponse:\n");

            // Append ErrorState and its string representation
            stringBuilder.Append("\tErrorState = " + ErrorState.ToString() + "\n");

            // Append the response only as a hash
            string response = Response.ToBytes(Encoding.UTF8).ComputeSha512Hash().ToHexStringUpperCase();
            // Only a SHA-512 digest of the UTF-8 bytes is logged. That is enough to match a
            // signature across log lines without writing out the signature itself.
            stringBuilder.Append("\tResponse as Sha512 Hash = " + response + "\n");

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

        public string Response { get; }
        public ErrorStateEnum ErrorState { get; }
        public Exception Exception { get; }

        /// <summary>
        /// The certificate states mirror those of UserNameResponse, because signing needs the same
        /// single authentication certificate.
        /// </summary>
        public enum ErrorStateEnum
        {
            Successful,
            NoAuthenticationCertificate,
            MultipleAuthenticationCertificates,
            WrongKeyContainerName,
            SigningError,
            Exception
        }
    }
}
