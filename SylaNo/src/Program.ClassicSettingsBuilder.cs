/*
 * Builds a classic tabbed settings window and runs the over-the-air update check. Each AddPage
 * call pairs a hidden page with a side-tab button, and rows are stacked down a page from a running
 * height. Setters write one config key each. The theme card is redrawn on the form's thread.
 * CheckUpdate reads a manifest and compares versions, then verifies the content archive by hash,
 * detached signature and entry paths before extracting it, and may then hand off to the exe
 * self-update. Index-aligned `pages` and `tabs` lists tie pages to tabs, and the `updating` flag
 * blocks overlapping update runs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO.Compression;
using SylaNo.Core;
using System.Drawing;
using LibreHardwareMonitor.Hardware;
using System.Linq;
using System.Net.NetworkInformation;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Principal;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

internal sealed partial class Program
{
    // ════════════════════ классические настройки ════════════════════
    private sealed partial class ClassicSettingsBuilder
    {
        internal Panel AddPage(string title, string hint)
        {
            // The page fills the body except for the bottom 60 px and stays hidden until SelectTab
            // shows it.
            var page = new Panel { Left = 0, Top = 0, Width = body.Width, Height = body.Height - 60, BackColor = BG, Visible = false };
            page.AutoScroll = true;
            page.Controls.Add(new Label { Text = title, Left = 28, Top = 22, Width = page.Width - 56, Height = 34, ForeColor = TEXT, Font = new Font("Segoe UI Semibold", 15f) });
            // Without a hint, rows start at 62 + 18 = 80.
            int top = 62;
            if (!string.IsNullOrEmpty(hint))
            {
                var hintFont = new Font("Segoe UI", 9f);
                // The hint is measured at its wrapped width, so a long hint takes several lines
                // and pushes the first row down.
                int hintH = TextH(hint, hintFont, page.Width - 56 - 18);
                page.Controls.Add(new Label { Text = hint, Left = 28, Top = 58, Width = page.Width - 56 - 18, Height = hintH, ForeColor = MUTE, Font = hintFont });
                // For example, a hint measured at 32 px gives top = 90, so the Tag becomes 108.
                top = 58 + hintH;
            }
            // The Tag stores the y where the first row should start, 18 px below the title or
            // hint.
            page.Tag = top + 18;
            body.Controls.Add(page);
            pages.Add(page);

            // Tabs stack 44 px apart, so the third tab (Count = 2) sits at 90 + 88 = 178.
            var tab = new Button
            {
                Text = "   " + title, Left = 0, Top = 90 + tabs.Count * 44, Width = 200, Height = 42,
                FlatStyle = FlatStyle.Flat, ForeColor = MUTE, BackColor = side.BackColor,
                TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI Semibold", 10.5f), Cursor = Cursors.Hand
            };
            tab.FlatAppearance.BorderSize = 0;
            tab.FlatAppearance.MouseOverBackColor = Color.FromArgb(22, 24, 33);
            // The index is copied before the Add, so each click handler keeps its own fixed value.
            // Pages and tabs are added in the same call, which keeps pages[k] matched to tabs[k]
            // as SelectTab expects.
            int idx = tabs.Count;
            tab.Click += (s, e) => SelectTab(idx);
            side.Controls.Add(tab);
            tabs.Add(tab);
            return page;
        }

        internal void SelectTab(int i)
        {
            // An index outside the range hides every page and greys every tab, without throwing.
            for (int k = 0; k < pages.Count; k++)
            {
                pages[k].Visible = k == i;
                tabs[k].BackColor = k == i ? Color.FromArgb(28, 20, 26) : side.BackColor;
                tabs[k].ForeColor = k == i ? TEXT : MUTE;
            }
        }

        // Подпись строки (и пояснение под ней); возвращает занятую высоту.
        internal int AddTextRow(Panel pg, string text, string sub, int controlWidth)
        {
            int y = GetPanelHeight(pg);
            // The label width leaves room for the side margins, the control and the gaps. For
            // example, a 700 px page with a 46 px toggle leaves 700 − 56 − 46 − 30 = 568.
            int w = pg.Width - 56 - controlWidth - 18 - 12;
            int h = TextH(text, HostForm.Font, w);
            pg.Controls.Add(new Label { Text = text, Left = 28, Top = y, Width = w, Height = h, ForeColor = TEXT });
            // Without a sub-line, only the label's own height is returned.
            if (string.IsNullOrEmpty(sub)) return h;
            var subFont = new Font("Segoe UI", 8.5f);
            int subH = TextH(sub, subFont, w);
            pg.Controls.Add(new Label { Text = sub, Left = 28, Top = y + h + 1, Width = w, Height = subH, ForeColor = MUTE, Font = subFont });
            return h + 1 + subH;
        }

        internal VelveroToggle AddToggle(Panel pg, string text, string sub, bool val, Action<bool> onChange)
        {
            int h = AddTextRow(pg, text, sub, 46);
            // Top is read before AddPanelHeight advances the height, so the toggle lines up with
            // its label row.
            var t = new VelveroToggle { Left = pg.Width - 28 - 46 - 18, Top = GetPanelHeight(pg) + 1, Checked = val };
            t.Changed += (s, e) => onChange(t.Checked);
            pg.Controls.Add(t);
            // A row takes at least 26 px plus a 20 px gap, so a one-line label of 17 px still
            // moves the next row down by 46.
            AddPanelHeight(pg, Math.Max(h, 26) + 20);
            return t;
        }

        internal VelveroCombo AddComboRow(Panel pg, string text, string sub, string[] items, int sel, Action<int> onChange, int w = 250)
        {
            int h = AddTextRow(pg, text, sub, w);
            var cb = new VelveroCombo { Left = pg.Width - 28 - w - 18, Top = GetPanelHeight(pg) - 2, Width = w };
            cb.Items.AddRange(items);
            // The starting index is clamped into the list. For example, −1 becomes 0, and 9 with
            // three items becomes 2.
            cb.SelectedIndex = Math.Min(Math.Max(sel, 0), items.Length - 1);
            // The handler is attached after the initial selection, so that assignment does not
            // reach onChange.
            cb.SelectedIndexChanged += (s, e) => onChange(cb.SelectedIndex);
            pg.Controls.Add(cb);
            AddPanelHeight(pg, Math.Max(h, 30) + 20);
            return cb;
        }

        // Карточка текущей темы: название, категория, палитры, превью.
        internal void RefreshThemeCard()
        {
            try
            {
                // If no theme matches the current id, th is null. The name then falls back to
                // SHOP_NAME, the meta line is empty and no preview is loaded.
                var th = LoadThemes().FirstOrDefault(t => t.Id == CurrentThemeId());
                curName.Text = "Сейчас: " + (th?.Name ?? SHOP_NAME);
                // For example, a theme with 3 palettes and a description shows its category, " ·
                // цветов: 3", then the description on a new line.
                curMeta.Text = th == null ? "" : th.CategoryLabel
                    + (th.Palettes.Count > 0 ? " · цветов: " + th.Palettes.Count : "")
                    + (string.IsNullOrEmpty(th.Description) ? "" : "\n" + th.Description);
                // The old image stays in the PictureBox until the new one replaces it, and is only
                // then disposed, so the control never paints a disposed image.
                var old = curImg;
                curImg = null;
                string? preview = th == null ? null : Path.Combine(CONTENT, th.Id, th.Preview);
                if (preview != null && File.Exists(preview))
                {
                    // The image keeps its own memory stream (GDI+ reads from it while painting), so
                    // the preview file is not kept locked while it is shown.
                    curImg = Image.FromStream(new MemoryStream(File.ReadAllBytes(preview)));
                }
                curPic.Image = curImg;
                old?.Dispose();
            }
            catch (Exception ex)
            {
                // Any failure is only logged, and the card may keep text already set in this call.
                Log("настройки: карточка темы: " + ex.Message);
            }
        }

        internal void ScheduleThemeRefresh()
        {
            try
            {
                // BeginInvoke queues the refresh on the form's thread. The disposed check and the
                // empty catch cover a form that closes around the call.
                if (!HostForm.IsDisposed)
                    HostForm.BeginInvoke(new Action(RefreshThemeCard));
            }
            catch { }
        }

        internal void HandleThemeFormClosed(object? sender, FormClosedEventArgs e)
        {
            // Detaching the handler on close stops later theme changes from reaching this closed
            // form's card.
            ThemeChanged -= onTheme;
            // The last preview image is released together with the form.
            try { curImg?.Dispose(); } catch { }
        }

        internal void SetShowTemp(bool v) => UpdateConfig(x => x["showTemp"] = v, false);

        internal void SetShowGraphs(bool v) => UpdateConfig(x => x["showGraphs"] = v, false);

        internal void SetTileMetricCpu(int v) => UpdateConfig(x => x["tileMetricCpu"] = v, false);

        internal void SetTileMetricGpu(int v) => UpdateConfig(x => x["tileMetricGpu"] = v, false);

        internal void SetClickThrough(bool v) => UpdateConfig(x => x["clickThrough"] = v, true);

        internal void SetMainScreen(int v)
        {
            // Combo index 0 stores "auto" and the others shift down by one: index 1 stores "0" and
            // index 3 stores "2". The monitor map and the screens are then refreshed from the new
            // value.
            UpdateConfig(x => x["mainScreen"] = v == 0 ? "auto" : (v - 1).ToString(), false);
            map.Main = MainMonitorIndex();
            map.Invalidate();
            PushScreens();
        }

        internal void SetPerfMode(int v)
        {
            UpdateConfig(x =>
            {
                // The mode, a perfModeUser flag and the quality derived by QualityPolicy.FromPerf
                // are written in one update.
                x["perfMode"] = v;
                x["perfModeUser"] = true;
                x["quality"] = QualityPolicy.FromPerf(v);
            }, false);
        }

        internal void SetBatteryMode(int v)
        {
            UpdateConfig(x => x["batteryMode"] = v, false);
            // The power source is checked again right after the new battery mode is saved.
            CheckPowerSource();
        }

        /// <summary>
        /// v indexes GpuModeValues directly, so the combo items must match that array's length and
        /// order.
        /// </summary>
        internal void SetGpuMode(int v) => UpdateConfig(x => x["gpuMode"] = GpuModeValues[v], true);

        // Переход на новый интерфейс настроек.
        internal void SwitchToNewUi(object? sender, EventArgs e)
        {
            // uiClassic is set to false and saved before this form closes and ShowSettings is
            // called.
            var cfg = ReadConfig();
            cfg["uiClassic"] = false;
            WriteConfig(cfg);
            HostForm.Close();
            ShowSettings();
        }

        internal void HandleLogoFormClosed(object? sender, FormClosedEventArgs e)
        {
            // The logo image is released when its form closes.
            try { logo?.Dispose(); } catch { }
        }
    }

    // ════════════════════ обновление ════════════════════
    // --- OTA ---
    static async Task CheckUpdate(bool interactive)
    {
        // The flag rejects a second run while one is in progress, and the finally block clears it
        // on every exit.
        if (updating) { if (interactive) Info("Обновление уже выполняется."); return; }
        updating = true;
        try
        {
            using var http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(25);
            http.DefaultRequestHeaders.Add("User-Agent", "SylaNo/" + AppVersion);
            string manStr = await http.GetStringAsync(UPDATE_URL);
            var man = System.Text.Json.Nodes.JsonNode.Parse(manStr) as System.Text.Json.Nodes.JsonObject;
            // A missing version falls back to "1.0". A malformed string makes new Version throw,
            // which the outer catch reports.
            string latestStr = (string?)man!["version"] ?? "1.0";
            Version latest = new Version(latestStr);
            Version current = new Version(AppVersion);
            // The effective current version is the higher of AppVersion and the last applied
            // version. For example, with AppVersion 1.2, a stored 1.3 and server 1.3, no update is
            // offered.
            Version fromState = UpdatePolicy.ParseVersion((string?)ReadUpdateState()["last_applied_version"] ?? "");
            if (fromState > current) current = fromState;

            if (latest <= current)
            {
                Log("обновления: на сервере " + latestStr + ", у нас " + current + " — новее нет");
                // The message shows the stored version when it is newer than the executable's own
                // version.
                if (interactive) Info("У вас установлена последняя версия (" + (current > new Version(AppVersion) ? current.ToString() : AppVersion) + ").");
                return;
            }

            string notes = (string?)man["notes"] ?? "";
            string contentUrl = (string?)man["contentUrl"] ?? "";
            string exeUrl = (string?)man["exeUrl"] ?? "";
            long exeSize = JsonConfig.GetInt(man, "exeSize", 0);
            string exeSha = JsonConfig.GetString(man, "exeSha256", "");
            string contentSha = JsonConfig.GetString(man, "contentSha256", "");

            string? whyHash = null;
            // Each download URL is checked with its hash field, and whyHash takes the reason from
            // the first check that fails.
            if (!UpdateIntegrity.ManifestHasHash(man, "exeUrl", "exeSha256", ref whyHash)
                || !UpdateIntegrity.ManifestHasHash(man, "contentUrl", "contentSha256", ref whyHash))
            {
                Log("обновление " + latestStr + " ОТКЛОНЕНО: " + whyHash);
                RecordUpdateAttempt(latestStr, "failed", whyHash);
                if (interactive) Info("Обновление " + latestStr + " не прошло проверку безопасности и не будет установлено.\n\n" + whyHash);
                return;
            }

            // Незаметный запуск: не чаще UPDATE_BACKOFF на одну версию.
            if (!interactive)
            {
                var ls = ReadUpdateState()["last_attempt"] as System.Text.Json.Nodes.JsonObject;
                DateTimeOffset at;
                // A missing or unparsable timestamp gives null, and the backoff decision is left
                // to UpdatePolicy.
                DateTimeOffset? atTime = ls != null && DateTimeOffset.TryParse((string?)ls["ts"] ?? "", out at) ? at : (DateTimeOffset?)null;
                string? why = null;
                if (UpdatePolicy.ShouldSkipAutoUpdate(latestStr, (string?)ls?["version"] ?? "", (string?)ls?["result"] ?? "",
                        atTime, DateTimeOffset.UtcNow, UPDATE_BACKOFF, out why))
                {
                    Log("обновление: авто-попытка пропущена (бэк-офф) — " + why);
                    return;
                }
            }

            // 1) новый контент без перезапуска
            if (!string.IsNullOrEmpty(contentUrl))
            {
                // Only this branch asks the user when content is present. The exe branch asks only
                // if there is no content URL, so the user sees one prompt.
                if (interactive && MessageBox.Show("Доступна новая версия " + latest + ".\n\n" + notes + "\n\nОбновить сейчас?", "BRITEREX · обновление", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;

                // Ровно тот файл, что выложен в манифесте и заверен хешем из него.
                using var cli = new HttpClient();
                cli.Timeout = TimeSpan.FromMinutes(5);
                cli.DefaultRequestHeaders.Add("User-Agent", "SylaNo/" + AppVersion);
                // The archive gets a 5-minute timeout and is hashed in memory before anything is
                // written to disk.
                byte[] bytes = await cli.GetByteArrayAsync(contentUrl);
                string actual = UpdateIntegrity.Sha256Hex(bytes);
                if (!UpdateIntegrity.Matches(contentSha, actual))
                {
                    string why = "sha256 архива тем " + actual + " не совпал с манифестом " + contentSha;
                    Log("обновление контента ОТКЛОНЕНО: " + why);
                    RecordUpdateAttempt(latestStr, "failed", why);
                    if (interactive) Info("Скачанный пакет тем повреждён или подменён — установка отменена.");
                    return;
                }

                // Подпись пакета. Отсутствует/не сходится — архив НЕ распаковывается:
                // через сервер обновлений иначе можно донести чужой архив в content/.
                byte[]? sig = null;
                // A missing or malformed contentSig leaves sig null, and VerifyDetached then
                // decides the outcome.
                try { sig = Convert.FromBase64String(JsonConfig.GetString(man, "contentSig", "")); } catch { }
                using var ourLeaf = OurLeafCert();
                using var rootPin = PinnedRootCert();
                if (!CodeSignPin.VerifyDetached(bytes, sig, ourLeaf, rootPin, out var sigWhy))
                {
                    Log("обновление контента ОТКЛОНЕНО: " + sigWhy);
                    RecordUpdateAttempt(latestStr, "failed", "подпись пакета: " + sigWhy);
                    if (interactive) Info("Пакет тем не подписан BRITEREX — установка отменена.");
                    return;
                }
                // On success, sigWhy carries the verifier's description, and it is logged.
                Log("content: " + sigWhy);

                // The archive is written next to BASE so ZipFile can open it from disk for the
                // entry check.
                string zip = Path.Combine(BASE, "content_update.zip");
                File.WriteAllBytes(zip, bytes);
                // До распаковки — проверка состава: ни один вход не должен вылезать за content/.
                using (var za = ZipFile.OpenRead(zip))
                    foreach (var ent in za.Entries)
                        if (!UpdateIntegrity.IsSafeZipEntry(ent.FullName))
                        {
                            // One bad entry rejects the whole archive; nothing has been extracted
                            // yet, so content is left untouched. The archive is closed first, or
                            // the zip could not be deleted.
                            za.Dispose();
                            File.Delete(zip);
                            Log("обновление контента ОТКЛОНЕНО: опасный путь в архиве " + ent.FullName);
                            RecordUpdateAttempt(latestStr, "failed", "опасный путь в архиве");
                            return;
                        }
                // The archive is opened a second time to extract, and existing files in CONTENT
                // are overwritten.
                using (var za = ZipFile.OpenRead(zip)) za.ExtractToDirectory(CONTENT, true);
                File.Delete(zip);
                Log("content sha256 ок: " + actual);
                // The web cache is cleared before navigating, so the new content is loaded.
                await ClearWebCache();
                NavigateContent();
                Log("content updated from " + contentUrl + " (" + (bytes.Length / 1024) + " КБ)");

                if (string.IsNullOrEmpty(exeUrl))
                {
                    // Storing last_applied_version here lets the next check treat this version as
                    // installed, even though the exe is unchanged.
                    WriteUpdateState(ns => ns["last_applied_version"] = latestStr);
                    RecordUpdateAttempt(latestStr, "ok", "обновлён только контент");
                    if (interactive) Info("Готово! Обои обновлены до версии " + latest + ".");
                    return;
                }
                // полный апдейт: контент установлен, теперь приложение
            }

            // 2) новый exe с самоперезапуском
            if (!string.IsNullOrEmpty(exeUrl))
            {
                // This branch is reached after content was installed alongside an exe URL, or
                // directly when there is no content URL.
                if (interactive && string.IsNullOrEmpty(contentUrl))
                    if (MessageBox.Show("Доступна новая версия " + latest + ".\n\n" + notes + "\n\nОбновить сейчас?", "BRITEREX · обновление", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
                await SelfUpdateExe(exeUrl, latestStr, exeSize, exeSha, interactive);
            }
        }
        catch (Exception ex)
        {
            // Network errors, timeouts, bad versions and bad JSON all end here. Only an
            // interactive run shows them to the user.
            Log("CheckUpdate: " + ex.Message);
            if (interactive) Info("Не удалось проверить обновления.\n\n" + ex.Message);
        }
        finally { updating = false; }
    }
}
