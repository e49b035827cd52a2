/*
 * URI scheme handlers that UriLauncher can register through IUriLaunchDelegate. The https handler
 * opens the URI through the shell, the file handler selects an existing file in explorer, and the
 * setevent handler signals a named Windows event. The two process-starting handlers derive from
 * BaseLaunchDelegate, which sends every start through an injectable IProcessStarter. The event
 * handler gets its event through an injectable IEventHandleGetter, whose default opens an existing
 * event and throws if none is found.
 */
using System.Diagnostics;

namespace Torderel.CalvaNor.Foundation;

public interface IUriLaunchDelegate
{
    string UriScheme { get; }
    void Launch(Uri uri);
}

public class DefaultProcessStarter : IProcessStarter
{
    public void Start(ProcessStartInfo info)
    {
        Process.Start(info);
    }
}

public abstract class BaseLaunchDelegate : IUriLaunchDelegate
{
    private readonly IProcessStarter _starter;

    protected BaseLaunchDelegate(IProcessStarter starter) => _starter = starter;
    /// <summary>
    /// Without an argument, the DefaultProcessStarter of this namespace is used, and it calls
    /// Process.Start.
    /// </summary>
    protected BaseLaunchDelegate() : this(new DefaultProcessStarter()) { }
    public abstract string UriScheme { get; }
    public abstract void Launch(Uri uri);
    protected void StartProcess(ProcessStartInfo info) => _starter.Start(info);
}

/// <summary>
/// uri scheme https using process Start
/// </summary>
public class DefaultHttpsLaunchDelegate : BaseLaunchDelegate
{
    public DefaultHttpsLaunchDelegate() { }
    public DefaultHttpsLaunchDelegate(IProcessStarter starter) : base(starter) { }

    /// <summary>
    /// Uri.UriSchemeHttps is lower case, so Launch compares it with the lowered scheme. For
    /// example, an http URI is rejected.
    /// </summary>
    public override string UriScheme => Uri.UriSchemeHttps;

    public override void Launch(Uri uri)
    {
        if (uri == null)
        {
            throw new ArgumentNullException(nameof(uri));
        }
        if (uri.Scheme.ToLower() != UriScheme)
        {
            throw new ArgumentException(uri.Scheme + " does not match supported uri scheme: $" + UriScheme, nameof(uri));
        }
        // UseShellExecute lets the operating system open the URL with its registered handler
        // instead of treating the URL as an executable path.
        StartProcess(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
    }
}

/// <summary>
/// uri scheme file using process Start and explorer.exe /select.
/// </summary>
public class DefaultExploreLaunchDelegate : BaseLaunchDelegate
{
    public DefaultExploreLaunchDelegate() { }
    public DefaultExploreLaunchDelegate(IProcessStarter starter) : base(starter) { }

    public override string UriScheme => Uri.UriSchemeFile;

    
    /// <summary>
    /// Only existing files are accepted. File.Exists is false for directories, so a directory URI
    /// ends in FileNotFoundException.
    /// </summary>
    public override void Launch(Uri uri)
    {
        // file:///C:/Users/Public/Documents => LocalPath: C:\Users\Public\Documents
        if (File.Exists(uri.LocalPath))
        {
            // The "/select," argument makes explorer open the containing folder with the file
            // selected.
            StartProcess(new ProcessStartInfo("explorer.exe", "/select," + uri.LocalPath));
        }
        else
        {
            throw new FileNotFoundException("Can not explore file " + uri.LocalPath);
        }
    }
}

/// <summary>
/// uri scheme setevent sets named windows events when launched
/// 
/// event names are given via path where every slash is considered part of the name too.
/// 
/// Launch of this uri launcher is synchronous and returns after the event was set.
/// </summary>
public class DefaultEventLaunchDelegate : IUriLaunchDelegate
{
    private readonly IEventHandleGetter _eventHandleGetter;

    public DefaultEventLaunchDelegate() : this(new DefaultEventHandleGetter()) { }
    
    public DefaultEventLaunchDelegate(IEventHandleGetter eventHandleGetter)
    {
        _eventHandleGetter = eventHandleGetter;
    }

    /// <summary>
    /// UriLauncher lowercases scheme keys, so this scheme matches "setevent" in any case.
    /// </summary>
    public string UriScheme => "setevent";
    
    public void Launch(Uri uri)
    {
        string eventNamespace;
        if (uri.Host.Equals("local"))
        {
            // Host "local" maps to the session-local kernel object namespace and "global" to the
            // machine-wide one. Any other host is rejected.
            eventNamespace = "Local\\";
        }
        else if (uri.Host.Equals("global"))
        {
            eventNamespace = "Global\\";
        }
        else
        {
            throw new ArgumentException("Invalid Event Namespace " + uri.Host);
        }
        if (!uri.AbsolutePath.StartsWith("/"))
        {
            throw new ArgumentException("Invalid Event Name " + uri.AbsolutePath);
        }
        var eventName = uri.AbsolutePath.Substring(1);
        var eventIdentifier = eventNamespace + eventName;
        // The using closes this process's handle right after Set. The event itself stays alive
        // while other handles to it exist.
        using var eventHandle = _eventHandleGetter.TryGet(eventIdentifier);
        eventHandle.Set();
    }

    private class DefaultEventHandleGetter : IEventHandleGetter
    {
        public EventWaitHandle TryGet(string name)
        {
            // TryOpenExisting returns false when no event has that name, and the getter turns this
            // into InvalidOperationException instead of creating a new event.
            if (EventWaitHandle.TryOpenExisting(name, out var result))
            {
                return result;
            }

            throw new InvalidOperationException("Event not found " + name);
        }
    }
}
