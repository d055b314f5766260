/*
 * Installs a low-level keyboard hook when constructed and turns presses and releases of one
 * configured key into StateChanged events: true on press, false on release. Configure sets the key
 * and the exact modifier set from a hotkey string. Handle checks each keyboard message against
 * them and uses _down so a held key reports once. Dispose removes the hook.
 */
using System.Runtime.InteropServices;
using Beacon.Overlay;

namespace Beacon.App;

public sealed class GlobalPushToTalkHook : IPushToTalkHook
{
    private const int WhKeyboardLl = 13, WmKeyDown = 0x100, WmKeyUp = 0x101, WmSysKeyDown = 0x104, WmSysKeyUp = 0x105;
    private readonly HookProc _callback; private IntPtr _hook; private int _virtualKey = 0x78; private HotkeyModifiers _modifiers; private bool _down;
    public event Action<bool>? StateChanged;
    public bool IsAvailable => _hook != IntPtr.Zero;
    /// <summary>
    /// The delegate is kept in a field so it stays referenced, and is not collected, while native
    /// code still calls it through the hook.
    /// </summary>
    public GlobalPushToTalkHook() { _callback = Handle; _hook = SetWindowsHookEx(WhKeyboardLl, _callback, GetModuleHandle(null), 0); }
    /// <summary>
    /// An unparseable key falls back to F9. Clearing _down stops a press made under the old binding
    /// from waiting for a release that never matches.
    /// </summary>
    public void Configure(string key) { if (!IsAvailable) throw new InvalidOperationException("The background push to talk shortcut could not start."); if (!HotkeyBinding.TryParse(key, out var binding)) HotkeyBinding.TryParse("F9", out binding); _virtualKey = binding.VirtualKey; _modifiers = binding.Modifiers; _down = false; }
    private IntPtr Handle(int code, IntPtr message, IntPtr data)
    {
        // Negative codes are passed on untouched. The first int of the data struct is the
        // virtual-key code.
        if (code >= 0 && Marshal.ReadInt32(data) == _virtualKey) { bool down = message == (IntPtr)WmKeyDown || message == (IntPtr)WmSysKeyDown, up = message == (IntPtr)WmKeyUp || message == (IntPtr)WmSysKeyUp;
            // Only a press checks modifiers, so releasing a modifier before the key still ends
            // talking. Auto-repeat presses are ignored while _down is set.
            if (down && !_down && ModifiersMatch()) { _down = true; StateChanged?.Invoke(true); } else if (up && _down) { _down = false; StateChanged?.Invoke(false); } }
        // The message is always forwarded so other programs still receive the key.
        return CallNextHookEx(_hook, code, message, data);
    }
    private bool ModifiersMatch()
    {
        bool Down(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;
        var current = HotkeyModifiers.None;
        if (Down(0x11)) current |= HotkeyModifiers.Control;
        if (Down(0x12)) current |= HotkeyModifiers.Alt;
        if (Down(0x10)) current |= HotkeyModifiers.Shift;
        if (Down(0x5B) || Down(0x5C)) current |= HotkeyModifiers.Windows;
        // The match is exact: holding Ctrl+Shift when only Ctrl is configured does not start
        // talking.
        return current == _modifiers;
    }
    public void Dispose() { if (_hook != IntPtr.Zero) UnhookWindowsHookEx(_hook); _hook = IntPtr.Zero; }
    private delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);
    [DllImport("user32.dll")] private static extern IntPtr SetWindowsHookEx(int idHook, HookProc callback, IntPtr module, uint threadId);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string? moduleName);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int virtualKey);
}
