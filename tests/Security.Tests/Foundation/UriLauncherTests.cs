/*
 * Checks UriLauncher with a starter that records process start requests instead of running them.
 * Only registered schemes are launched, and a scheme can be registered only once.
 */
using System.Diagnostics;
using Torderel.CalvaNor.Foundation;

namespace Security.Tests.Foundation;

public class UriLauncherTests
{
    private class RecordingStarter : IProcessStarter
    {
        public List<ProcessStartInfo> Started { get; } = new();
        public void Start(ProcessStartInfo info) => Started.Add(info);
    }

    [Fact]
    public void Launch_HttpsUri_StartsShellProcessWithTheAddress()
    {
        var starter = new RecordingStarter();
        IUriLauncher launcher = new UriLauncher().Add(new DefaultHttpsLaunchDelegate(starter));

        // An upper-case scheme is accepted, and the address is handed on with the scheme in lower
        // case.
        launcher.Launch("HTTPS://example.test/hilfe?id=1");

        var info = Assert.Single(starter.Started);
        Assert.Equal("https://example.test/hilfe?id=1", info.FileName);
        // Shell execute lets the system open the address with its default handler.
        Assert.True(info.UseShellExecute);
    }

    [Fact]
    public void Launch_UnknownScheme_IsRefused()
    {
        var starter = new RecordingStarter();
        var launcher = new UriLauncher().Add(new DefaultHttpsLaunchDelegate(starter));

        // Plain http has no handler here and is refused, and an empty string counts as missing.
        Assert.Throws<ArgumentException>(() => launcher.Launch("http://example.test/"));
        Assert.Throws<ArgumentNullException>(() => launcher.Launch(""));
        Assert.Empty(starter.Started);
    }

    [Fact]
    public void Add_RepeatedScheme_IsRefusedWhateverItsCase()
    {
        var launcher = new UriLauncher().Add(new DefaultHttpsLaunchDelegate(new RecordingStarter()));

        // Scheme names are compared ignoring case, so HTTPS clashes with the https handler added
        // first.
        var e = Assert.Throws<ArgumentException>(() => launcher.Add("HTTPS", _ => { }));
        Assert.Contains("already set", e.Message);
    }
}
