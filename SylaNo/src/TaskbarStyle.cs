using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SylaNo.Core;

internal sealed partial class Program
{
    /// <summary>
    /// Оформление панели задач: цвет, непрозрачность и размытие через
    /// SetWindowCompositionAttribute(ACCENT_POLICY) на Shell_TrayWnd и всех
    /// Shell_SecondaryTrayWnd. Explorer сбрасывает акцент (меню «Пуск», развёрнутые окна),
    /// поэтому пока стиль запущен, таймер ставит его заново. Stop / пресет «Выключено»
    /// возвращают панель к виду Windows.
    /// </summary>
    internal static class TaskbarStyle
    {
        internal sealed class Preset
        {
            public string Name { get; set; }
            public byte R { get; set; }
            public byte G { get; set; }
            public byte B { get; set; }
            /// <summary>Непрозрачность в процентах, 0..100.</summary>
            public int Opacity { get; set; }
            public bool Blur { get; set; }
            /// <summary>Пресет «ничего не делать»: панель в стандартном виде.</summary>
            public bool Off { get; set; }
        }

        public static readonly Preset[] BuiltIn =
        {
            new Preset { Name = "Выключено", Off = true },
            new Preset { Name = "Тёмная", R = 14, G = 15, B = 22, Opacity = 85 },
            new Preset { Name = "Полупрозрачная", R = 20, G = 20, B = 20, Opacity = 50 },
            new Preset { Name = "Прозрачная", R = 0, G = 0, B = 0, Opacity = 0 },
            new Preset { Name = "Матовое стекло", R = 24, G = 26, B = 36, Opacity = 40, Blur = true },
            new Preset { Name = "Красный неон", R = 120, G = 8, B = 16, Opacity = 60 },
            new Preset { Name = "Бирюза", R = 6, G = 84, B = 96, Opacity = 60 },
        };

        // ---- SetWindowCompositionAttribute (недокументированный, есть с Windows 10) ----
        const int WCA_ACCENT_POLICY = 19;
        const int ACCENT_DISABLED = 0, ACCENT_ENABLE_TRANSPARENTGRADIENT = 2, ACCENT_ENABLE_ACRYLICBLURBEHIND = 4;
        /// <summary>Флаг «красить GradientColor».</summary>
        const int ACCENT_FLAG_COLOR = 2;

        [StructLayout(LayoutKind.Sequential)]
        struct AccentPolicy { public int AccentState, AccentFlags, GradientColor, AnimationId; }

        [StructLayout(LayoutKind.Sequential)]
        struct CompositionData { public int Attribute; public IntPtr Data; public int SizeOfData; }

        [DllImport("user32.dll")]
        static extern int SetWindowCompositionAttribute(IntPtr h, ref CompositionData data);

        static System.Threading.Timer? keepTimer;
        static Preset? active;
        // ошибка пишется в журнал один раз на запуск стиля, а не на каждый тик таймера
        static bool failLogged;

        /// <summary>Применить и держать: таймер каждые полсекунды ставит стиль заново.
        /// Ошибка первого применения уходит вызывающему (он выключает пресет).</summary>
        public static void Start(Preset p)
        {
            active = p;
            failLogged = false;
            Apply(p, throwToCaller: true);
            keepTimer ??= new System.Threading.Timer(_ => { var a = active; if (a != null) Apply(a); }, null, 500, 500);
        }

        /// <summary>Снять стиль: таймер остановлен, панель возвращена к виду Windows.</summary>
        public static void Stop()
        {
            active = null;
            keepTimer?.Dispose();
            keepTimer = null;
            Apply(new Preset { Name = "Выключено", Off = true });
        }

        /// <summary>Пресет из списка: «Выключено» снимает стиль, остальные запускаются.</summary>
        public static void ApplyPreset(Preset p)
        {
            if (p.Off) Stop(); else Start(p);
        }

