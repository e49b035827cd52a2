using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.CalvaNor.Cryptography.X509Certificates;

public static class X500DistinguishedNameExtensions
{
    /// <summary>
    /// Splits an <see cref="X500DistinguishedName"/> into multiple <see cref="X500DistinguishedName"/> instances,
    /// one instance per element.
    ///
    /// Example. 'OU=Test1, C=Germany, O=TORDEREL' will get split into three
    /// X500DistinguishedName instances: 'OU=Test1', 'C=Germany', 'O=TORDEREL'
    /// </summary>
    /// <remarks>
    /// Useful for splitting a whole DistinguishedName into its elements, e.g. OID,
    /// TORDEREL serial number, organisational unit, ...
    /// Blank lines are dropped, so an empty subject yields an empty list.
    /// </remarks>
    internal static List<X500DistinguishedName> Split(this X500DistinguishedName dn)
    {
        var result = new List<X500DistinguishedName>();
        // Decoding with UseNewLines puts each RDN on its own line, and RemoveEmptyEntries drops
        // the blank lines between them.
        var lines = dn.Decode(X500DistinguishedNameFlags.UseNewLines)
            .Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

        foreach (var line in lines)
        {
            // Each line is parsed again as a distinguished name, giving one single-element name
            // per RDN.
            result.Add(new X500DistinguishedName(line));
        }

        return result;
    }

    /// <summary>
    /// Returns all RDNs (relative distinguished names) for the given X500DistinguishedName.
    /// Output for (OU=Test1, C=Germany, O=TORDEREL):
    /// [0] => (OU=Test1)
    /// [1] => (C=Germany)
    /// [2] => (O=TORDEREL)
    /// Wraps each single-RDN piece from Split, in the order that decoding produced them.
    /// </summary>
    public static List<X500RelativeDistinguishedName> GetRelativeDistinguishedNames(this X500DistinguishedName dn)
    {
        var rdns = new List<X500RelativeDistinguishedName>();

        // Each part is checked by the X500RelativeDistinguishedName constructor, which throws if a
        // part holds more than one element.
        foreach (var item in dn.Split())
        {
            rdns.Add(new X500RelativeDistinguishedName(item));
        }

        return rdns;
    }
}
