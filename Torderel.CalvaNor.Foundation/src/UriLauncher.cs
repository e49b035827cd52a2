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
/// Maps lower-cased URI schemes to launch actions, so lookup ignores the case of the scheme.
/// </summary>
public class UriLauncher : IUriLauncher
{
    private readonly Dictionary<string, Action<Uri>> _launchers = new();

    public UriLauncher Add(IUriLaunchDelegate launchDelegate)
    {
        return Add(launchDelegate.UriScheme.ToLower(), launchDelegate.Launch);
    }

    public UriLauncher Add(string uriScheme, Action<Uri> launcher)
    {
        var key = uriScheme.ToLower();
        try
        {
            // Dictionary.Add throws on a duplicate key; this is rethrown with the scheme name so
            // double registration fails loudly.
            _launchers.Add(key, launcher);
        }
        catch (ArgumentException e)
        {
            throw new ArgumentException("launcher for scheme " + uriScheme + " was already set", nameof(uriScheme), e);
        }
        return this;
    }

    public void Launch(string uriString)
    {
        if (string.IsNullOrEmpty(uriString))
        {
            // An empty string is reported as a null argument here too; a malformed string throws
            // UriFormatException from the Uri constructor.
            throw new ArgumentNullException(nameof(uriString));
        }
        Launch(new Uri(uriString));
    }

    public void Launch(Uri uri)
    {
        if (uri == null)
        {
            throw new ArgumentNullException(nameof(uri));
        }
        if (_launchers.TryGetValue(uri.Scheme.ToLower(), out var launcher))
        {
            launcher(uri);
            return;
        }
        throw new ArgumentException("no uri launcher for scheme " + uri.Scheme + " found", nameof(uri));
    }
}
