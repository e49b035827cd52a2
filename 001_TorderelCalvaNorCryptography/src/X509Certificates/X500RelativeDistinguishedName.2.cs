using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.CalvaNor.Cryptography.X509Certificates;

/// <summary>
/// One relative distinguished name held as a one-element X500DistinguishedName. Every constructor
/// and CopyFrom checks that there is exactly one element and parses it into AttributeName and
/// AttributeValue.
/// </summary>
public class X500RelativeDistinguishedName
{
    private readonly X500DistinguishedName _data;

    public string AttributeName { get; private set; }

    public string AttributeValue { get; private set; }

    private void _Initialize()
    {
        _CheckX500DistinguishedName();
        _ExtractAttributeNameAndAttributeValue();
    }

    private void _CheckX500DistinguishedName()
    {
        // Rejects data that decodes to zero or to several RDNs, so the parsed name and value
        // always describe the whole object.
        if (_data.Split().Count != 1)
        {
            throw new InvalidOperationException($"invalid relative distinguished name: '{_data.Name}'");
        }
    }

    private void _ExtractAttributeNameAndAttributeValue()
    {
        string[] array = _data.Decode(X500DistinguishedNameFlags.UseNewLines).Split(new string[]{System.Environment.NewLine}, System.StringSplitOptions.RemoveEmptyEntries);
        if (array.Length != 1)
        {
            throw new InvalidOperationException($"invalid relative distinguished name: '{_data.Name}'");
        }
        // The split is limited to two parts, so a value that itself contains '=' stays whole. For
        // example, "CN=a=b" gives name "CN" and value "a=b".
        string[] array2 = array[0].Split(new char[]{'='}, 2);
        if (array2.Length != 2)
        {
            throw new InvalidOperationException($"invalid relative distinguished name: '{_data.Name}'");
        }
        // Only the name is trimmed. The value keeps whatever text the decoder produced after '='.
        AttributeName = array2[0].Trim();
        AttributeValue = array2[1];
    }

    public X500RelativeDistinguishedName(AsnEncodedData encodedRelativeDistinguishedName)
    {
        _data = new X500DistinguishedName(encodedRelativeDistinguishedName);
        _Initialize();
    }

    public X500RelativeDistinguishedName(byte[] encodedRelativeDistinguishedName)
    {
        _data = new X500DistinguishedName(encodedRelativeDistinguishedName);
        _Initialize();
    }

    public X500RelativeDistinguishedName(X500RelativeDistinguishedName relativeDistinguishedName)
    {
        _data = new X500DistinguishedName(relativeDistinguishedName._data);
        _Initialize();
    }

    public X500RelativeDistinguishedName(string relativeDistinguishedName, X500DistinguishedNameFlags flags)
    {
        _data = new X500DistinguishedName(relativeDistinguishedName, flags);
        _Initialize();
    }

    public void CopyFrom(AsnEncodedData asnEncodedData)
    {
        // Replaces the held encoding and then reparses it, so data that is not a single RDN throws
        // only after _data has been overwritten.
        _data.CopyFrom(asnEncodedData);
        _Initialize();
    }

    public string Format(bool multiLine)
    {
        return _data.Format(multiLine);
    }

    public Oid Oid => _data.Oid;

    public byte[] RawData => _data.RawData;

    public string Name => _data.Name;

    /// <returns>the decoded name, as a string.</returns>
    /// <param name="flags">
    /// A bitwise combination of the enumeration values that specify how to decode the object.
    /// </param>
    /// <exception cref="ArgumentException">
    /// <paramref name="flags"/> contains an invalid enumeration value.
    /// </exception>
    /// <exception cref="CryptographicException">
    /// An error occurred while decoding.
    /// </exception>
    public string Decode(X500DistinguishedNameFlags flags)
    {
        return _data.Decode(flags);
    }
}
