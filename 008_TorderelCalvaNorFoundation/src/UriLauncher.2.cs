using System;

namespace Torderel.CalvaNor.Foundation;

/// <summary>
/// Opens URIs only for schemes registered through Add.
/// </summary>
public interface IUriLauncher
{
    /// <summary>
    /// Launches the associated process with an URI.
    /// </summary>
    /// <param name="uri">The URI to be handled.</param>
    void Launch(Uri uri);

    /// <summary>
    /// Launches the associated process with an URI.
    /// </summary>
    /// <param name="uriString">The URI string to be handled.</param>
    void Launch(string uriString);

    /// <summary>
    /// Allows handling of URIs of a certain scheme. The scheme has to be unique. It is a POSITIVE list.
    /// </summary>
    UriLauncher Add(string uriScheme, Action<Uri> launcher);

    /// <summary>
    /// Allows handling of URIs of a certain scheme. The scheme has to be unique. It is a POSITIVE list.
    /// </summary>
    UriLauncher Add(IUriLaunchDelegate launchDelegate);
}

/// <summary>
/// Handles URIs of exactly one scheme, given by UriScheme.
/// </summary>
public interface IUriLaunchDelegate
{
    string UriScheme { get; }
    void Launch(Uri uri);
}
