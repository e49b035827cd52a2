/*
 * Checks the ToString output of two response types. A successful password decryption must not
 * contain the hex SHA-512 digest of the password. A user-name response with a null name still
 * formats and includes its exception's message.
 */
using System.Security.Cryptography;
using System.Text;
using Torderel.CalvaNor.Foundation.Extensions;
using Torderel.Security.SmartVerify.SmartCard.Contract;

namespace Security.Tests.SmartCard;

public class ResponseLogTests
{
    [Fact]
    public void ResponsesAsLogged_HideThePasswordAndTakeANullUserName()
    {
        var password = Encoding.UTF8.GetBytes("geheim").ToSecureString(Encoding.UTF8);

        var decrypted = new DecryptPasswordResponse(DecryptPasswordResponse.ErrorStateEnum.Successful, password).ToString();
        // The digest is taken over the same UTF-8 bytes that went into the secure string.
        Assert.DoesNotContain(Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes("geheim"))), decrypted);

        var noName = new UserNameResponse(UserNameResponse.ErrorStateEnum.Exception, null, new InvalidOperationException("kein Name")).ToString();
        Assert.Contains("kein Name", noName);
    }
}
