using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.CalvaNor.Cryptography.X509Certificates;

/// <summary>
/// Class representing a relative distinguished name.
/// One relative distinguished name held as a one-element X500DistinguishedName. Every constructor
/// and CopyFrom checks that there is exactly one element and parses it into AttributeName and
/// AttributeValue.
/// </summary>
public class X500RelativeDistinguishedName
{
    private readonly X500DistinguishedName _data;

    /// <summary>
    /// Attribute name, e.g. OU or CN.
    /// </summary>
    public string AttributeName { get; private set; }

    /// <summary>
    /// Attribute value, e.g. TORDEREL.
    /// </summary>
    public string AttributeValue { get; private set; }

    /// <summary>
    /// Every constructor and CopyFrom calls this, so the single-element rule and the parsed name
    /// and value always match _data.
    /// </summary>
    private void _Initialize()
    {
        _CheckX500DistinguishedName();
        _ExtractAttributeNameAndAttributeValue();
    }

    private void _CheckX500DistinguishedName()
    {
        var elements = _data.Split();

        // Throws when the data holds zero or several elements, so an empty name is rejected too.
        if (elements.Count != 1)
        {
            throw new InvalidOperationException("invalid relative distinguished name: '" + _data.Name + "'");
        }
    }

    private void _ExtractAttributeNameAndAttributeValue()
    {
        var decoded = _data.Decode(X500DistinguishedNameFlags.UseNewLines);

        // Decode() seems to add multiple \r\n (new lines) in between output and
        // because of this above Split() call returns multiple values
        var lines = decoded.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

        if (lines.Length != 1)
        {
            throw new InvalidOperationException("invalid relative distinguished name: '" + _data.Name + "'");
        }

        // OU = Test1
        // The split is limited to two parts, so a value that itself contains '=' stays whole. For
        // example, "CN=a=b" gives name "CN" and value "a=b".
        var nameAndValue = lines[0].Split(new char[] { '=' }, 2);

        if (nameAndValue.Length != 2)
        {
            throw new InvalidOperationException("invalid relative distinguished name: '" + _data.Name + "'");
        }

        // Only the name is trimmed; the value keeps any spaces left by the decoded form around
        // '='.
        AttributeName = nameAndValue[0].Trim();
        AttributeValue = nameAndValue[1];
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="X500RelativeDistinguishedName"/> class.
    /// </summary>
    /// <param name="encodedRelativeDistinguishedName">The encoded relative distinguished name which should be used, e.g. 'OU = Tes'1.</param>
    public X500RelativeDistinguishedName(AsnEncodedData encodedRelativeDistinguishedName)
    {
        _data = new X500DistinguishedName(encodedRelativeDistinguishedName);
        _Initialize();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="X500RelativeDistinguishedName"/> class.
    /// </summary>
    /// <param name="encodedRelativeDistinguishedName">The encoded relative distinguished name which should be used, e.g. 'OU = Tes'1.</param>
    public X500RelativeDistinguishedName(byte[] encodedRelativeDistinguishedName)
    {
        _data = new X500DistinguishedName(encodedRelativeDistinguishedName);
        _Initialize();
    }

    /// <summary>
    /// Copy constructor.
    /// </summary>
    /// <param name="relativeDistinguishedName">
    /// The <see cref="X500RelativeDistinguishedName"/> instance which should be copied from.
    /// </param>
    public X500RelativeDistinguishedName(X500RelativeDistinguishedName relativeDistinguishedName)
    {
        _data = new X500DistinguishedName(relativeDistinguishedName._data);
        _Initialize();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="X500RelativeDistinguishedName"/> class.
    /// </summary>
    /// <param name="relativeDistinguishedName">
    /// The relative distinguished name which should be used, e.g. 'OU = Test1'.
    /// </param>
    public X500RelativeDistinguishedName(string relativeDistinguishedName, X500DistinguishedNameFlags flags)
    {
        _data = new X500DistinguishedName(relativeDistinguishedName, flags);
        _Initialize();
    }

    /// <summary>
    /// Initializes the <see cref="X500RelativeDistinguishedName"/> instance based on
    /// the specified byte array or ASN.1-encoded object.
    /// </summary>
    /// <param name="asnEncodedData">
    /// A byte array or <see cref="AsnEncodedData"/> object
    /// that represents the encoded data used to initialize
    /// the <see cref="X500RelativeDistinguishedName"/> instance.
    /// </param>
    public void CopyFrom(AsnEncodedData asnEncodedData)
    {
        // _data is changed before the check; if _Initialize throws, the instance keeps the new
        // data and the old name and value.
        _data.CopyFrom(asnEncodedData);
        _Initialize();
    }

    /// <summary>
    /// Returns the comma-delimited distinguished name using the provided formatting preference.
    /// </summary>
    /// <param name="multiLine">
    /// true to add carriage returns at the end of each formatted attribute-value pair;
    /// otherwise, false.
    /// </param>
    /// <returns>
    /// The comma-delimited string representing the distinguished name.
    /// </returns>
    public string Format(bool multiLine)
    {
        return _data.Format(multiLine);
    }

    /// <summary>
    /// Gets an <see cref="Oid"/> object that represents the ASN.1-encoded
    /// representation of the current distinguished name.
    /// </summary>
    /// <returns>
    /// An <see cref="Oid"/> object that represents the current distinguished name.
    /// </returns>
    public Oid Oid => _data.Oid!;

    /// <summary>
    /// Gets the ASN.1-encoded representation of the current distinguished name.
    /// </summary>
    /// <returns>
    /// A byte array that represents the current distinguished name.
    /// </returns>
    public byte[] RawData => _data.RawData;

    /// <summary>
    /// Gets the name of a current <see cref="X500RelativeDistinguishedName"/> instance.
    /// </summary>
    public string Name => _data.Name!;

    /// <summary>
    /// Converts the name of a <see cref="X500RelativeDistinguishedName"/> object to the specified string representation.
    /// </summary>
    /// <param name="flags">Flags that specify the string representation. The default value is <see cref="F:System.Security.Cryptography.X509Certificates.X500DistinguishedNameFlags.Reversed"></see>.</param>
    /// <returns>
    /// The name of a <see cref="X500RelativeDistinguishedName"/> object in a specific string representation.
    /// </returns>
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
