/*
 * Indexes the certificates that have private keys in the personal "My" store of the user or
 * machine. Each entry is keyed by key provider name, provider type, container or key name, and key
 * spec, so a known key can be traced back to its certificate. The constructor opens the store
 * read-only and builds this snapshot once. Find only filters and ranks the snapshot, then returns
 * a new X509Certificate2 for the best match. Entries own their certificates until Dispose, which
 * disposes them and the store; after that Find sees an empty list and returns null.
 */
using Torderel.CalvaNor.Cryptography.Native;
using Torderel.CalvaNor.Cryptography.Native.Crypt32;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.CalvaNor.Cryptography.X509Certificates;

internal class KeyCertificateLookup : IDisposable
{
    private readonly List<Entry> _entries = new();
    private readonly X509Store _store;
    private bool _disposed;

    public KeyCertificateLookup(CryptographicContext cryptographicContext)
    {
        // ToStoreLocation throws ArgumentException for a context other than User or Machine,
        // before any store is opened.
        _store = new X509Store(StoreName.My, cryptographicContext.ToStoreLocation());
        _store.Open(OpenFlags.ReadOnly);

        foreach (X509Certificate2 certificate in _store.Certificates)
        {
            // A certificate without a private key has no provider info to index, and it is
            // disposed because no entry will own it.
            if (!certificate.HasPrivateKey)
            {
                certificate.Dispose();
                continue;
            }

            try
            {
                // A CryptographicException while reading the provider info skips just this
                // certificate instead of failing the whole lookup.
                CRYPT_KEY_PROV_INFO providerInfo = Cert.GetKeyProviderInfo(certificate.Handle);

                _entries.Add(new Entry(
                    certificate,
                    providerInfo.pwszProvName,
                    providerInfo.dwProvType,
                    providerInfo.pwszContainerName,
                    providerInfo.dwKeySpec
                ));
            }
            catch (CryptographicException)
            {
                // Disposed here because it was never added to an entry.
                certificate.Dispose();
            }
        }
    }

    /// <summary>
    /// Finds an X509Certificate2 for the given parameters.
    /// </summary>
    /// <param name="providerName">the name of the provider.</param>
    /// <param name="providerType">the type of provider.</param>
    /// <param name="containerOrKeyName">the name of the container or key containing the key of the X509Certificate2.</param>
    /// <param name="keySpec">Optional. The key specification parameter that indicates whether the key exchange or digital signature key is returned.
    /// If not specified, both key specifications are allowed.</param>
    public X509Certificate2? Find(string providerName, ProviderType providerType, string containerOrKeyName, KeyNumber? keySpec = null)
    {
        // Compared with NotBefore and NotAfter, which X509Certificate2 reports in local time.
        var now = DateTime.Now;

        // Provider type and the optional key spec must match exactly, while provider and container
        // names compare ordinal and case-insensitive. Matches rank currently valid first, then
        // already started (expired), then newest NotBefore, then latest NotAfter. Example: if one
        // match expired last year and another starts next month, neither is valid, but the expired
        // one has started and wins.
        X509Certificate2? found = _entries
            .Where(entry =>
            {
                if (entry.ProviderType != providerType)
                {
                    return false;
                }

                // A null keySpec accepts both key specs.
                if (keySpec.HasValue && entry.KeySpec != keySpec)
                {
                    return false;
                }

                if (!string.Equals(entry.ProviderName, providerName, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                return string.Equals(entry.ContainerOrKeyName, containerOrKeyName, StringComparison.OrdinalIgnoreCase);
            })
            .Select(entry => entry.Certificate)
            .OrderByDescending(certificate => certificate.NotBefore <= now && now <= certificate.NotAfter)
            .ThenByDescending(certificate => certificate.NotBefore <= now)
            .ThenByDescending(certificate => certificate.NotBefore)
            .ThenByDescending(certificate => certificate.NotAfter)
            .FirstOrDefault();

        // Returns a separate instance instead of the entry's own certificate, which Dispose
        // releases.
        return found != null ? new X509Certificate2(found) : null;
    }

    private void DisposeManagedResources()
    {
        foreach (var entry in _entries)
        {
            entry.Certificate.Dispose();
        }

        // Clearing keeps disposed certificates from being matched by a later Find.
        _entries.Clear();
        _store.Dispose();
    }

    protected virtual void Dispose(bool disposing)
    {
        // Makes repeated Dispose calls do nothing.
        if (_disposed)
        {
            return;
        }

        if (disposing)
        {
            DisposeManagedResources();
        }

        _disposed = true;
    }

    /// <summary>
    /// Releases all resources used by this <see cref="KeyCertificateLookup"/> instance.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// An immutable pairing of one certificate with the provider fields copied from its key
    /// provider info.
    /// </summary>
    private sealed class Entry
    {
        public Entry(X509Certificate2 certificate, string providerName, ProviderType providerType, string containerOrKeyName, KeyNumber keySpec)
        {
            Certificate = certificate;
            ProviderName = providerName;
            ProviderType = providerType;
            ContainerOrKeyName = containerOrKeyName;
            KeySpec = keySpec;
        }

        public X509Certificate2 Certificate { get; }
        public string ProviderName { get; }
        public ProviderType ProviderType { get; }
        public string ContainerOrKeyName { get; }
        public KeyNumber KeySpec { get; }
    }
}
