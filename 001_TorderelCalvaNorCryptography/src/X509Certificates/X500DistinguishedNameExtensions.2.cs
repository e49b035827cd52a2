using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.CalvaNor.Cryptography.X509Certificates;

public static class X500DistinguishedNameExtensions
{
    /// <summary>
    /// Breaks a distinguished name into one single-RDN name per line of its newline-separated
    /// decoding. Blank lines are dropped, so an empty subject yields an empty list.
    /// </summary>
    internal static List<X500DistinguishedName> Split(this X500DistinguishedName dn)
    {
        List<X500DistinguishedName> X500DistinguishedNameList = new List<X500DistinguishedName>();
        foreach (string relativeDistinguishedName in dn.Decode(X500DistinguishedNameFlags.UseNewLines).Split(new string[]{System.Environment.NewLine}, System.StringSplitOptions.RemoveEmptyEntries))
        {
            X500DistinguishedNameList.Add(new X500DistinguishedName(relativeDistinguishedName));
        }
        return X500DistinguishedNameList;
    }

    /// <summary>
    /// Wraps each single-RDN piece from Split, in the order that decoding produced them.
    /// </summary>
    public static List<X500RelativeDistinguishedName> GetRelativeDistinguishedNames(this X500DistinguishedName dn)
    {
        List<X500RelativeDistinguishedName> relativeDistinguishedNameList = new List<X500RelativeDistinguishedName>();
        foreach (X500DistinguishedName x500DistinguishedName in dn.Split())
        {
            relativeDistinguishedNameList.Add(new X500RelativeDistinguishedName(x500DistinguishedName));
        }
        return relativeDistinguishedNameList;
    }
}
