/*
 * Handles several chores for Program: removing pinned certificates from the Windows trust stores,
 * loading embedded resources, creating and filling config.json, and showing the taskbar appearance
 * dialog. Config access goes through ReadConfig and WriteConfig. When the file exists but cannot
 * be parsed, ReadConfig returns an empty object marked as unread, and WriteConfig refuses to write
 * it, so a failed read cannot wipe the keys on disk. Each dialog handler rereads the config, sets
 * its own keys, writes it back and then applies the style through TaskbarStyle, so every change
 * starts from the file rather than from the form. PushConfig sends the parsed config into the
 * WebView2 page, and RestartEngine releases the single-instance mutex through Cleanup before it
 * starts the replacement process.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using System.Drawing;
using System.Management;
using System.Security.Cryptography.X509Certificates;
using LibreHardwareMonitor.Hardware;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Reflection;
using System.IO.Compression;
using SylaNo.Core;

internal sealed partial class Program
{
    // Снести наши сертификаты из хранилищ доверия Windows. Запуск без прав администратора ничего не меняет; админ-запуск чистит.
    static void RemoveOurTrustCerts(string where)
    {
        // Without admin rights the LocalMachine stores cannot be opened for writing, so the method
        // only logs and returns; otherwise the removal counts from each store are summed for one
        // summary log line.
        if (!IsAdministrator())
        { Log($"codesign: чистка хранилищ пропущена — процесс без прав администратора ({where})"); return; }
        int removed = 0;
        removed += RemoveFromStore(StoreName.Root, StoreLocation.LocalMachine);
        removed += RemoveFromStore(StoreName.TrustedPublisher, StoreLocation.LocalMachine);
        removed += RemoveFromStore(StoreName.AuthRoot, StoreLocation.LocalMachine);
        removed += RemoveFromStore(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
        // The CurrentUser Root store is cleaned only when the caller tag is not "старт", and with
        // physicalOnly, so it is left alone whenever the LocalMachine Root store still holds any
        // of the listed thumbprints.
        if (where != "старт") removed += RemoveFromStore(StoreName.Root, StoreLocation.CurrentUser, physicalOnly: true);
        Log(removed > 0
            ? $"codesign: сняты сертификаты BRITEREX из хранилищ доверия Windows: {removed} ({where})"
            : $"codesign: в хранилищах доверия Windows сертификатов BRITEREX нет ({where})");
    }

    // physicalOnly: если отпечаток есть в машинном хранилище — это хранилище не трогаем.
    static int RemoveFromStore(StoreName sn, StoreLocation loc, bool physicalOnly = false)
    {
        int removed = 0;
        try
        {
            // With physicalOnly the machine store of the same name is opened read-only and checked
            // first; a single listed thumbprint found there makes the method return 0 without
            // opening the requested store.
            if (physicalOnly)
            {
                using var phys = new X509Store(sn, StoreLocation.LocalMachine);
                phys.Open(OpenFlags.ReadOnly);
                foreach (var t in CodeSignPin.RemoveFromTrustStores)
                    if (StoreHasThumbprint(phys, t)) return 0;
            }
            var st = new X509Store(sn, loc);
            try
            {
            st.Open(OpenFlags.ReadWrite);
            // The loop runs over a snapshot list, so certificates can be removed from the open
            // store while it runs.
            foreach (var c in st.Certificates.Cast<X509Certificate2>().ToList())
            {
                foreach (var t in CodeSignPin.RemoveFromTrustStores)
                {
                    // Thumbprints are compared case-insensitively because hex strings may differ
                    // only in letter case. A failed Remove is logged and the loop goes on with the
                    // other certificates.
                    if (string.Equals(c.Thumbprint, t, StringComparison.OrdinalIgnoreCase))
                    {
                        try { st.Remove(c); removed++; Log($"codesign: убран {c.Subject} ({t}) из {loc}\\{sn}"); }
                        catch (Exception ex) { Log($"codesign: не удалось убрать {t} из {loc}\\{sn}: {ex.Message}"); }
                    }
                }
            }
            }
            finally { st?.Dispose(); }
        }
        catch (Exception ex) { Log($"codesign: {loc}\\{sn}: {ex.Message}"); }
        // An exception while opening a store is logged, and whatever was counted before it is
        // still returned, so a partial clean reports a partial count.
        return removed;
    }

    // Доверенный корневой сертификат из встроенного ресурса (проверяется по отпечатку).
    static X509Certificate2? PinnedRootCert()
    {
        try
        {
            // Loads the embedded root certificate. The stream is copied into memory because
            // LoadCertificate takes a byte array. The result is null when the resource is missing,
            // loading throws, or the thumbprint does not match CODESIGN_ROOT_THUMBPRINT. The
            // caller owns and must dispose the returned certificate.
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SylaNo.velvero_root_ca.cer");
            if (s == null) return null;
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            var cert = X509CertificateLoader.LoadCertificate(ms.ToArray());
            // A certificate whose thumbprint does not match is disposed here, because nothing else
            // holds a reference to it.
            if (!CodeSignPin.SameThumbprint(cert.Thumbprint, CODESIGN_ROOT_THUMBPRINT))
            { cert.Dispose(); return null; }
            return cert;
        }
        catch { return null; }
    }

    /// <summary>
    /// Does a linear, case-insensitive scan of an already opened store and returns true on the
    /// first match.
    /// </summary>
    static bool StoreHasThumbprint(X509Store store, string thumbprint)
    {
        foreach (var c in store.Certificates)
            if (string.Equals(c.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    static void EnsureConfig()
    {
        // A first run writes the commented template with a perfMode chosen from the detected GPU
        // names. Later runs only add missing keys.
        if (!File.Exists(ConfigPath))
        {
            var gpuNames = ReadGpuNames();
            int mode = EngineDefaults.DefaultPerfMode(gpuNames);
            File.WriteAllText(ConfigPath, ConfigTemplate(mode));
            // The fresh file is read back and rewritten to add perfDefaults = 155. WriteConfig
            // writes plain indented JSON, so this step also drops the template's // comments. Any
            // failure here is swallowed, and the file stays as the template wrote it.
            try { var fresh = ReadConfig(); fresh["perfDefaults"] = 155; WriteConfig(fresh); } catch { }
            Log($"config.json создан: perfMode={mode} (лёгкое движение — умолчание 1.5.5; видеоконтроллеры: {(gpuNames.Count == 0 ? "не определены" : string.Join(" | ", gpuNames))}), clickThrough=false");
            return;
        }
        // Дозаполнить отсутствующие ключи (конфиг создан старой версией).
        try
        {
            // dirty collects every change, so the file is rewritten once, and only if at least one
            // key was added or migrated.
            var cfg = ReadConfig(); bool dirty = false;
            if (EngineDefaults.PerfModeMissing(cfg))
            {
                int mode = EngineDefaults.DefaultPerfMode(ReadGpuNames());
                cfg["perfMode"] = mode; dirty = true;
                Log($"config: ключа perfMode не было — ставлю умолчание {mode}");
            }
            // The value is captured before the migration so the log line can show whether perfMode
            // changed; it defaults to 1 when the key is absent.
            int before = CfgInt(cfg, "perfMode", 1);
            if (EngineDefaults.MigratePerfDefault(cfg))
            {
                dirty = true;
                int after = CfgInt(cfg, "perfMode", 1);
                Log($"config: правила анимации 1.5.5 — perfMode {before}{(after != before ? $" → {after} (лёгкое движение по умолчанию)" : " оставлен (выбор человека)")}");
            }
            // The null check is true both for a missing key and for an explicit JSON null, so only
            // those cases are filled. Existing values are kept even when they have an unexpected
            // type.
            if (cfg["clickThrough"] == null) { cfg["clickThrough"] = false; dirty = true; Log("config: ключа clickThrough не было — клик по обоям выключен (умолчание 1.4.10)"); }
            // новые ключи — только дозаполнение (чужие значения не трогаем)
            if (cfg["tileMetricCpu"] == null) { cfg["tileMetricCpu"] = 0; dirty = true; }
            if (cfg["tileMetricGpu"] == null) { cfg["tileMetricGpu"] = 0; dirty = true; }
            // If ReadConfig returned an unread marker, this write is refused inside WriteConfig
            // and nothing on disk changes.
            if (dirty) WriteConfig(cfg);
        }
        catch (Exception ex) { Log("EnsureConfig (дозаполнение ключей): " + ex.Message); }
    }

    /// <summary>
    /// The template contains // comments, which plain JSON does not allow; that is why every reader
    /// passes the text through StripComments. perfMode is spliced in as a bare number.
    /// </summary>
    static string ConfigTemplate(int perfMode) => @"{
  ""gaugeStyle"": 0,        // 0=плитки, 1=кольца
  ""clockFont"": 0,         // 0=Montserrat 1=Orbitron 2=Rajdhani
  ""lightMode"": false,
  ""showName"": true,
  ""clubNeon"": true,       // неон CLUB вкл/выкл
  ""showTemp"": true,
  ""showGraphs"": true,
  ""perfMode"": " + perfMode + @",          // 0=без анимации 1=лёгкое движение (умолчание) 2=полная анимация
  ""clickThrough"": false,  // клик по обоям (панель по клику) — глобальный хук мыши, по умолчанию выкл
  ""tileMetricCpu"": 0,     // что показывает плитка CPU: 0=авто 1=температура 2=нагрузка
  ""tileMetricGpu"": 0,     // то же для плитки GPU
  ""gpuMode"": ""auto""       // auto/on/off — рендер WebView2 (off = программный, помогает на слабых/проблемных Intel iGPU)
}
";

    static void PushConfig()
    {
        try
        {
            // Reads the file directly instead of through ReadConfig. A root that is not an object
            // becomes an empty object, and ApplyQualityToConfig adjusts that object before it goes
            // to the page. A null web throws at the web! dereference and is logged by the catch.
            // The script task is not awaited, so this returns before the page runs the call.
            var raw = File.ReadAllText(ConfigPath);
            var obj = JsonNode.Parse(StripComments(raw)) as JsonObject ?? new JsonObject();
            ApplyQualityToConfig(obj);
            // The script checks window.velveroConfig first, so pushing before the page has defined it
            // does nothing instead of throwing in the page.
            web!.CoreWebView2.ExecuteScriptAsync("window.velveroConfig && velveroConfig(" + obj.ToJsonString() + ")");
        }
        catch (Exception ex) { Log("PushConfig: " + ex.Message); }
    }

    // Снять //-комментарии ВНЕ строк (regex ломал бы https:// внутри строк)
    static string StripComments(string s) => SylaNo.Core.ConfigText.StripComments(s);


    static Icon? LoadAppIcon() // фирменная иконка (SylaNo.app.ico)
    {
        // A missing resource is turned into an exception so the catch returns null, just as for a
        // resource that is not a valid icon.
        try { using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SylaNo.app.ico") ?? throw new Exception(); return new Icon(s); } catch { return null; }
    }

    // Image из встроенного app_logo.png (логотип CLUB).
    static Image? LoadLogoImage()
    {
        try
        {
            // The image is read through a separate MemoryStream that is left open. GDI+ images
            // made by Image.FromStream need their stream for as long as the image lives, and
            // Position is rewound because CopyTo leaves it at the end.
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SylaNo.app_logo.png") ?? throw new Exception();
            var ms = new MemoryStream(); s.CopyTo(ms); ms.Position = 0;
            return Image.FromStream(ms);
        }
        catch { return null; }
    }

    static Form StyledForm(string title, int w, int h)
    {
        // Builds a fixed-size, centered, topmost dialog with no maximize or minimize box. It uses
        // the shared BG colour and appIcon, and FormDarkExt gives it a dark title bar.
        return FormDarkExt.WithDarkTitle(new Form { Text = title, ClientSize = new Size(w, h), StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = BG, ForeColor = Color.White, Font = new Font("Segoe UI", 10f), Icon = appIcon, ShowInTaskbar = true, TopMost = true });
    }
    static Button StyledButton(string text, bool primary = false)
    {
        // Primary buttons get the ACCENT fill and no border. Other buttons get the CARD fill with
        // a 1-pixel grey border.
        var b = new Button { Text = text, Height = 38, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, Cursor = Cursors.Hand, Font = new Font("Segoe UI Semibold", 10f) };
        b.FlatAppearance.BorderSize = primary ? 0 : 1; b.FlatAppearance.BorderColor = Color.FromArgb(70, 70, 80);
        b.BackColor = primary ? ACCENT : CARD;
        return b;
    }
    static ComboBox AddCombo(Control parent, ref int y, string label, string[] items, int sel)
    {
        parent.Controls.Add(new Label { Text = label, Left = 22, Top = y + 3, Width = 220, ForeColor = MUTE });
        var cb = new ComboBox { Left = 240, Top = y, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = CARD, ForeColor = Color.White };
        // The selection is clamped into range: sel = -1 gives 0, and sel = 5 with two items gives
        // 1. With no items the result is -1, which means no selection.
        cb.Items.AddRange(items); cb.SelectedIndex = Math.Min(Math.Max(sel, 0), items.Length - 1);
        // y is passed by ref and advanced 40 pixels, so successive calls stack rows down the
        // parent.
        parent.Controls.Add(cb); y += 40; return cb;
    }
    static CheckBox AddCheck(Control parent, ref int y, string label, bool val)
    {
        var c = new CheckBox { Text = label, Left = 22, Top = y, Width = 418, Height = 28, Checked = val, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        // A check box row takes 34 pixels, which is less than the 40 used by a combo row.
        parent.Controls.Add(c); y += 34; return c;
    }

    // config I/O
    // Пустые объекты, выданные вместо существующего, но не прочитанного config.json: WriteConfig их не пишет.
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<JsonObject, object> unreadConfigs = new();
    /// <summary>
    /// unreadConfigs matches objects by reference and does not keep them alive, so the unread mark
    /// lasts exactly as long as the returned object.
    /// </summary>
    static JsonObject ReadConfig()
    {
        try
        {
            // A missing, unreadable or non-object config yields an empty object; for a file that
            // exists but was not read (locked, malformed) it is marked, so writing it back cannot
            // wipe the keys on disk.
            var j = JsonNode.Parse(StripComments(File.ReadAllText(ConfigPath))) as JsonObject;
            // The as-cast yields null for an array or literal root, and Parse yields null for the
            // text "null"; both cases go the unread path.
            return j ?? UnreadConfig();
        }
        catch { return UnreadConfig(); }
    }
    static JsonObject UnreadConfig()
    {
        var c = new JsonObject();
        // The object is marked only when the file exists. A missing file gives an unmarked empty
        // object, so the first WriteConfig can create the file.
        if (File.Exists(ConfigPath)) unreadConfigs.Add(c, null);
        return c;
    }
    static void WriteConfig(JsonObject c)
    {
        // The lookup is by reference, so only the very object ReadConfig handed out is blocked.
        if (unreadConfigs.TryGetValue(c, out _)) { Log("WriteConfig: config.json не прочитан — не перезаписываю"); return; }
        // Writes indented JSON without the template comments. A write error is logged and never
        // reaches the caller.
        try { File.WriteAllText(ConfigPath, c.ToJsonString(new JsonSerializerOptions { WriteIndented = true })); }
        catch (Exception ex) { Log("WriteConfig: " + ex.Message); }
    }
    static int CfgInt(JsonObject c, string k, int d) => JsonConfig.GetInt(c, k, d);
    static bool CfgBool(JsonObject c, string k, bool d) => JsonConfig.GetBool(c, k, d);

    // Перезапуск движка (новый PID) — файл config.json НЕ удаляем, он уже обновлён через WriteConfig.
    static void RestartEngine()
    {
        try
        {
            // The order matters. intentionalExit is set first, and Cleanup releases the
            // single-instance mutex before Process.Start, so the new "--run" process can take the
            // mutex.
            Log("restart requested (settings change) — отпускаю single-instance мьютекс перед стартом замены");
            intentionalExit = true;
            Cleanup(); // мьютекс отпускаем до старта замены
            Process.Start(new ProcessStartInfo(SelfExe!, "--run") { UseShellExecute = true });
        }
        catch (Exception ex) { Log("RestartEngine: " + ex.Message); }
        // Whether or not the start succeeded, the CRASHFLAG file is deleted and the tray icon
        // hidden before Application.Exit. Each step ignores its own failure so the exit still
        // happens.
        try { File.Delete(CRASHFLAG); } catch { }
        try { if (tray != null) tray.Visible = false; } catch { }
        Application.Exit();
    }

    static string CfgStr(JsonObject c, string k, string d) => JsonConfig.GetString(c, k, d);


    // Читать/писать список пресетов из config.json
    static JsonArray TaskbarCustomArray(JsonObject c) => c["taskbarCustomPresets"] as JsonArray ?? new JsonArray();
    static List<TaskbarStyle.Preset> LoadCustomPresets(JsonObject c)
    {
        // Entries that are not objects are skipped. Missing fields fall back to the name "Без
        // имени", RGB 20, opacity 60 and blur false. A field of the wrong type throws, and the
        // catch returns the presets parsed before it. The (byte) cast is unchecked, so r = 300
        // becomes 44.
        var list = new List<TaskbarStyle.Preset>();
        try
        {
            foreach (var n in TaskbarCustomArray(c))
            {
                if (n is not JsonObject o) continue;
                list.Add(new TaskbarStyle.Preset
                {
                    Name = (string?)o["name"] ?? "Без имени",
                    R = (byte)(int)(o["r"] ?? 20), G = (byte)(int)(o["g"] ?? 20), B = (byte)(int)(o["b"] ?? 20),
                    Opacity = (int)(o["opacity"] ?? 60), Blur = (bool)(o["blur"] ?? false)
                });
            }
        }
        catch (Exception e) { Log("LoadCustomPresets: " + e.Message); }
        return list;
    }

    static void SaveCustomPresets(JsonObject c, List<TaskbarStyle.Preset> list)
    {
        // Replaces the whole array with the given list. Bytes are stored as ints. Nothing is
        // written to disk here; the caller must call WriteConfig.
        var arr = new JsonArray();
        foreach (var p in list)
            arr.Add(new JsonObject
            {
                ["name"] = p.Name, ["r"] = (int)p.R, ["g"] = (int)p.G, ["b"] = (int)p.B,
                ["opacity"] = p.Opacity, ["blur"] = p.Blur
            });
        c["taskbarCustomPresets"] = arr;
    }

    // Найти пресет по имени: сначала в встроенных, потом в кастомных
    static TaskbarStyle.Preset? FindPreset(string name, List<TaskbarStyle.Preset> custom)
    {
        // Built-in presets are searched first, so a custom preset with a built-in's name is never
        // returned. Among custom presets the first match wins. The comparison is ordinal and
        // case-sensitive.
        foreach (var b in TaskbarStyle.BuiltIn)
            if (b.Name == name) return b;
        foreach (var p in custom)
            if (p.Name == name) return p;
        return null;
    }

    // При старте: если есть сохранённый пресет — применить.
    // Если стиль на этой версии Windows не поддерживается — ничего не делаем.
    static void InitTaskbarFromConfig()
    {
        var c = ReadConfig();
        var name = CfgStr(c, "taskbarPresetName", "");
        // An empty name or "Выключено" means no preset is active, and nothing is applied.
        if (string.IsNullOrEmpty(name) || name == "Выключено") { Log("taskbar: no preset active"); return; }
        if (!TaskbarStyle.IsStyleSupported())
        {
            Log("taskbar: build " + TaskbarStyle.GetWindowsBuild() + " — стили панели не поддерживаются, сохранённый пресет '" + name + "' НЕ применяется на старте (без мигания)");
            return;
        }
        TaskbarStyle.Preset? p;
        try
        {
            // "Свой цвет…" is rebuilt from the separate custom RGB and opacity keys, which default
            // to 24 and 55. Any other name is looked up with FindPreset.
            p = name == "Свой цвет…"
                ? new TaskbarStyle.Preset { Name = "Свой цвет", R = (byte)CfgInt(c, "taskbarCustomR", 24), G = (byte)CfgInt(c, "taskbarCustomG", 24), B = (byte)CfgInt(c, "taskbarCustomB", 24), Opacity = CfgInt(c, "taskbarCustomOpacity", 55), Blur = false }
                : FindPreset(name, LoadCustomPresets(c));
        }
        catch (Exception ex)
        {
            Log("taskbar: не удалось разобрать сохранённый пресет '" + name + "' — " + ex.Message);
            DisableTaskbarPreset("не удалось разобрать пресет: " + ex.Message);
            return;
        }
        // A name that cannot be found, or an Off preset, is only logged. The saved name stays and
        // DisableTaskbarPreset is not called.
        if (p == null || p.Off) { Log("taskbar: saved preset '" + name + "' not found/off"); return; }
        // If Start throws, the error is passed to DisableTaskbarPreset with a reason string.
        try { TaskbarStyle.Start(p); Log("taskbar: applied preset '" + p.Name + "' on startup"); }
        catch (Exception ex)
        {
            Log("taskbar: TaskbarStyle.Start FAILED for '" + p.Name + "' — " + ex.Message);
            DisableTaskbarPreset($"Start('{p.Name}') threw: {ex.Message}");
        }
    }

    // Окно выбора пресетов панели задач (+ CRUD + цветовой пикер)
    static void ShowTaskbarSettings()
    {
        // Only one dialog exists at a time. A live form is brought forward; a form closed through
        // its title bar is disposed, so a new one is built.
        if (taskbarForm != null && !taskbarForm.IsDisposed) { taskbarForm.Activate(); return; }
        var c = ReadConfig();
        var curName = CfgStr(c, "taskbarPresetName", "Выключено");
        int curR = CfgInt(c, "taskbarCustomR", 24), curG = CfgInt(c, "taskbarCustomG", 24), curB = CfgInt(c, "taskbarCustomB", 24);
        int curOp = CfgInt(c, "taskbarCustomOpacity", 55);
        bool supported = TaskbarStyle.IsStyleSupported();

        // The unsupported layout is 64 pixels taller, which makes room for the 58-pixel warning
        // block added below.
        var f = StyledForm("Оформление панели", 480, supported ? 560 : 624);
        int y = 16;

        if (!supported)
        {
            var unsup = new Label { Left = 22, Top = y, Width = 436, Height = 50, ForeColor = Color.FromArgb(255, 176, 60), Font = new Font("Segoe UI", 9f), Text = "⚠ Стили панели недоступны на этой версии Windows 11 (Microsoft ограничила оформление панели в 24H2+).\nОбои и остальные функции работают." };
            var tip = new ToolTip(); tip.SetToolTip(unsup, "Стили панели недоступны на этой версии Windows 11 (Microsoft ограничила оформление панели в 24H2+).\nОбои и остальные функции работают.");
            f.Controls.Add(unsup);
            y += 58;
        }

        f.Controls.Add(new Label { Text = "Пресет вида панели задач (применяется мгновенно):", Left = 22, Top = y, Width = 436, ForeColor = MUTE });
        y += 24;
        var combo = new ComboBox { Left = 22, Top = y, Width = 436, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = CARD, ForeColor = Color.White };
        // The combo lists built-ins first, then custom presets, then "Свой цвет…" last. This order
        // is also rebuilt after a delete.
        foreach (var b in TaskbarStyle.BuiltIn) combo.Items.Add(b.Name);
        foreach (var p in LoadCustomPresets(c)) combo.Items.Add(p.Name);
        combo.Items.Add("Свой цвет…");
        int idx = combo.Items.IndexOf(curName);
        // A stored name that is no longer listed, such as a deleted custom preset, falls back to
        // index 0, the first built-in.
        combo.SelectedIndex = idx >= 0 ? idx : 0;
        f.Controls.Add(combo);
        y += 44;

        // Панель «Свой цвет…»: сейчас выбранный цвет + кнопка выбора + ползунок прозрачности
        var custPanel = new Panel { Left = 22, Top = y, Width = 436, Height = 128, BackColor = CARD };
        var swatch = new Panel { Left = 12, Top = 14, Width = 56, Height = 56, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(curR, curG, curB) };
        var pickBtn = StyledButton("Выбрать цвет…");
        pickBtn.SetBounds(80, 20, 160, 34);
        custPanel.Controls.Add(swatch); custPanel.Controls.Add(pickBtn);
        var opLbl = new Label { Left = 80, Top = 64, Width = 250, ForeColor = MUTE, Text = "Непрозрачность: " + curOp + "%" };
        // TrackBar throws when Value is outside Minimum..Maximum, so the stored opacity is clamped
        // first: 0 becomes 5, and 150 becomes 100.
        var opSlider = new TrackBar { Left = 80, Top = 86, Width = 336, Minimum = 5, Maximum = 100, TickFrequency = 10, Value = Math.Min(Math.Max(curOp, 5), 100) };
        custPanel.Controls.Add(opLbl); custPanel.Controls.Add(opSlider);
        f.Controls.Add(custPanel);
        y += 136;

        // Новый кастомный пресет (имя)
        f.Controls.Add(new Label { Text = "Имя нового пресета:", Left = 22, Top = y + 4, Width = 150, ForeColor = MUTE });
        var nameBox = new TextBox { Left = 174, Top = y, Width = 172, BackColor = CARD, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        var saveAsBtn = StyledButton("Сохранить как…");
        saveAsBtn.SetBounds(354, y - 2, 104, 32);
        f.Controls.Add(nameBox); f.Controls.Add(saveAsBtn);
        y += 42;

        var delBtn = StyledButton("Удалить выбранный пресет");
        delBtn.SetBounds(22, y, 240, 32);
        f.Controls.Add(delBtn);
        y += 46;

        // Признаки шелла (нужен перезапуск проводника чтобы применить)
        f.Controls.Add(new Label { Text = "Значки панели (нужен перезапуск проводника):", Left = 22, Top = y, Width = 436, ForeColor = MUTE });
        y += 24;
        var align = AddCombo(f, ref y, "Выравнивание значков", new[] { "Слева (классика)", "По центру (Win11)" }, CfgBool(c, "taskbarAlignCenter", true) ? 1 : 0);
        var smallIcons = AddCheck(f, ref y, "Мелкие значки (эффект только на Windows 10)", CfgBool(c, "taskbarSmallIcons", false));
        var restartBtn = StyledButton("Перезапустить проводник сейчас");
        restartBtn.SetBounds(22, y + 4, 270, 34);
        f.Controls.Add(restartBtn);

        var closeBtn = StyledButton("Закрыть", true);
        // The close button is anchored 140 pixels from the right edge and 50 from the bottom of
        // the client area, so it follows the form height chosen above.
        closeBtn.SetBounds(f.ClientSize.Width - 140, f.ClientSize.Height - 50, 118, 36);
        f.Controls.Add(closeBtn);

        // The custom-colour panel is shown only for "Свой цвет…". The delete button checks the
        // config on disk each time, so it appears only for names saved as custom presets.
        void RefreshControlStates()
        {
            var sel = combo.SelectedItem as string;
            custPanel.Visible = sel == "Свой цвет…";
            // Кнопку удаления показываем только если выбран кастомный пресет
            bool isCustom = LoadCustomPresets(ReadConfig()).Exists(p => p.Name == sel);
            delBtn.Visible = isCustom;
        }
        // Choosing a built-in or custom preset saves its name and applies it at once: Off presets
        // go through ApplyPreset, others through Start. "Свой цвет…" only shows the panel and
        // saves nothing until a colour or opacity is set. The handler also fires when
        // SelectedIndex or SelectedItem is set from code.
        combo.SelectedIndexChanged += (_, _) =>
        {
            RefreshControlStates();
            var sel = combo.SelectedItem as string;
            if (string.IsNullOrEmpty(sel) || sel == "Свой цвет…") return;
            try
            {
                var cur = ReadConfig();
                var p = FindPreset(sel, LoadCustomPresets(cur));
                if (p == null) return;
                cur["taskbarPresetName"] = sel;
                WriteConfig(cur);
                if (p.Off) TaskbarStyle.ApplyPreset(p); else TaskbarStyle.Start(p);
            }
            catch (Exception ex) { Log("taskbar preset: " + ex.Message); }
        };
        // The chosen colour and the current slider value are stored as the custom RGB and opacity,
        // and they are applied with blur off.
        pickBtn.Click += (_, _) =>
        {
            using var cd = new ColorDialog { FullOpen = true };
            cd.Color = swatch.BackColor;
            if (cd.ShowDialog(f) == DialogResult.OK)
            {
                swatch.BackColor = cd.Color;
                try
                {
                    var cur = ReadConfig();
                    cur["taskbarPresetName"] = combo.SelectedItem as string ?? "Свой цвет…";
                    cur["taskbarCustomR"] = (int)cd.Color.R; cur["taskbarCustomG"] = (int)cd.Color.G; cur["taskbarCustomB"] = (int)cd.Color.B;
                    cur["taskbarCustomOpacity"] = opSlider.Value;
                    WriteConfig(cur);
                    TaskbarStyle.Start(new TaskbarStyle.Preset { Name = "Свой цвет", R = cd.Color.R, G = cd.Color.G, B = cd.Color.B, Opacity = opSlider.Value, Blur = false });
                }
                catch (Exception ex) { Log("pick color save: " + ex.Message); }
            }
        };
        // The label follows the slider while it moves. The config is saved only in the MouseUp
        // handler below, so a drag causes one write instead of one per tick.
        opSlider.ValueChanged += (_, e) => { opLbl.Text = "Непрозрачность: " + opSlider.Value + "%"; };
        opSlider.MouseUp += (_, e) =>
        {
            try
            {
                var col = swatch.BackColor;
                var cur = ReadConfig();
                cur["taskbarPresetName"] = combo.SelectedItem as string ?? "Свой цвет…";
                cur["taskbarCustomR"] = (int)col.R; cur["taskbarCustomG"] = (int)col.G; cur["taskbarCustomB"] = (int)col.B;
                cur["taskbarCustomOpacity"] = opSlider.Value;
                WriteConfig(cur);
                TaskbarStyle.Start(new TaskbarStyle.Preset { Name = "Свой цвет", R = col.R, G = col.G, B = col.B, Opacity = opSlider.Value, Blur = false });
            }
            catch (Exception ex) { Log("opSlider save: " + ex.Message); }
        };
        // The new preset takes the swatch colour and the slider opacity. It becomes the active
        // name and the custom colour keys, and it is applied right away.
        saveAsBtn.Click += (_, _) =>
        {
            var nm = nameBox.Text.Trim();
            if (string.IsNullOrEmpty(nm)) { MessageBox.Show(f, "Введите имя пресета ⛏", "Оформление панели"); return; }
            try
            {
                var col = swatch.BackColor;
                var cur = ReadConfig();
                var list = LoadCustomPresets(cur);
                list.Add(new TaskbarStyle.Preset { Name = nm, R = col.R, G = col.G, B = col.B, Opacity = opSlider.Value, Blur = false });
                SaveCustomPresets(cur, list);
                cur["taskbarPresetName"] = nm;
                cur["taskbarCustomR"] = (int)col.R; cur["taskbarCustomG"] = (int)col.G; cur["taskbarCustomB"] = (int)col.B;
                cur["taskbarCustomOpacity"] = opSlider.Value;
                WriteConfig(cur);
                TaskbarStyle.Start(new TaskbarStyle.Preset { Name = nm, R = col.R, G = col.G, B = col.B, Opacity = opSlider.Value, Blur = false });
                // Обновить список в комбо и выбрать новый пресет
                combo.Items.Add(nm);
                // Setting SelectedItem raises SelectedIndexChanged, so the new preset is found
                // again in the config and started a second time.
                combo.SelectedItem = nm;
                nameBox.Text = "";
            }
            catch (Exception ex) { MessageBox.Show(f, "Ошибка: " + ex.Message, "Оформление панели"); }
        };
        // Only the first custom preset with the selected name is removed. If it was the active
        // preset, the saved name becomes "Выключено", but the current taskbar style is not changed
        // here. The combo is then rebuilt in the same order as at startup.
        delBtn.Click += (_, _) =>
        {
            try
            {
                var sel = combo.SelectedItem as string;
                if (string.IsNullOrEmpty(sel)) return;
                var cur = ReadConfig();
                var list = LoadCustomPresets(cur);
                var target = list.FirstOrDefault(p => p.Name == sel);
                if (target == null) return;
                list.Remove(target);
                SaveCustomPresets(cur, list);
                if (CfgStr(cur, "taskbarPresetName", "") == target.Name)
                    cur["taskbarPresetName"] = "Выключено";
                WriteConfig(cur);
                combo.Items.Clear();
                foreach (var b in TaskbarStyle.BuiltIn) combo.Items.Add(b.Name);
                foreach (var p in list) combo.Items.Add(p.Name);
                combo.Items.Add("Свой цвет…");
                int at = combo.Items.IndexOf(CfgStr(cur, "taskbarPresetName", "Выключено"));
                combo.SelectedIndex = at >= 0 ? at : 0;
                RefreshControlStates();
            }
            catch (Exception ex) { MessageBox.Show(f, "Ошибка: " + ex.Message, "Оформление панели"); }
        };
        // Both shell options are always applied together, each taken from its current control, so
        // changing one keeps the other.
        align.SelectedIndexChanged += (_, _) =>
        {
            try { var cur = ReadConfig(); cur["taskbarAlignCenter"] = align.SelectedIndex == 1; WriteConfig(cur); TaskbarStyle.ApplyShellOptions(align.SelectedIndex == 1, smallIcons.Checked); }
            catch (Exception ex) { Log("align: " + ex.Message); }
        };
        smallIcons.CheckedChanged += (_, _) =>
        {
            try { var cur = ReadConfig(); cur["taskbarSmallIcons"] = smallIcons.Checked; WriteConfig(cur); TaskbarStyle.ApplyShellOptions(align.SelectedIndex == 1, smallIcons.Checked); }
            catch (Exception ex) { Log("smallIcons: " + ex.Message); }
        };
        // Each explorer Process object is disposed after Kill. An error such as access denied is
        // shown in a message box.
        restartBtn.Click += (_, _) =>
        {
            try
            {
                // Windows сама поднимает оболочку после завершения explorer.exe
                foreach (var p in Process.GetProcessesByName("explorer"))
                    using (p) p.Kill();
            }
            catch (Exception ex) { MessageBox.Show(f, "Ошибка: " + ex.Message, "Оформление панели"); }
        };
        // Saves the current selection and both shell options. taskbarForm is cleared before Close,
        // so the next open builds a new dialog.
        closeBtn.Click += (_, _) =>
        {
            try
            {
                var sel = combo.SelectedItem as string ?? "Выключено";
                var cur = ReadConfig();
                cur["taskbarPresetName"] = sel;
                cur["taskbarAlignCenter"] = align.SelectedIndex == 1;
                cur["taskbarSmallIcons"] = smallIcons.Checked;
                WriteConfig(cur);
                var former = taskbarForm; taskbarForm = null; former!.Close();
            }
            catch (Exception ex) { Log("taskbar close: " + ex.Message); }
        };
        // Sets the initial visibility of the panel and the delete button before the form is shown.
        RefreshControlStates();

        // The form is modeless, and it is kept in taskbarForm so a second request activates it
        // instead of opening another.
        taskbarForm = f; f.Show(); f.Activate();
    }

    // Перейти WebView2 на контент обоев
    static void NavigateContent()
    {
        try
        {
            // Returns silently until WebView2 has been initialized. Passing ActiveIndex() through
            // Uri turns a local path into a file URI.
            if (web?.CoreWebView2 == null) return;
            web.CoreWebView2.Navigate(new Uri(ActiveIndex()).AbsoluteUri);
        }
        catch (Exception ex) { Log("NavigateContent: " + ex.Message); }
    }

    /// <summary>
    /// Clears only Cache Storage and the disk cache of the WebView2 profile; cookies and other site
    /// data stay. Errors are logged, and there is nothing to clear before initialization.
    /// </summary>
    static async Task ClearWebCache()
    {
        try
        {
            var cv = web?.CoreWebView2;
            if (cv?.Profile == null) return;
            await cv.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.CacheStorage | CoreWebView2BrowsingDataKinds.DiskCache);
            Log("wv2 cache cleared");
        }
        catch (Exception ex) { Log("ClearWebCache: " + ex.Message); }
    }


}
