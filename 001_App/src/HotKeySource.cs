using System;
using System.Reactive;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Windows.Interop;

/// <summary>The global hot key that brings the window back from the tray.</summary>
public interface IHotKeySource : IObservable<Unit>
{
}

/// <summary>
/// Ctrl+Alt+R anywhere in Windows. The key is registered for the UI thread when the first
/// subscriber comes; its presses arrive as thread messages.
/// </summary>
internal sealed class GlobalHotKey : IHotKeySource, IDisposable
{
    private const int WmHotKey = 0x0312;
    private const int HotKeyId = 0x5243;
    private const uint ModAlt = 0x1, ModControl = 0x2, ModNoRepeat = 0x4000;
    private const uint KeyR = 0x52;

    private readonly Subject<Unit> pressed = new Subject<Unit>();
    private bool registered;

    public IDisposable Subscribe(IObserver<Unit> observer)
    {
        if (!registered)
        {
            registered = true;
            try
            {
                if (RegisterHotKey(IntPtr.Zero, HotKeyId, ModControl | ModAlt | ModNoRepeat, KeyR))
                    ComponentDispatcher.ThreadFilterMessage += OnThreadMessage;
                else
                    DiagnosticLog.LogWarning("HotKey: Ctrl+Alt+R is taken by another program.");
            }
            catch (Exception ex)
            {
                DiagnosticLog.LogWarning("HotKey: not registered. {message}", ex.Message);
            }
        }
        return pressed.Subscribe(observer);
    }

    private void OnThreadMessage(ref MSG msg, ref bool handled)
    {
        if (msg.message == WmHotKey && (int)msg.wParam == HotKeyId)
        {
            pressed.OnNext(Unit.Default);
            handled = true;
        }
    }

    public void Dispose()
    {
        if (registered) Unregister();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Unregister()
    {
        try
        {
            ComponentDispatcher.ThreadFilterMessage -= OnThreadMessage;
            UnregisterHotKey(IntPtr.Zero, HotKeyId);
        }
        catch (Exception) { }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr window, int id);
}
