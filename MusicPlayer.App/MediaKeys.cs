/*
 * The keyboard's media keys as system-wide hot keys. On Windows a background thread registers each
 * key with RegisterHotKey and waits on its message queue for WM_HOTKEY; Registered lists the keys
 * that another app had not already taken. On other systems nothing is registered.
 */
using System.Runtime.InteropServices;

namespace MusicPlayer.App;

internal enum MediaKey { PlayPause, Next, Previous, Stop }

internal sealed class MediaKeys : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    struct Msg { public nint Hwnd; public uint Message; public nuint WParam; public nint LParam; public uint Time; public int X, Y; }

    [DllImport("user32.dll")] static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(nint hwnd, int id);
    [DllImport("user32.dll")] static extern int GetMessage(out Msg msg, nint hwnd, uint min, uint max);
    [DllImport("user32.dll")] static extern bool PostThreadMessage(uint thread, uint msg, nuint wParam, nint lParam);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();

    const uint WmHotKey = 0x0312, WmQuit = 0x0012;
    // Virtual-key codes in MediaKey order: VK_MEDIA_PLAY_PAUSE, NEXT_TRACK, PREV_TRACK, STOP.
    static readonly uint[] Codes = [0xB3, 0xB0, 0xB1, 0xB2];

    readonly List<MediaKey> _registered = new();
    uint _thread;

    public IReadOnlyList<MediaKey> Registered => _registered;

    public MediaKeys(Action<MediaKey> pressed)
    {
        if (!OperatingSystem.IsWindows()) return;
        // Hot keys belong to the thread that registers them, so registering and the message loop
        // share one thread; the constructor waits until the registration is done.
        using var ready = new ManualResetEventSlim();
        new Thread(() =>
        {
            _thread = GetCurrentThreadId();
            foreach (var key in Enum.GetValues<MediaKey>())
                if (RegisterHotKey(0, (int)key, 0, Codes[(int)key])) _registered.Add(key);
            ready.Set();
            while (GetMessage(out var msg, 0, 0, 0) > 0)
                if (msg.Message == WmHotKey) pressed((MediaKey)(int)msg.WParam);
            foreach (var key in _registered) UnregisterHotKey(0, (int)key);
        }) { IsBackground = true, Name = "Media keys" }.Start();
        ready.Wait();
    }

    public void Dispose()
    {
        if (_thread != 0) PostThreadMessage(_thread, WmQuit, 0, 0);
        _thread = 0;
    }
}
