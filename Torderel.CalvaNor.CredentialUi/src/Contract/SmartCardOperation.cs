/*
 * Kinds of card operation that SmartCardActionArgs can name.
 */
#nullable enable

namespace Torderel.CalvaNor.CredentialUi.Contract
{
    public enum SmartCardOperation
    {
        Authenticate,
        Sign,
        Decrypt
    }
}
