/*
 * Builds a list of GPU adapters and fills in their load, video memory and temperature readings.
 * DXGI supplies each adapter's identity and total dedicated memory. The PDH counters behind Task
 * Manager supply per-engine utilisation and memory usage, which GpuCounters groups by adapter
 * LUID. Sample drives everything through static state: it refreshes the adapter list when needed,
 * opens the PDH query once, writes readings into the shared GpuReading objects and then picks the
 * active adapter. Close releases the query, and the next Sample opens it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SylaNo.Core;

/// <summary>
/// Загрузка ГПУ — счётчики Windows («диспетчер задач»).
/// PDH: \GPU Engine(*)\Utilization Percentage (Windows 10 1709+); память — \GPU Adapter Memory(*)\
/// Dedicated/Shared Usage.
/// </summary>
internal static class GpuMonitor
{
    /// <summary>
    /// Thin wrapper over pdh.dll; ReadArray turns a wildcard counter into (instance name, value)
    /// pairs.
    /// </summary>
    static class Pdh
    {
        /// <summary>
        /// Values come back as doubles, and NOCAP100 keeps percentages above 100 from being
        /// clipped.
        /// </summary>
        private const uint PDH_FMT_DOUBLE = 0x00000200, PDH_FMT_NOCAP100 = 0x00008000;
        private const uint PDH_MORE_DATA = 0x800007D2;

        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] public static extern uint PdhOpenQueryW(string dataSource, IntPtr userData, out IntPtr query);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] public static extern uint PdhAddEnglishCounterW(IntPtr query, string path, IntPtr userData, out IntPtr counter);
        [DllImport("pdh.dll")] public static extern uint PdhCollectQueryData(IntPtr query);
        [DllImport("pdh.dll")] public static extern uint PdhCloseQuery(IntPtr query);

        [DllImport("pdh.dll", CharSet = CharSet.Unicode, EntryPoint = "PdhGetFormattedCounterArrayW")]
        private static extern uint PdhGetFormattedCounterArrayW(IntPtr counter, uint format, ref uint bufferSize, out uint itemCount, IntPtr buffer);

        public static List<KeyValuePair<string, double>> ReadArray(IntPtr counter)
        {
            var list = new List<KeyValuePair<string, double>>();
            uint size = 0, count;
            // The first call passes no buffer and only asks for the needed size; any result other
            // than PDH_MORE_DATA, or a size of zero, gives an empty list.
            if (PdhGetFormattedCounterArrayW(counter, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, ref size, out count, IntPtr.Zero) != PDH_MORE_DATA || size == 0) return list;
            IntPtr buf = Marshal.AllocHGlobal((int)size);
            try
            {
                // The second call fills the buffer; the item count is taken from this call rather
                // than the sizing call.
                if (PdhGetFormattedCounterArrayW(counter, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, ref size, out count, buf) != 0) return list;
                // PDH_FMT_COUNTERVALUE_ITEM_W: указатель на имя экземпляра (+ выравнивание до 8 и в 32 битах), DWORD статус, [выравнивание], DOUBLE значение
                int itemSize = 24;  // sizeof(PDH_FMT_COUNTERVALUE_ITEM_W) с выравниванием, в 32 и 64 битах
                for (long i = 0; i < count; i++)
                {
                    // Items are packed at a fixed 24-byte stride, so item 2 starts at byte 48.
                    IntPtr p = buf + (int)(i * itemSize);
                    string name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(p));
                    // The status DWORD sits at offset 8, after the name pointer padded to 8 bytes.
                    uint status = (uint)Marshal.ReadInt32(p, 8);
                    if (status != 0 && status != 1) continue;   // годны только «данные верны» (0) и «новые данные» (1)
                    // The double sits after the status DWORD and its padding: offset 16 on both
                    // 64-bit and 32-bit.
                    double val = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(p, 16));
                    // Instances with no name are dropped because the caller keys values by name.
                    if (name != null) list.Add(new KeyValuePair<string, double>(name, val));
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
            return list;
        }
    }

    // DXGI 1.1 только COM-таблицей (без SharpDX): CreateDXGIFactory1 -> EnumAdapters1 -> GetDesc1.
    // Список — как в Windows («Спецификации > Видеоадаптер»): без программных WARP/Remote.
    static class Dxgi
    {
        /// <summary>
        /// Interface id passed to CreateDXGIFactory1 so that it returns a factory of that
        /// interface.
        /// </summary>
        static readonly Guid IID_IDXGIFactory1 = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");

        [DllImport("dxgi.dll")] private static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr factory);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int EnumAdapters1Fn(IntPtr self, uint index, out IntPtr adapter);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetDesc1Fn(IntPtr self, IntPtr desc);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint ReleaseFn(IntPtr self);

        /// <summary>
        /// Reads the vtable pointer stored in the object's first word, then the function pointer at
        /// position index, and wraps it as a delegate. The index must match the method's place in
        /// the interface.
        /// </summary>
        private static T Slot<T>(IntPtr obj, int index) where T : Delegate
        {
            IntPtr vtbl = Marshal.ReadIntPtr(obj);
            return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(vtbl, index * IntPtr.Size));
        }

        public static List<AdapterDesc> Enumerate()
        {
            var res = new List<AdapterDesc>();
            Guid g = IID_IDXGIFactory1;
            IntPtr factory;
            // A negative HRESULT or a null factory means DXGI is unavailable, and the result is an
            // empty list.
            if (CreateDXGIFactory1(ref g, out factory) < 0 || factory == IntPtr.Zero) return res;
            try
            {
                var enumFn = Slot<EnumAdapters1Fn>(factory, 12);
                // Enumeration stops at 16 adapters or at the first failed call, whichever comes
                // first.
                for (uint i = 0; i < 16; i++)
                {
                    IntPtr adapter;
                    if (enumFn(factory, i, out adapter) < 0) break;            // DXGI_ERROR_NOT_FOUND — штатный конец перебора
                    if (adapter == IntPtr.Zero) break;
                    try
                    {
                        // Room for DXGI_ADAPTER_DESC1: 256 bytes of name, four UINTs (16), three
                        // SIZE_Ts, an 8-byte LUID and Flags, plus 4 spare bytes. That is 312 bytes
                        // on 64-bit.
                        IntPtr descBuf = Marshal.AllocHGlobal(272 + 3 * IntPtr.Size + 8 + 4 + 4);
                        try
                        {
                            // The adapter is released in the finally block even when GetDesc1
                            // fails, so each enumerated adapter gets exactly one release.
                            int hr = Slot<GetDesc1Fn>(adapter, 10).Invoke(adapter, descBuf);
                            if (hr >= 0)
                            {
                                // DXGI_ADAPTER_DESC1: WCHAR[128] Description; UINT VendorId,DeviceId,SubSysId,Revision;
                                //  SIZE_T DedicatedVideoMemory,DedicatedSystemMemory,SharedSystemMemory; LUID; UINT Flags
                                int o = 256;
                                // Reads the full 128-character field and cuts at the first NUL.
                                var d = new AdapterDesc { Description = Marshal.PtrToStringUni(descBuf, 128).Split('\0')[0] };
                                d.VendorId = (uint)Marshal.ReadInt32(descBuf, o); d.DeviceId = (uint)Marshal.ReadInt32(descBuf, o + 4);
                                // Skips SubSysId and Revision. On 64-bit the offsets then run
                                // DedicatedVideoMemory 272, SharedSystemMemory 288, LUID 296,
                                // Flags 304.
                                o += 16;
                                d.DedicatedVideoMemory = (ulong)Marshal.ReadIntPtr(descBuf, o).ToInt64(); o += IntPtr.Size;
                                o += IntPtr.Size;  // DedicatedSystemMemory
                                d.SharedSystemMemory = (ulong)Marshal.ReadIntPtr(descBuf, o).ToInt64(); o += IntPtr.Size;
                                d.LuidLow = (uint)Marshal.ReadInt32(descBuf, o); d.LuidHigh = Marshal.ReadInt32(descBuf, o + 4); o += 8;
                                d.Flags = (uint)Marshal.ReadInt32(descBuf, o);
                                res.Add(d);
                            }
                        }
                        finally { Marshal.FreeHGlobal(descBuf); }
                    }
                    finally { Slot<ReleaseFn>(adapter, 2).Invoke(adapter); }
                }
            }
            finally { Slot<ReleaseFn>(factory, 2).Invoke(factory); }
            return res;
        }
    }

    /// <summary>
    /// Raw fields copied from one DXGI description. LuidHigh is signed, following the LUID
    /// HighPart.
    /// </summary>
    internal struct AdapterDesc
    {
        public string Description;
        public uint VendorId, DeviceId;
        public ulong DedicatedVideoMemory, SharedSystemMemory;
        public uint LuidLow;
        public int LuidHigh;
        public uint Flags;
    }

    /// <summary>
    /// PDH query and counter handles, shared by EnsurePdh, Sample and Close.
    /// </summary>
    private static IntPtr query = IntPtr.Zero;
    private static IntPtr cEngine = IntPtr.Zero, cDedicated = IntPtr.Zero, cShared = IntPtr.Zero;

    /// <summary>Адаптеры (после Sample — с загрузкой).</summary>
    public static IReadOnlyList<GpuReading> Adapters { get { return adapters; } }
    /// <summary>
    /// Index into Adapters, or -1 when no adapter has been picked.
    /// </summary>
    public static int Active { get { return active; } }
    public static GpuReading ActiveAdapter { get { return (active < 0 || active >= adapters.Count) ? null : adapters[active]; } }

    /// <summary>Выделенная память i-го адаптера (ГБ) из DXGI.</summary>
    public static double DedicatedGB(int i) { return (i >= 0 && i < dedicatedTotal.Length) ? dedicatedTotal[i] / 1073741824.0 : 0; }

    /// <summary>
    /// dedicatedTotal runs parallel to adapters: entry i is the DXGI dedicated memory of adapter i.
    /// </summary>
    private static List<GpuReading> adapters = new List<GpuReading>();
    private static ulong[] dedicatedTotal = new ulong[0];
    private static int active = -1;
    /// <summary>
    /// errLogged is shared by DXGI and PDH errors, so only the first error from either source is
    /// logged.
    /// </summary>
    private static bool pdhOk, pdhTried, errLogged;
    private static DateTime adaptersReadAt = DateTime.MinValue;

    /// <summary>
    /// Defaults to a no-op so that logging calls need no null check.
    /// </summary>
    public static Action<string> Log = _ => { };

    /// <summary>
    /// DedicatedGB divides by 2^30, so 8589934592 bytes gives 8.0.
    /// </summary>
    public static void RefreshAdapters()
    {
        try
        {
            var found = new List<GpuReading>();
            var tot = new List<ulong>();
            foreach (var d in Dxgi.Enumerate())
            {
                if ((d.Flags & 2) != 0) continue;                       // DXGI_ADAPTER_FLAG_SOFTWARE — WARP/псевдоадаптер удалённого рабочего стола
                if (d.VendorId == GpuNames.VendorMicrosoft) continue;                     // 0x1414 (Microsoft): WARP/Basic Render и драйвер экрана удалённого подключения
                // An adapter whose LUID is already in the list is skipped.
                if (found.Any(x => x.Luid == GpuCounters.LuidKey(d.LuidHigh, d.LuidLow))) continue;
                found.Add(new GpuReading { Luid = GpuCounters.LuidKey(d.LuidHigh, d.LuidLow), Name = d.Description?.Trim() ?? "", VendorId = d.VendorId,
                    Discrete = GpuNames.IsDiscrete(d.Description, d.VendorId, d.DedicatedVideoMemory) });
                tot.Add(d.DedicatedVideoMemory);
            }
            // The new list counts as changed only when the joined LUID+name keys differ.
            bool changed = string.Join("|", found.Select(a => a.Luid + a.Name)) != string.Join("|", adapters.Select(a => a.Luid + a.Name));
            // An empty DXGI result never replaces a non-empty list, so existing readings survive a
            // failed enumeration. A changed list resets active to -1 because old indices no longer
            // fit.
            if (found.Count > 0 || adapters.Count == 0) { adapters = found; dedicatedTotal = tot.ToArray(); if (changed) { active = -1; Log("видеокарты (DXGI): " + (found.Count == 0 ? "нет" : string.Join("; ", found.Select((a, i) => $"{a.Name} [{a.Luid}] {(a.Discrete ? "дискретная" : "встроенная")} {tot[i] / 1048576} МБ")))); } }
            adaptersReadAt = DateTime.Now;
        }
        catch (Exception e) { if (!errLogged) { errLogged = true; Log("DXGI: " + e.Message); } }
    }

    private static void EnsurePdh()
    {
        // Only one attempt is made per open cycle. After a failure pdhOk stays false until Close
        // clears pdhTried.
        if (pdhTried) return;
        pdhTried = true;
        try
        {
            uint rc = Pdh.PdhOpenQueryW(null, IntPtr.Zero, out query);
            if (rc != 0) { Log("PDH open: 0x" + rc.ToString("X")); return; }
            rc = Pdh.PdhAddEnglishCounterW(query, @"\GPU Engine(*)\Utilization Percentage", IntPtr.Zero, out cEngine);
            // Without the engine counter the query is useless, so pdhOk stays false. The two
            // memory counters are optional and their failures are ignored.
            if (rc != 0) { Log("PDH GPU Engine недоступен: 0x" + rc.ToString("X") + " (старый драйвер или Windows 10 до 1709)"); return; }
            Pdh.PdhAddEnglishCounterW(query, @"\GPU Adapter Memory(*)\Dedicated Usage", IntPtr.Zero, out cDedicated);
            Pdh.PdhAddEnglishCounterW(query, @"\GPU Adapter Memory(*)\Shared Usage", IntPtr.Zero, out cShared);
            // Rate counters need two samples, so this first collect is the baseline for the
            // collect in Sample.
            Pdh.PdhCollectQueryData(query);   // первая выборка для rate-счётчиков
            pdhOk = true;
        }
        catch (Exception e) { Log("PDH: " + e.Message); pdhOk = false; }
    }

    /// <summary>Обновить загрузку (+память, есть у дискретных). lhmGpus — GPU-сенсоры LHM (имя, тип, °C) для t°.</summary>
    public static double Sample(IReadOnlyList<(string Name, string Type, double? Temp)> lhmGpus)
    {
        // Re-enumerates when the list is empty or was last read more than 10 minutes ago.
        if (adapters.Count == 0 || DateTime.Now - adaptersReadAt > TimeSpan.FromMinutes(10)) RefreshAdapters();
        EnsurePdh();
        Dictionary<string, double> load = null, dedGB = null;
        if (pdhOk)
        {
            try
            {
                // Values are read only when the collect succeeds; otherwise load and dedGB stay
                // null.
                if (Pdh.PdhCollectQueryData(query) == 0)
                {
                    load = GpuCounters.LoadPerAdapter(Pdh.ReadArray(cEngine));
                    if (cDedicated != IntPtr.Zero) dedGB = GpuCounters.PerAdapter(Pdh.ReadArray(cDedicated));
                    if (cShared != IntPtr.Zero) { GpuCounters.PerAdapter(Pdh.ReadArray(cShared)); /* общую память пока не выводим */ }
                }
            }
            catch (Exception e) { if (!errLogged) { errLogged = true; Log("PDH collect: " + e.Message); } }
        }
        // Adapters created here have no dedicatedTotal entry, so their VRAM fields stay null.
        if (adapters.Count == 0 && load != null)     // DXGI не отдал (RDP-вывод) — МОНИТОРИМ ТО, чем реально считают (PDH-счётчики из диспетчера задач)
            foreach (var luid in load.Keys) adapters.Add(new GpuReading { Luid = luid, Name = "" });
        for (int i = 0; i < adapters.Count; i++)
        {
            var a = adapters[i];
            // An adapter with no matching counter instance reports a load of 0.
            a.Load = load != null && load.TryGetValue(a.Luid, out double L) ? L : 0;
            ulong tot = i < dedicatedTotal.Length ? dedicatedTotal[i] : 0;
            // VRAM is shown only for discrete adapters with a non-zero DXGI total. Used memory
            // stays null when the counter has no value for that LUID.
            if (a.Discrete && tot > 0)
            {
                a.VramTotalGB = tot / 1073741824.0;
                a.VramUsedGB = dedGB != null && dedGB.TryGetValue(a.Luid, out double d) ? d / 1073741824.0 : null;
            }
            else { a.VramTotalGB = null; a.VramUsedGB = null; }
            // Temperatures are cleared on each sample, so an adapter that loses its sensor match
            // does not keep an old value.
            a.Temp = null;
        }
        // датчики температуры: матчим с адаптерами по НАЗВАНИЮ — на разных машинах набор и порядок разные
        if (lhmGpus != null && lhmGpus.Count > 0)
        {
            var sel = lhmGpus.Select(g => (g.Type, g.Name)).ToList();
            int[] map = GpuNames.MatchSensors(adapters, sel);
            // map[i] is an index into lhmGpus for adapter i, or negative when nothing matched.
            for (int i = 0; i < map.Length; i++) if (map[i] >= 0) adapters[i].Temp = lhmGpus[map[i]].Temp;
        }
        // The previous active index is passed in so that the choice can carry over between
        // samples.
        active = GpuSelector.PickActive(adapters, active);
        // Returns 0 when no adapter is active.
        return ActiveAdapter?.Load ?? 0;
    }

    public static void Close()
    {
        // Errors from closing are swallowed. Resetting pdhTried lets the next Sample reopen the
        // query from scratch.
        try { if (query != IntPtr.Zero) Pdh.PdhCloseQuery(query); } catch { /* ignore */ }
        query = IntPtr.Zero; pdhOk = false; pdhTried = false;
    }
}
