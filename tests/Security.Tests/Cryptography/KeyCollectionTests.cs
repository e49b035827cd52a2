/*
 * Builds smart-card keys whose certificates differ in issuer and subject serial number. It checks
 * how CryptographicKeyCollection filters them by the key type encoded in the key name and by key
 * spec. Each filter returns a collection, so the calls chain.
 */
using System.Security.Cryptography;
using Torderel.CalvaNor.Cryptography;

namespace Security.Tests.Cryptography;

public class KeyCollectionTests
{
    /// <summary>
    /// Hardware and removable together describe a card provider; the software key differs from the
    /// card keys only here.
    /// </summary>
    private const ProviderImplementation Card = ProviderImplementation.Hardware | ProviderImplementation.Removable;

    /// <summary>
    /// The name carries the key type prefix and user id, the certificate's serial number is userId,
    /// and its issuer common name is the given issuer.
    /// </summary>
    private static CryptographicKey Key(string name, string issuer, KeyNumber keySpec = KeyNumber.Signature,
        ProviderImplementation implementation = Card, string userId = "150")
    {
        var certificate = CertificateNameTests.Certificate($"CN=Key, SERIALNUMBER={userId}", $"CN={issuer}, O=TORDEREL");
        return CryptographicKey.Create(CryptographicContext.User, "Microsoft Base Smart Card Crypto Provider",
            ProviderType.CspRsaFull, name, keySpec, KeyAlgorithm.Rsa, implementation, 2048, certificate);
    }

    [Fact]
    public void MachineSignatureKey_IsFoundAsTheAuthTokenPluginAsksForIt()
    {
        // The first key is the one meant to survive; each other key differs from it in one
        // respect: key spec, issuer, implementation, the id in its name, or its prefix.
        var machine = Key("m;150", "CA TORDEREL DV");
        var keys = new CryptographicKeyCollection(new[]
        {
            machine,
            Key("m;150", "CA TORDEREL DV", KeyNumber.Exchange),
            Key("m;150", "CA TORDEREL STD"),
            Key("m;150", "CA TORDEREL DV", implementation: ProviderImplementation.Software),
            Key("m;151", "CA TORDEREL DV"),
            Key("s;150", "CA TORDEREL DV"),
        });

        var found = keys.FindByTorderelKeyAttribute(TorderelKeyType.Machine, true).FindByKeyAttribute(KeyNumber.Signature);

        Assert.Same(machine, Assert.Single(found));
        // An RSA algorithm makes Create return the RSA-specific key type.
        Assert.IsType<RSACryptographicKey>(machine);
    }

    [Fact]
    public void UserAndElsterKeys_AreToldApartByTheirNameSuffix()
    {
        var current = Key("s;19990437", "CA TORDEREL STD", userId: "19990437");
        var wallet = Key("e;19990437;01", "CA TORDEREL BT", userId: "19990437");
        var history = Key("s;19990437;03", "CA TORDEREL INT", userId: "19990437");
        var elster = Key("s;19990437;23", "CA TORDEREL STD", userId: "19990437");
        var payment = Key("s;19990437;24", "CA TORDEREL INS", userId: "19990437");
        var keys = new CryptographicKeyCollection(new[] { current, wallet, history, elster, payment });

        // With true, the name with no numeric suffix and the one ending in 01 remain; without it,
        // the one ending in 03 joins them.
        Assert.Equal(new[] { current, wallet }, keys.FindByTorderelKeyAttribute(TorderelKeyType.User, true));
        Assert.Equal(new[] { current, wallet, history }, keys.FindByTorderelKeyAttribute(TorderelKeyType.User));
        // Suffixes 23 and 24 mark the other two types, and those keys are not returned as user
        // keys.
        Assert.Equal(new[] { elster }, keys.FindByTorderelKeyAttribute(TorderelKeyType.Elster));
        Assert.Equal(new[] { payment }, keys.FindByTorderelKeyAttribute(TorderelKeyType.Payment));
        // Combined flags return the union, in the collection's original order.
        Assert.Equal(new[] { current, wallet, history, elster },
            keys.FindByTorderelKeyAttribute(TorderelKeyType.User | TorderelKeyType.Elster));
    }
}