        /// <summary>Один раз поставить пресет на все панели задач (Off — стандартный вид).</summary>
        public static void Apply(Preset p, bool throwToCaller = false)
        {
            try
            {
                var accent = new AccentPolicy
                {
                    AccentState = p.Off ? ACCENT_DISABLED : p.Blur ? ACCENT_ENABLE_ACRYLICBLURBEHIND : ACCENT_ENABLE_TRANSPARENTGRADIENT,
                    AccentFlags = p.Off ? 0 : ACCENT_FLAG_COLOR,
                    GradientColor = TaskbarColor.PackGradientColor(p.R, p.G, p.B, p.Opacity)
                };
                int size = Marshal.SizeOf(typeof(AccentPolicy));
                IntPtr mem = Marshal.AllocHGlobal(size);
                try
                {
                    Marshal.StructureToPtr(accent, mem, false);
                    var data = new CompositionData { Attribute = WCA_ACCENT_POLICY, Data = mem, SizeOfData = size };
                    var tray = Native.FindWindow("Shell_TrayWnd", null);
                    if (tray != IntPtr.Zero) SetWindowCompositionAttribute(tray, ref data);
                    // панели на остальных мониторах
                    for (var h = Native.FindWindowEx(IntPtr.Zero, IntPtr.Zero, "Shell_SecondaryTrayWnd", null); h != IntPtr.Zero;
                         h = Native.FindWindowEx(IntPtr.Zero, h, "Shell_SecondaryTrayWnd", null))
                        SetWindowCompositionAttribute(h, ref data);
                }
                finally { Marshal.FreeHGlobal(mem); }
            }
            catch (Exception ex) when (!throwToCaller)
            {
                if (!failLogged) { failLogged = true; Log("TaskbarStyle.Apply: " + ex.Message); }
            }
        }

        // ---- значки панели (ключи Explorer, вступают в силу после перезапуска проводника) ----
        const string AdvancedKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";

        public static void ApplyShellOptions(bool alignCenter, bool smallIcons)
        {
            SetTaskbarAlignCenter(alignCenter);
            SetTaskbarSmallIcons(smallIcons);
        }

        /// <summary>TaskbarAl: 1 — значки по центру (Windows 11), 0 — слева.</summary>
        public static void SetTaskbarAlignCenter(bool on) =>
            Registry.SetValue(AdvancedKey, "TaskbarAl", on ? 1 : 0, RegistryValueKind.DWord);

        /// <summary>TaskbarSmallIcons: 1 — мелкие значки (действует на Windows 10).</summary>
        public static void SetTaskbarSmallIcons(bool on) =>
            Registry.SetValue(AdvancedKey, "TaskbarSmallIcons", on ? 1 : 0, RegistryValueKind.DWord);

        // ---- версия Windows ----
        public static bool IsStyleSupported() => TaskbarBuildSupport.IsSupported(GetWindowsBuild());

        /// <summary>
        /// Номер сборки Windows: из реестра (Environment.OSVersion без манифеста врёт про 9200),
        /// иначе из OSVersion; не Windows — 0 (неизвестно).
        /// </summary>
        public static int GetWindowsBuild()
        {
            try
            {
                if (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", null) is string s
                    && int.TryParse(s, out int build))
                    return build;
            }
            catch { }
            return Environment.OSVersion.Platform == PlatformID.Win32NT ? Environment.OSVersion.Version.Build : 0;
        }

        /// <summary>Завершить explorer.exe; Windows сама поднимает оболочку, а если за 3 с
        /// не подняла — запускаем её сами.</summary>
        public static void RestartExplorer()
        {
            foreach (var p in Process.GetProcessesByName("explorer"))
                using (p) p.Kill();
            for (int i = 0; i < 30 && !ExplorerRunning(); i++) Thread.Sleep(100);
            if (!ExplorerRunning()) Process.Start("explorer.exe");
        }

        static bool ExplorerRunning()
        {
            var list = Process.GetProcessesByName("explorer");
            foreach (var p in list) p.Dispose();
            return list.Length > 0;
        }
    }
}
