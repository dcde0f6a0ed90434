/*
 * Turns configured key strings into triggers that report an action name through Triggered.
 * Ordinary combinations are registered with RegisterHotKey under ids from 0xB000, and OnHotkey
 * maps an id back to "show" or to an extra's key. Double taps of Ctrl, Shift or Alt, and mouse
 * side buttons, are detected in low-level keyboard and mouse hooks, which also watch for a user's
 * Ctrl+V. Apply rebuilds all of this and may be called again. Notifications go through the
 * synchronization context captured by the constructor, and Dispose unregisters and unhooks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ClipStock
{
    /// <summary>ホットキー管理。通常の組合せは RegisterHotKey、ダブルシフト等は
    /// 低レベルフック（WH_KEYBOARD_LL / WH_MOUSE_LL）で独自判定する。</summary>
    public class HotkeyManager : IDisposable
    {
        const int MOD_NOREPEAT = 0x4000;
        /// <summary>
        /// Longest hold, in ms, for a modifier press to count as a tap; DoubleGapMs is measured
        /// from one tap's release to the next.
        /// </summary>
        const int TapMaxMs = 350;

        readonly IntPtr hwnd;
        /// <summary>
        /// Kept in fields so the delegates handed to SetWindowsHookEx are not garbage-collected
        /// while the hooks still call them.
        /// </summary>
        Native.LowLevelKeyboardProc kbProc, mouseProc;
        IntPtr kbHook = IntPtr.Zero, mouseHook = IntPtr.Zero;
        readonly Dictionary<int, string> registered = new Dictionary<int, string>();
        public Action<string> Triggered;
        public bool Suspended;
        public int DoubleGapMs = 400;

        readonly HashSet<string> doubles = new HashSet<string>();      // Ctrl/Shift/Alt
        readonly HashSet<int> mouseButtons = new HashSet<int>();        // 1=Back 2=Forward
        /// <summary>
        /// Tap state shared by both hooks: the modifier held and when it went down, whether another
        /// key or click came meanwhile, and the last clean tap waiting for a second.
        /// </summary>
        string downMod; long downTime; bool dirty; string lastTapMod; long lastTapTime;

        /// <summary>ユーザー操作の貼り付け（Ctrl+V）検出通知（内部送信は除外済み）。UIスレッドへPost</summary>
        public event EventHandler PasteDetected;
        public bool WatchPaste { get; set; }
        bool vDown;

        /// <summary>通知をUIスレッドへ戻すためのコンテキスト</summary>
        readonly System.Threading.SynchronizationContext ui;

        public HotkeyManager(IntPtr hwnd)
        {
            this.hwnd = hwnd;
            // When this is null, handlers run inline wherever the hook or hotkey call happens.
            ui = System.Threading.SynchronizationContext.Current;
            kbProc = KeyboardProc;
            mouseProc = MouseProc;
        }

        public List<string> Apply(List<string> keys, Dictionary<string, string> extra)
        {
            var failed = new List<string>();
            UnregisterAll();
            doubles.Clear(); mouseButtons.Clear();
            // Ids advance only on success, and every Apply starts again from BASE after
            // unregistering the previous set.
            const int BASE = 0xB000;
            int id = BASE;
            foreach (var k in keys)
            {
                if (string.IsNullOrEmpty(k)) continue;
                // The text after double: must equal one of ModName's results (Ctrl, Shift, Alt) to
                // ever fire.
                if (k.StartsWith("double:")) { doubles.Add(k.Substring(7)); continue; }
                if (k == "mouse:XButton1") { mouseButtons.Add(1); continue; }
                if (k == "mouse:XButton2") { mouseButtons.Add(2); continue; }
                uint mods, vk;
                // A key that does not parse, or that RegisterHotKey refuses, is returned in failed
                // rather than thrown.
                if (!ParseCombo(k, out mods, out vk) || !Native.RegisterHotKey(hwnd, id, mods | MOD_NOREPEAT, vk))
                { failed.Add(k); continue; }
                registered[id] = "show"; id++;
            }
            if (extra != null)
                foreach (var kv in extra)
                {
                    if (string.IsNullOrEmpty(kv.Value)) continue;
                    uint mods, vk;
                    if (!ParseCombo(kv.Value, out mods, out vk) || !Native.RegisterHotKey(hwnd, id, mods | MOD_NOREPEAT, vk))
                    { failed.Add(kv.Value); continue; }
                    registered[id] = kv.Key; id++;
                }
            EnsureHooks();
            return failed;
        }

        void EnsureHooks()
        {
            IntPtr mod = Native.GetModuleHandle(Process.GetCurrentProcess().MainModule.ModuleName);
            // The keyboard hook stays installed regardless, since paste watching needs it. The
            // mouse hook exists only when side buttons or double taps are configured, because
            // clicks are what break a double tap.
            if (kbHook == IntPtr.Zero) kbHook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, kbProc, mod, 0);
            bool needMouse = mouseButtons.Count > 0 || doubles.Count > 0;
            if (needMouse && mouseHook == IntPtr.Zero)
                mouseHook = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, mouseProc, mod, 0);
            if (!needMouse && mouseHook != IntPtr.Zero)
            { Native.UnhookWindowsHookEx(mouseHook); mouseHook = IntPtr.Zero; }
        }

        void UnregisterAll()
        {
            foreach (var k in registered.Keys) Native.UnregisterHotKey(hwnd, k);
            registered.Clear();
        }

        public void OnHotkey(int id)
        {
            if (registered.TryGetValue(id, out string action)) Fire(action);
        }

        public void Fire() { Fire("show"); }

        void Fire(string action)
        {
            if (Suspended || Triggered == null) return;
            // Nothing fires while Suspended or without a handler; Post makes the handler run later
            // on the captured context.
            if (ui != null) ui.Post(_ => Triggered(action), null); else Triggered(action);
        }

        void RaisePaste()
        {
            // Copying the event to a local keeps the null check and the call on the same handler
            // list.
            var h = PasteDetected;
            if (h == null) return;
            if (ui != null) ui.Post(_ => h(this, EventArgs.Empty), null); else h(this, EventArgs.Empty);
        }

        static string ModName(uint vk)
        {
            // Left and right variants map to one name, so a left Shift tap followed by a right
            // Shift tap counts as a double.
            switch (vk)
            {
                case Native.VK_CONTROL: case Native.VK_LCONTROL: case Native.VK_RCONTROL: return "Ctrl";
                case Native.VK_SHIFT: case Native.VK_LSHIFT: case Native.VK_RSHIFT: return "Shift";
                case Native.VK_MENU: case Native.VK_LMENU: case Native.VK_RMENU: return "Alt";
                default: return null;
            }
        }

        IntPtr KeyboardProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                try
                {
                    var k = (Native.KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.KBDLLHOOKSTRUCT));
                    bool injected = (k.dwExtraInfo == Native.MarkerExtraInfo);
                    // 自アプリが送出した入力（SendInput貼り付け等）はシフト判定から除外しないと
                    // ダブルシフトで貼り付けた瞬間に呼び出しが誤発動する
                    if (!injected)
                    {
                        int msg = wParam.ToInt32();
                        bool isDown = msg == Native.WM_KEYDOWN || msg == Native.WM_SYSKEYDOWN;
                        bool isUp = msg == Native.WM_KEYUP || msg == Native.WM_SYSKEYUP;
                        string mod = ModName(k.vkCode);
                        long now = Environment.TickCount;
                        if (isDown)
                        {
                            // A modifier starts tracking only when none is held. Auto-repeat of
                            // the held one changes nothing, so downTime keeps the first press, and
                            // a second modifier makes the press dirty.
                            if (mod != null)
                            {
                                // ダブルシフトを打っている最中に押された別のキーはモッドの一部（Shift+Alt+S 等）
                                if (downMod == null) { downMod = mod; downTime = now; dirty = false; }
                                else if (downMod != mod) { dirty = true; lastTapMod = null; }
                            }
                            else
                            {
                                // Any other key spoils both the current press and a pending first
                                // tap, so Shift+A followed by Shift is not a double.
                                dirty = true; lastTapMod = null;
                                // ユーザー操作の Ctrl+V 検出（長押し・文字リピートを除く。VKラッチで確実に1回）
                                if (k.vkCode == Native.VK_V)
                                {
                                    // The vDown latch lets a held V raise at most one notification
                                    // per press; the 0x8000 bit of GetAsyncKeyState means Ctrl is
                                    // down right now.
                                    if (!vDown && WatchPaste && (Native.GetAsyncKeyState(Native.VK_CONTROL) & 0x8000) != 0)
                                        RaisePaste();
                                    vDown = true;
                                }
                            }
                        }
                        else if (isUp && k.vkCode == Native.VK_V) { vDown = false; }
                        else if (isUp && mod != null && mod != downMod) { lastTapMod = null; }
                        else if (isUp && mod != null && mod == downMod)
                        {
                            // Example: Shift down at 0 and up at 120 is a tap. Down at 300 and up
                            // at 380 gives a 260 ms gap, within 400, so Fire runs and lastTapMod
                            // clears, making a third tap start over.
                            bool isTap = !dirty && (now - downTime) <= TapMaxMs;
                            downMod = null;
                            if (isTap && doubles.Contains(mod))
                            {
                                if (lastTapMod == mod && (now - lastTapTime) <= DoubleGapMs)
                                { lastTapMod = null; Fire(); }
                                else { lastTapMod = mod; lastTapTime = now; }
                            }
                            else lastTapMod = null;
                        }
                    }
                }
                catch { }
            }
            // The keyboard event is always passed on, and exceptions above are swallowed so this
            // call is still made.
            return Native.CallNextHookEx(kbHook, nCode, wParam, lParam);
        }

        IntPtr MouseProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                int msg = wParam.ToInt32();
                // Clicks and wheel turns mark the press dirty, so Shift+click is not a tap.
                if (msg == Native.WM_LBUTTONDOWN || msg == Native.WM_RBUTTONDOWN ||
                    msg == Native.WM_MBUTTONDOWN || msg == Native.WM_MOUSEWHEEL || msg == Native.WM_MOUSEHWHEEL ||
                    msg == Native.WM_XBUTTONDOWN)
                { dirty = true; lastTapMod = null; }
                if (msg == Native.WM_XBUTTONDOWN || msg == Native.WM_XBUTTONUP)
                {
                    // Offset 8 is mouseData in MSLLHOOKSTRUCT, right after the 8-byte point, and
                    // its high word names the X button.
                    int data = Marshal.ReadInt32(lParam, 8);
                    int which = (data >> 16) & 0xFFFF; // 1=Back 2=Forward
                    if (mouseButtons.Contains(which) && !Suspended)
                    {
                        if (msg == Native.WM_XBUTTONDOWN) Fire();
                        // Both down and up of a configured button are swallowed, while Fire runs
                        // on down only; when Suspended, the button passes through.
                        return (IntPtr)1; // サイドボタンのブラウザ戻る/進むを横取り
                    }
                }
            }
            return Native.CallNextHookEx(mouseHook, nCode, wParam, lParam);
        }

        public static bool ParseCombo(string s, out uint mods, out uint vk)
        {
            mods = 0; vk = 0;
            // Modifier words set MOD_ALT 1, MOD_CONTROL 2, MOD_SHIFT 4 and MOD_WIN 8. Any other
            // token is parsed as a Keys name, case-insensitive, and a later one replaces an
            // earlier one.
            foreach (var raw in s.Split('+'))
            {
                string p = raw.Trim();
                if (p == "") continue;
                switch (p.ToLowerInvariant())
                {
                    case "ctrl": case "control": mods |= 0x0002; continue;
                    case "shift": mods |= 0x0004; continue;
                    case "alt": mods |= 0x0001; continue;
                    case "win": mods |= 0x0008; continue;
                }
                try
                {
                    var key = (Keys)Enum.Parse(typeof(Keys), p, true);
                    // The mask keeps the key code and drops the Keys modifier bits.
                    vk = ((uint)key) & 0xFFFF;
                }
                catch { return false; }
            }
            // A string with only modifiers, such as "Ctrl+Shift", fails.
            return vk != 0;
        }

        public static string Describe(string k)
        {
            if (k.StartsWith("double:")) return k.Substring(7) + Lang.T(" ×2連打");
            if (k == "mouse:XButton1") return Lang.T("マウス 戻るボタン");
            if (k == "mouse:XButton2") return Lang.T("マウス 進むボタン");
            return k;
        }

        public static string FromKeyEvent(KeyEventArgs e)
        {
            Keys k = e.KeyCode;
            // A lone modifier returns null so capture waits for a real key; output such as
            // "Ctrl+Shift+K" is in the form ParseCombo reads.
            if (k == Keys.ControlKey || k == Keys.ShiftKey || k == Keys.Menu || k == Keys.LWin || k == Keys.RWin) return null;
            string s = "";
            if (e.Control) s += "Ctrl+";
            if (e.Shift) s += "Shift+";
            if (e.Alt) s += "Alt+";
            return s + k.ToString();
        }

        public void Dispose()
        {
            UnregisterAll();
            // Handles are zeroed, so a second Dispose does nothing more.
            if (kbHook != IntPtr.Zero) { Native.UnhookWindowsHookEx(kbHook); kbHook = IntPtr.Zero; }
            if (mouseHook != IntPtr.Zero) { Native.UnhookWindowsHookEx(mouseHook); mouseHook = IntPtr.Zero; }
        }
    }
}
