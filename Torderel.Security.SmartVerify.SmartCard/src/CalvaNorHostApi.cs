/*
 * Bridges a native smart-card host to managed events. SetWndHandlePtr stores the window handle.
 * Init then loads the native library that matches the process bitness, launches the host program
 * if it is not running, and opens the window-message filter for the host's ids. EnableTracking
 * then registers the window as message listener. From then on, WndProc, fed with the window's
 * messages, turns card, reader and shutdown messages into SmartCardStateChanged and
 * KeyboardModeChanged events. The install directory is resolved once and shared by library loading
 * and host startup, and Dispose or the finalizer unregisters the listener.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Torderel.Security.SmartVerify.SmartCard.Native.CalvaNorHostApi;
using Torderel.CalvaNor.Foundation.System;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Torderel.Security.SmartVerify.SmartCard.Contract;

namespace Torderel.Security.SmartVerify.SmartCard;

public class CalvaNorHostApi : ICalvaNorHostApi, IDisposable
{
    private const int MaxSizeOfStandardMessages = 100;
    private const int StateMessageSectionSize = 5;
    /// <summary>
    /// Message ids are offsets from 0x0400, the start of the Windows user message range; the
    /// shutdown message sits three ids above this one.
    /// </summary>
    private const int WmCalvanorUndefined = 0x0400 + 0x7B;
    private const int WmCalvanorTimeToSayGoodbye = WmCalvanorUndefined + 0x03;
    /// <summary>
    /// State ids are laid out as offsets from this base: card events at +0, card state request +1,
    /// current card state +2, reader events +5, reader state request +6, current reader state +7.
    /// </summary>
    private const int WmCalvanorStateBase = 0x0400 + 0xDF;
    private const int WmCalvanorScEvents = WmCalvanorStateBase;
    private const int WmGetScState = WmCalvanorScEvents + 1;
    private const int WmCurrentScState = WmGetScState + 1;
    private const int WmCalvaNorReaderEvents = WmCurrentScState + 3;
    private const int WmGetReaderState = WmCalvaNorReaderEvents + 1;
    private const int WmCurrentReaderState = WmGetReaderState + 1;
    /// <summary>
    /// Count of consecutive ids from WmCalvanorStateBase let through the message filter, which covers
    /// every state id up to WmCurrentReaderState (base + 7).
    /// </summary>
    private const int WmCalvanorStateBaseCount = 0x8;

    /// <summary>
    /// Bit flags carried in wParam of reader messages; both bits may arrive in one message, and
    /// WndProc tests each bit separately.
    /// </summary>
    [Flags]
    private enum CalvanorHostReaderStateEventWParamFlags : Int32
    {
        PinPadInputActive = 1,
        PinPadInputInactive = 2
    }

    /// <summary>
    /// wParam values of card messages; WndProc reports Removed, Unknown and any value outside this
    /// enum the same way.
    /// </summary>
    private enum CalvanorHostScEventWParam : Int32
    {
        SmartcardStateUnknown = 0,
        SmartCardInserted = 1,
        SmartCardRemoved = 2,
        SmartCardChanged = 3
    }

    /// <summary>
    /// lParam of card insert and change messages: only PinPadKeyboardActive selects the external
    /// PIN pad, and any other value means the internal keyboard.
    /// </summary>
    private enum CalvanorHostScEventLParam : Int32
    {
        Nothing = 0,
        PinPadKeyboardActive = 1
    }

    private readonly ILogger<CalvaNorHostApi> _logger;
    /// <summary>
    /// Zero until SetWndHandlePtr; listener registration, unregistration and the message filter all
    /// use this value.
    /// </summary>
    private nint _wndHandle = IntPtr.Zero;

    /// <summary>
    /// Null until InitCalvaNorCompactPath resolves it; afterwards it always ends with a backslash,
    /// so file names are appended directly.
    /// </summary>
    private string? _calvaNorCompactPath;
    /// <summary>
    /// Set only by a successful load; while its handle is valid, later load calls return at once.
    /// </summary>
    private SafeNativeLibrary? _calvaNorHostApiHandle;

    private bool _isDisposed;

    public event EventHandler<SmartCardState>? SmartCardStateChanged;
    public event EventHandler<KeyboardMode>? KeyboardModeChanged;

    public CalvaNorHostApi(ILogger<CalvaNorHostApi> logger)
    {
        _logger = logger;
        _logger.LogInformation("Constructor");
    }

    /// <summary>
    /// Loads the native library once: first from the CalvaNorCompact directory, then from the current
    /// directory. Returns false on failure without throwing.
    /// </summary>
    private bool LoadUnmanagedCalvaNorHostLibrary()
    {
        if (_calvaNorHostApiHandle != null && !_calvaNorHostApiHandle.SafeLibraryHandle.IsInvalid)
        {
            return true;
        }

        try
        {
            // The file must match the process bitness, the same choice every native call in this
            // class makes between the 32-bit and 64-bit import classes.
            var filename = Environment.Is64BitProcess ? "CalvaNorHostApiDll64.dll" : "CalvaNorHostApiDll.dll";

            InitCalvaNorCompactPath();

            // erst schauen ob die dlls im CalvanorCompact Verzeichnis liegen
            var filenameCalvaNorCompact = _calvaNorCompactPath;
            // Relies on the trailing backslash. For example, with no registry entry in a 64-bit
            // process this gives the default directory, a backslash, then
            // CalvaNorHostApiDll64.dll.
            filenameCalvaNorCompact += filename;

            try
            {
                _calvaNorHostApiHandle = SafeNativeLibrary.Load(filenameCalvaNorCompact);
            }
            catch (Exception)
            {
                // dann rein ins current Dir
                var currentDir = Environment.CurrentDirectory;
                // A separator is added only when missing, so the file name never runs into the
                // last directory name.
                if (!currentDir.EndsWith("\\"))
                {
                    currentDir += "\\";
                }
                currentDir += filename;
                filenameCalvaNorCompact = currentDir;

                try
                {
                    _calvaNorHostApiHandle = SafeNativeLibrary.Load(currentDir);
                }
                catch (Exception)
                {
                    // Both locations failed; the outer catch logs this and turns it into a false
                    // return.
                    throw new FileNotFoundException("dll {0} not found!", filenameCalvaNorCompact);
                }
            }

            // Logs whichever of the two paths actually loaded.
            _logger.LogInformation("successfully loaded dll {0}", filenameCalvaNorCompact);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError("Error (Exception) - {ExMessage} - on loading", ex.Message);
            return false;
        }
    }

    private bool StartCalvaNorHostIfNotRunning()
    {
        bool isCalvaNorHostRunning;

        try
        {
            // Any exception from the native query counts as not running, so a start is attempted.
            isCalvaNorHostRunning = Environment.Is64BitProcess
                ? CalvaNorHostApi64Dll.CIsCalvaNorHostRunning(false)
                : CalvaNorHostApiDll.CIsCalvaNorHostRunning(false);
        }
        catch (Exception)
        {
            isCalvaNorHostRunning = false;
        }

        try
        {
            if (!isCalvaNorHostRunning)
            {
                InitCalvaNorCompactPath();

                var CalvaNorCompactPathSHMaintExe = _calvaNorCompactPath;

                var nameOfFileAsDataInString = "SHMaint.exe";

                CalvaNorCompactPathSHMaintExe += nameOfFileAsDataInString;

                // SHMaint.exe is looked up in the install directory first, then in the current
                // directory, the same order used for the library.
                if (!File.Exists(CalvaNorCompactPathSHMaintExe))
                {
                    CalvaNorCompactPathSHMaintExe = Environment.CurrentDirectory;
                    if (!CalvaNorCompactPathSHMaintExe.EndsWith("\\"))
                    {
                        CalvaNorCompactPathSHMaintExe += "\\";
                    }
                    CalvaNorCompactPathSHMaintExe += nameOfFileAsDataInString;
                }

                if (File.Exists(CalvaNorCompactPathSHMaintExe))
                {
                    _logger.LogInformation("starting CalvaNorHost ...");
                    var calvaNorHostProcessStartInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = CalvaNorCompactPathSHMaintExe,
                        Arguments = "/startwithoutdaemon"
                    };
                    var calvaNorHostProcess = new System.Diagnostics.Process()
                    {
                        StartInfo = calvaNorHostProcessStartInfo
                    };
                    // A true result from Process.Start is taken as running; the code does not wait
                    // for the host to finish starting.
                    isCalvaNorHostRunning = calvaNorHostProcess.Start();
                }
                else
                {
                    _logger.LogError("file {0} not exist", CalvaNorCompactPathSHMaintExe);
                }
            }
        }
        catch (Exception ex)
        {
            isCalvaNorHostRunning = false;
            _logger.LogError("Error (Exception) - {ExMessage} - on starting CalvaNorHost", ex.Message);
        }

        if (isCalvaNorHostRunning)
        {
            _logger.LogInformation("CalvaNorHost is running");
        }
        else
        {
            _logger.LogError("CalvaNorHost could not be started");
        }

        // Init ignores this result, and EnableTracking checks the host state again on its own.
        return isCalvaNorHostRunning;
    }

    private bool EnableTracking()
    {
        try
        {
            // Host not running: report an unknown keyboard and a terminated card and skip
            // registration.
            if ( (Environment.Is64BitProcess && !CalvaNorHostApi64Dll.CIsCalvaNorHostRunning(false)) ||
                 (!Environment.Is64BitProcess && !CalvaNorHostApiDll.CIsCalvaNorHostRunning(false)))
            {
                KeyboardModeChanged?.Invoke(this, KeyboardMode.StateUnknown);
                SmartCardStateChanged?.Invoke(this, SmartCardState.Terminated);

                return false;
            }
        }
        catch (EntryPointNotFoundException)
        {
            //nothing to log here
        }
        catch (Exception)
        {
            return false;
        }

        // A missing CIsCalvaNorHostRunning export is tolerated and registration is still tried;
        // any other exception from the check returns false without raising events.
        try
        {
            bool ok;
            if (Environment.Is64BitProcess && (_wndHandle != IntPtr.Zero))
            {
                ok = CalvaNorHostApi64Dll.CRegisterMsgListener(_wndHandle);
            }
            else
            {
                ok = CalvaNorHostApiDll.CRegisterMsgListener(_wndHandle);
            }

            // A refused registration is reported like a host that is not running.
            if (!ok)
            {
                KeyboardModeChanged?.Invoke(this, KeyboardMode.StateUnknown);
                SmartCardStateChanged?.Invoke(this, SmartCardState.Terminated);

                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error (Exception) - {ExMessage} - on enable tracking", ex.Message);
            KeyboardModeChanged?.Invoke(this, KeyboardMode.StateUnknown);
            SmartCardStateChanged?.Invoke(this, SmartCardState.Terminated);

            return false;
        }

        // Success starts listeners from a neutral state, unknown keyboard and removed card, until
        // the host sends a card or reader message.
        KeyboardModeChanged?.Invoke(this, KeyboardMode.StateUnknown);
        SmartCardStateChanged?.Invoke(this, SmartCardState.Removed);

        return true;
    }

    private void DisableTracking()
    {
        try
        {
            // Without a handle nothing was registered, so there is nothing to unregister.
            if (_wndHandle != IntPtr.Zero)
            {
                if (Environment.Is64BitProcess)
                {
                    CalvaNorHostApi64Dll.CUnregisterMsgListener(_wndHandle);
                }
                else
                {
                    CalvaNorHostApiDll.CUnregisterMsgListener(_wndHandle);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error (Exception) - {ExMessage} - on disable tracking", ex.Message);
        }
    }

    /// <summary>
    /// Order matters: the handle must be stored before Init builds the message filter for it and
    /// before EnableTracking registers it. The result of EnableTracking is dropped, so callers
    /// learn the outcome only from the events it raises.
    /// </summary>
    public void SetWndHandlePtr(nint handle)
    {
        _wndHandle = handle;
        Init();
        EnableTracking();
    }

    public nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Messages not listed here fall through, leave handled unchanged and return zero.
        switch (msg)
        {
            case WmCalvanorScEvents:        // ****** 0x0400 + 0xDF = 1247
            case WmCurrentScState:      // ****** 0x0400 + 0xE1 = 1249
                {
                    switch ((CalvanorHostScEventWParam)(int)wParam)
                    {
                        // Example: wParam 1 with lParam 1 raises ExternalPin, then Inserted; with
                        // lParam 0 it raises InternalPin, then Inserted.
                        case CalvanorHostScEventWParam.SmartCardInserted:
                            KeyboardModeChanged?.Invoke(this, (int)lParam == (int)CalvanorHostScEventLParam.PinPadKeyboardActive
                                ? KeyboardMode.ExternalPin
                                : KeyboardMode.InternalPin);
                            SmartCardStateChanged?.Invoke(this, SmartCardState.Inserted);
                            handled = true;
                            break;
                        case CalvanorHostScEventWParam.SmartCardChanged:
                            KeyboardModeChanged?.Invoke(this, (int)lParam == (int)CalvanorHostScEventLParam.PinPadKeyboardActive
                                ? KeyboardMode.ExternalPin
                                : KeyboardMode.InternalPin);
                            SmartCardStateChanged?.Invoke(this, SmartCardState.Changed);
                            handled = true;
                            break;
                        // Covers SmartCardRemoved, SmartcardStateUnknown and any unlisted wParam,
                        // all reported as a removed card with unknown keyboard.
                        default:
                            KeyboardModeChanged?.Invoke(this, KeyboardMode.StateUnknown);
                            SmartCardStateChanged?.Invoke(this, SmartCardState.Removed);
                            handled = true;
                            break;
                    }
                    break;
                }
            case WmCalvaNorReaderEvents: // ****** 0x0400 + 0xE4 = 1252
            case WmCurrentReaderState:  // ****** 0x0400 + 0xE6 = 1254
                {
                    // Example: wParam 3 has both bits set, so ExternalPin and then InternalPin are
                    // raised and listeners end on InternalPin; wParam 0 raises nothing. This
                    // branch leaves handled unchanged.
                    var readerEventWParam = (CalvanorHostReaderStateEventWParamFlags)(int)wParam;
                    if (readerEventWParam.HasFlag(CalvanorHostReaderStateEventWParamFlags.PinPadInputActive))
                    {
                        KeyboardModeChanged?.Invoke(this, KeyboardMode.ExternalPin);
                    }

                    if (readerEventWParam.HasFlag(CalvanorHostReaderStateEventWParamFlags.PinPadInputInactive))
                    {
                        KeyboardModeChanged?.Invoke(this, KeyboardMode.InternalPin);
                    }
                    break;
                }
            // Host shutdown is reported the same way EnableTracking reports a host that is not
            // running.
            case WmCalvanorTimeToSayGoodbye: // ****** 0x0400 + 0x7E = 1150
                {
                    KeyboardModeChanged?.Invoke(this, KeyboardMode.StateUnknown);
                    SmartCardStateChanged?.Invoke(this, SmartCardState.Terminated);
                    handled = true;
                    break;
                }
        }
        return IntPtr.Zero;
    }

    private void Init()
    {
        try
        {
            // The host is only started when the library loaded, but the message filter below is
            // opened either way.
            if (LoadUnmanagedCalvaNorHostLibrary())
            {
                StartCalvaNorHostIfNotRunning();
            }
            WindowMessageCenter.WindowMessageFilter filter = WindowMessageCenter.GetWindowFilter(_wndHandle);
            filter.Allow(WmCalvanorTimeToSayGoodbye);
            filter.Allow(WmCalvanorStateBase, WmCalvanorStateBaseCount);
        }
        catch (Exception ex)
        {
            _logger.LogError("Error (Exception) - {EMessage}", ex.Message);
        }
    }

    private void InitCalvaNorCompactPath()
    {
        // Resolved once; later calls keep the cached value.
        if (_calvaNorCompactPath == null)
        {
            var defaultStandardCalvaNorCompactPath = @"C:\Program Files (x86)\TORDEREL\PROGRAMM\CalvaNorCompact";

            // path of TORDEREL-CALVANOR-COMPACT für SHMaint.exe, CalvaNorHostApiDll.dll und CalvaNorHostApiDll64.dll

            try
            {
                // On other platforms the registry is skipped and the default path below applies.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    var key = Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node\\TORDEREL Calvanor compact");
                    // A missing key or value leaves the path null and falls back to the default
                    // below; a registry exception sets the default directly.
                    _calvaNorCompactPath = key?.GetValue("ProgKey")?.ToString();
                }
            }
            catch
            {
                _calvaNorCompactPath = defaultStandardCalvaNorCompactPath;
            }

            if (_calvaNorCompactPath == null)
            {
                _calvaNorCompactPath = defaultStandardCalvaNorCompactPath;
            }

            // Guarantees the trailing backslash that both file lookups rely on.
            if (!_calvaNorCompactPath.EndsWith("\\"))
            {
                _calvaNorCompactPath += "\\";
            }
        }
    }

    public void Dispose()
    {
        _logger.LogInformation("Dispose");
        Dispose(true);
    }

    /// <summary>
    /// Guarded so only the first call has an effect. The listener is unregistered on both paths,
    /// including from the finalizer, while the library handle is disposed only on the explicit
    /// path.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_isDisposed)
        {
            return;
        }

        DisableTracking();

        if (disposing)
        {
            _calvaNorHostApiHandle?.Dispose();
        }

        _isDisposed = true;
    }

    ~CalvaNorHostApi()
    {
        _logger.LogInformation("Destructor");
        Dispose(false);
    }
}
