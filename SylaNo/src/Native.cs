using System;
using System.Runtime.InteropServices;

/// <summary>
/// Windows-интероп. Задача — прибить окно обоев к рабочему столу так,
/// чтобы оно жило под иконками, но обо всем остальном не догадывалось.
///
/// На Windows 10/11 рабочий стол устроен странно: для каждого монитора есть
/// своя пара окон WorkerW (родитель и потомок), а между ними в z-порядке
/// вставлен SHELLDLL_DefView — окно со всеми иконками. Если сделать обои
/// дочерним окном этого WorkerW, они встанут между иконками и скрытым строем
/// окон настоящих обоев — ровно та геометрия, которую рисует живой рабочий
/// стол. WorkerW при этом надо прятать, иначе он затемнит иконки.
///
/// Если shell так и не породил WorkerW (бывает на VM/RDP), второй трюк:
/// SendMessageTimeout(Progman, 0x052C) — этим сообщением Explorer сам просит
/// вставить WorkerW на место.
/// </summary>
internal static class Native
{
    /// <summary>
    /// The form is parented into the desktop WorkerW; these styles keep it out of activation and of
    /// task switching.
    /// </summary>
    public const int WS_EX_TOOLWINDOW = 0x00000080;     // ToolWindow: не светится в Alt+Tab и панели задач
    public const int WS_EX_NOACTIVATE = 0x08000000;

    public const uint GA_PARENT = 1;

    // ---- FindWindow / прерывание зависших окон --------------------------
    // SendMessageTimeout — потому что обычный SendMessage зависает намертво, когда Explorer завис
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr FindWindow(string c, string w);

    /// <summary>
    /// Timeout flags and wait are per call; res receives the message result only if no timeout
    /// happened.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern IntPtr SendMessageTimeout(IntPtr h, uint msg, IntPtr w, IntPtr l, uint flags, uint timeout, out IntPtr res);

    // ---- enumeration ----------------------------------------------------
    public delegate bool EnumWindowsProc(IntPtr h, IntPtr l);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc cb, IntPtr l);

    [DllImport("user32.dll")]
    public static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc cb, IntPtr l);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern IntPtr FindWindowEx(IntPtr p, IntPtr after, string cls, string win);

    // ---- windows --------------------------------------------------------
    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr SetParent(IntPtr child, IntPtr parent);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr GetParent(IntPtr h);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr GetAncestor(IntPtr h, uint flags);

    [DllImport("user32.dll")]
    public static extern IntPtr GetDesktopWindow();

    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(IntPtr h);

    [DllImport("user32.dll")]
    public static extern bool IsWindow(IntPtr h);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool MoveWindow(IntPtr h, int x, int y, int w, int ht, bool repaint);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetWindowPos(IntPtr h, IntPtr after,
        int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetClassName(IntPtr h, System.Text.StringBuilder s, int max);

    /// <summary>
    /// Class names longer than 255 chars are truncated; that is enough for comparisons like WorkerW
    /// or Progman.
    /// </summary>
    public static string ClassNameOf(IntPtr h) { var s = new System.Text.StringBuilder(256); GetClassName(h, s, 256); return s.ToString(); }

    [DllImport("user32.dll")]
    public static extern IntPtr WindowFromPoint(POINT p);

    [DllImport("user32.dll")]
    public static extern bool ScreenToClient(IntPtr h, ref POINT p);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(IntPtr h, out RECT r);

    // ---- input ----------------------------------------------------------
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool PostMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);

    // ---- hotkeys --------------------------------------------------------
    public const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002;
    public const int WM_HOTKEY = 0x0312;

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterHotKey(IntPtr h, int id);

    // ---- window hook ----------------------------------------------------
    public const int WM_MOUSEMOVE = 0x0200, WM_LBUTTONDOWN = 0x0201,
        WM_LBUTTONUP = 0x0202, WM_RBUTTONDOWN = 0x0204, WM_RBUTTONUP = 0x0205,
        WM_MOUSEWHEEL = 0x020A;
    public const int MK_LBUTTON = 0x0001;
    /// <summary>
    /// A low-level hook lets clicks and movement be seen while the form never takes focus.
    /// </summary>
    public const int WH_MOUSE_LL = 14;

    [StructLayout(LayoutKind.Sequential)]
    public struct MSLLHOOKSTRUCT
    {
        public POINT pt;
        public uint mouseData, flags, time;
        /// <summary>
        /// dwExtraInfo is pointer-sized, so the struct size differs between 32 and 64 bit.
        /// </summary>
        public IntPtr extra;
    }

    public delegate IntPtr HookProc(int code, IntPtr w, IntPtr l);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr SetWindowsHookEx(int id, HookProc fn, IntPtr mod, uint thread);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnhookWindowsHookEx(IntPtr h);

    [DllImport("user32.dll")]
    public static extern IntPtr CallNextHookEx(IntPtr h, int code, IntPtr w, IntPtr l);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr GetModuleHandle(string n);

    // ---- memory (third-party RAM cleaners) ------------------------------
    [StructLayout(LayoutKind.Sequential)]
    public struct MEMORYSTATUSEX
    {
        /// <summary>
        /// dwLength must be set to the struct size before GlobalMemoryStatusEx, or the call fails.
        /// </summary>
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
                     ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")]
    public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);

    // ---- compositor repaint ---------------------------------------------
    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
    }
}
