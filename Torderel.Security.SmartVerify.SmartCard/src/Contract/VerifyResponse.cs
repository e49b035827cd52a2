/*
 * Holds the result of a signature verification: an error state, a verified flag and an optional
 * exception. The constructor fixes all three, and getter-only properties expose them. ToString
 * writes them as a tab-indented block after two blank lines, and the Exception line appears
 * whether or not an exception was given.
 */
using System;
using System.Text;

namespace Torderel.Security.SmartVerify.SmartCard.Contract
{
    public class VerifyResponse
    {
        /// <summary>
        /// IsVerified and ErrorState are stored independently, so for example Successful with
        /// isVerified false can be built, and callers may need to check both.
        /// </summary>
        public VerifyResponse(ErrorStateEnum errorStateEnum, bool isVerified, Exception exception = null)
        {
            ErrorState = errorStateEnum;
            IsVerified = isVerified;
            Exception = exception;
        }

        /// <summary>
        /// For a failed check with no exception, the text after the two newlines is
        /// "VerifyResponse:", then "\tErrorState = VerificationError", "\tIsVerified = False" and
        /// "\tException = null ".
        /// </summary>
        public override string ToString()
        {
            // Create StringBuilder to build the string representation
            StringBuilder stringBuilder = new StringBuilder();

            // Append newlines for formatting
            stringBuilder.Append("\n\n");
            stringBuilder.Append("VerifyResponse:\n");

            // Append ErrorState and its string representation
            stringBuilder.Append("\tErrorState = " + ErrorState.ToString() + "\n");

            // Append IsVerified and its string representation
            stringBuilder.Append("\tIsVerified = " + IsVerified.ToString() + "\n");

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


        public bool IsVerified { get; }
        public ErrorStateEnum ErrorState { get; }
        public Exception Exception { get; }


        /// <summary>
        /// Successful has value 0, so an unset ErrorStateEnum reads as Successful.
        /// </summary>
        public enum ErrorStateEnum
        {
            Successful,
            VerificationError,
            Exception
        }
    }
}
