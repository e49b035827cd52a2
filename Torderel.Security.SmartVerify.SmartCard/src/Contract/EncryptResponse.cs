/*
 * Holds the result of an encryption call: an error state, the encrypted text and an optional
 * exception. The constructor sets all three once, and getter-only properties expose them. ToString
 * lays them out as a tab-indented block that starts after two blank lines.
 */
using System;
using System.Text;

namespace Torderel.Security.SmartVerify.SmartCard.Contract
{
    /// <summary>
    /// contains the encrypted response or an error state
    /// </summary>
    public class EncryptResponse
    {
        /// <summary>
        /// No argument is checked, and the error state is not tied to whether a response or
        /// exception is present, so callers should read ErrorState first.
        /// </summary>
        public EncryptResponse(ErrorStateEnum errorStateEnum, string encryptedResponse, Exception exception = null)
        {
            ErrorState = errorStateEnum;
            Response = encryptedResponse;
            Exception = exception;
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();

            stringBuilder.Append("\n\n");
            stringBuilder.Append("EncryptResponse:\n");

            // Append ErrorState and its string representation
            stringBuilder.Append("\tErrorState = " + ErrorState.ToString() + "\n");

            // Append the response
            stringBuilder.Append("\tResponse = " + Response + "\n");

            // Append Exception and its string representation
            if (Exception != null)
            {
                stringBuilder.Append("\tException = " + Exception?.ToString() + "\n");
            }
            else
            {
                // With no exception, the literal "null" is written, so the Exception line is
                // always present in the output.
                stringBuilder.Append("\tException = null \n");
            }

            return stringBuilder.ToString();
        }

        public string Response { get; }
        public ErrorStateEnum ErrorState { get; }
        public Exception Exception { get; }

        /// <summary>
        /// Successful is the first member and so has value 0, which means a default ErrorStateEnum
        /// reads as Successful.
        /// </summary>
        public enum ErrorStateEnum
        {
            Successful,
            EncryptionError,
            Exception
        }
    }
}
