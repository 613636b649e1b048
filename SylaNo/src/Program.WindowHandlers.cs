/*
 * Holds the small state-and-handler classes that Program's windows wire to their controls: the
 * uninstall notice, settings setters, the install dialog, centering a card, taskbar styling and
 * the theme catalog page. Most handlers follow one pattern: ReadConfig, change a few keys, then
 * WriteConfig (or do it in one UpdateConfig lambda). The taskbar handlers apply the chosen preset
 * live through TaskbarStyle as well as persisting it. The catalog page keeps its theme list,
 * filter and current theme id in shared fields; RebuildCards and RebuildChips rebuild controls
 * from them, and SelectTheme changes the current theme and writes it to config.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using SylaNo.Core;


sealed partial class Program
{
    private sealed partial class RealUninstallOps : IUninstallOps
    {
        /// <summary>
        /// Shows a modal information box titled SHOP_NAME, so the caller blocks until the user
        /// presses OK.
        /// </summary>
        public void ShowRemovedNotice()
        {
            MessageBox.Show(
                "BRITEREX Живые обои удалены: обои, автозапуск, файрвол-правила и папка установки.\n\nРабочий стол и панель задач вернутся к обычному виду в течение нескольких секунд.",
                SHOP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Information
            );
        }

        /// <summary>
        /// Passes the install path unchanged to Program.ScheduleSelfDelete.
        /// </summary>
        public void ScheduleInstallDirDelete(string installBaseDir)
        {
            Program.ScheduleSelfDelete(installBaseDir);
        }
    }

    /// <summary>
    /// Used through the shared Instance. Each setter runs one UpdateConfig call with a lambda that
    /// changes keys on the config object.
    /// </summary>
    private sealed class SettingsActions
    {
        public static readonly SettingsActions Instance = new SettingsActions();

        internal bool IsDiscreteGpu(GpuReading a) => a.Discrete;

        internal string ShortGpuName(GpuReading a) => GpuNames.Short(a.Name);

        /// <summary>
        /// vram is null below 0.5 GB and otherwise rounded to one decimal, e.g. 7.96 gives 8.0 and
        /// 0.3 gives null. weak can only be true for a discrete GPU that
        /// QualityPolicy.IsWeakDiscrete flags by name.
        /// </summary>
        internal JsonNode BuildGpuJson(QualityHardware.Gpu g) => new JsonObject {["name"]=GpuNames.Short(g.Name),["discrete"]=g.Discrete,["vram"]=(g.VramGB>=0.5?Math.Round(g.VramGB,1):null),["weak"]=(g.Discrete&&QualityPolicy.IsWeakDiscrete(g.Name))};
        internal double GpuLoad(GpuReading a) => a.Load;

        /// <summary>
        /// Asks for a quality recompute, passing the label for load as the reason.
        /// </summary>
        internal void RecomputeQualityForLoad() => QualityRecompute("нагрузка");

        /// <summary>
        /// Writes three keys in one update: the mode, a flag that the user chose it, and the
        /// quality level derived from the mode by QualityPolicy.FromPerf, so the stored values stay
        /// consistent.
        /// </summary>
        internal void SetPerfMode(int v) => UpdateConfig(x => { x["perfMode"]=v; x["perfModeUser"]=true; x["quality"]=QualityPolicy.FromPerf(v); });
        internal void SetShowTemp(bool v) => UpdateConfig(x => x["showTemp"]=v);
        internal void SetGaugeStyle(int v) => UpdateConfig(x => x["gaugeStyle"]=v);
        internal void SetClockFont(int v) => UpdateConfig(x => x["clockFont"]=v);
        internal void SetWordFont(int v) => UpdateConfig(x => x["wordFont"]=v);
        internal void SetShowName(bool v) => UpdateConfig(x => x["showName"]=v);
        internal void SetClubNeon(bool v) => UpdateConfig(x => x["clubNeon"]=v);
        internal void SetShowLogoRing(bool v) => UpdateConfig(x => x["showLogoRing"]=v);

        /// <summary>
        /// True only when CONTENT/&lt;id&gt;/index.html exists on disk.
        /// </summary>
        internal bool HasContentIndex(string id) => File.Exists(Path.Combine(CONTENT, id, "index.html"));
        /// <summary>
        /// A null node gives null rather than throwing.
        /// </summary>
        internal string NodeToText(JsonNode x) => x?.ToString();
    }

    /// <summary>
    /// err stays null unless RunInstall catches an exception, in which case it holds the full
    /// exception text.
    /// </summary>
    private sealed class InstallDialog
    {
        public Form Window;
        public Label StatusLabel;
        public string err;

        /// <summary>
        /// async void event handler: Close runs after the pool task finishes, resuming on the UI
        /// thread's captured context.
        /// </summary>
        internal async void OnInstallClick(object s, EventArgs e)
        {
            // The install runs on a pool thread so the dialog keeps painting.
            await Task.Run(RunInstall);
            Window.Close();
        }

        /// <summary>
        /// Catches every exception so the pool task never faults. The failure goes into err and the
        /// log instead.
        /// </summary>
        internal void RunInstall()
        {
            try { DoInstall(ShowProgress); }
            catch (Exception ex) { err = ex.ToString(); Log("install FAIL: " + ex); }
        }

        /// <summary>
        /// Called from the pool thread. BeginInvoke queues the label update on the UI thread
        /// without waiting, and any exception it throws, such as when the window has no handle, is
        /// ignored.
        /// </summary>
        internal void ShowProgress(string m)
        {
            try { Window.BeginInvoke(new Action(() => StatusLabel.Text = m)); } catch { }
        }
    }

    private sealed class CardLayout
    {
        public Panel card;
        public Panel Background;

        /// <summary>
        /// Integer centering: with a 1000x700 background and a 400x300 card, Left is 300 and Top is
        /// 200. A card larger than the background gets negative offsets.
        /// </summary>
        internal void CenterCard() {
            card.Left = (Background.Width - card.Width) / 2;
            card.Top = (Background.Height - card.Height) / 2;
        }

        internal void OnBackgroundResize(object sender, EventArgs e) => CenterCard();
    }

    /// <summary>
    /// Backs the taskbar settings window. Custom preset names are inserted just before the combo's
    /// final item.
    /// </summary>
    private sealed class TaskbarSettingsState
    {
        public ComboBox combo;
        public Panel swatch;
        public TrackBar opSlider;
        public Panel custPanel;
        public Button delBtn;
        public Form Owner;
        public Label OpacityLabel;
        public TextBox nameBox;
        public ComboBox align;
        public CheckBox smallIcons;

        /// <summary>
        /// Compares the selected combo text with the custom-colour entry.
        /// </summary>
        internal bool IsCustomColorSelected() => (string)combo.SelectedItem == "Свой цвет…";

        /// <summary>
        /// True when any built-in preset has the selected name.
        /// </summary>
        internal bool IsBuiltInSelected()
        {
            foreach (var p in TaskbarStyle.BuiltIn.Where(p => p.Name == (string)combo.SelectedItem)) return true;
            return false;
        }

        /// <summary>
        /// The custom-colour entry builds a temporary preset from the swatch colour and the slider,
        /// with blur off. Any other selection is looked up by name through FindPreset among the
        /// saved custom presets, which can give null.
        /// </summary>
        internal TaskbarStyle.Preset CurrentPreset()
        {
            if (IsCustomColorSelected())
                return new TaskbarStyle.Preset
                {
                    Name = "Свой цвет",
                    R = swatch.BackColor.R, G = swatch.BackColor.G, B = swatch.BackColor.B,
                    Opacity = opSlider.Value,
                    Blur = false
                };
            return FindPreset((string)combo.SelectedItem, GetCustomPresets());
        }

        /// <summary>
        /// A null preset does nothing. A preset marked Off stops styling instead of starting it.
        /// </summary>
        internal void ApplyCurrentPreset()
        {
            var p = CurrentPreset();
            if (p == null) return;
            if (p.Off) TaskbarStyle.Stop();
            else TaskbarStyle.Start(p);
        }

        /// <summary>
        /// Applies first, then stores the selected name. The custom RGB and opacity keys are
        /// written only while the custom-colour entry is selected, so earlier values survive other
        /// selections.
        /// </summary>
        internal void SaveTaskbarSettings()
        {
            ApplyCurrentPreset();
            var cfg = ReadConfig();
            cfg["taskbarPresetName"] = (string)combo.SelectedItem;
            if (IsCustomColorSelected())
            {
                cfg["taskbarCustomR"] = swatch.BackColor.R;
                cfg["taskbarCustomG"] = swatch.BackColor.G;
                cfg["taskbarCustomB"] = swatch.BackColor.B;
                cfg["taskbarCustomOpacity"] = opSlider.Value;
            }

            WriteConfig(cfg);
        }

        /// <summary>
        /// Delete is enabled only for user presets: it is disabled for both the custom-colour entry
        /// and the built-ins.
        /// </summary>
        internal void RefreshControlStates()
        {
            custPanel.Visible = IsCustomColorSelected();
            delBtn.Enabled = !IsCustomColorSelected() && !IsBuiltInSelected();
        }

        /// <summary>
        /// Refreshes the panel and the delete button before applying and saving the new choice.
        /// </summary>
        internal void OnPresetChanged(object sender, EventArgs e) {
            RefreshControlStates();
            SaveTaskbarSettings();
        }

        /// <summary>
        /// The dialog opens on the current swatch colour. Cancelling leaves the swatch and config
        /// unchanged.
        /// </summary>
        internal void OnPickColorClick(object sender, EventArgs e)
        {
            using var cd = new ColorDialog { Color = swatch.BackColor, FullOpen = true };
            if (cd.ShowDialog(Owner) != DialogResult.OK) return;
            swatch.BackColor = cd.Color;
            SaveTaskbarSettings();
        }

        /// <summary>
        /// Updates the label and restyles live but writes no config. Persisting is left to
        /// SaveTaskbarSettings callers.
        /// </summary>
        internal void OnOpacityChanged(object sender, EventArgs e) {
            OpacityLabel.Text = "Непрозрачность: " + opSlider.Value + "%";
            ApplyCurrentPreset();
        }

        /// <summary>
        /// Persists the current preset state when the mouse is released.
        /// </summary>
        internal void OnSwatchMouseUp(object sender, MouseEventArgs e) => SaveTaskbarSettings();

        /// <summary>
        /// Rejects empty names and names taken by the custom-colour entry or a built-in preset. A
        /// user preset with the same name is removed before the new one is added, so names never
        /// repeat. The combo item is added only if absent, before the final item, and the new
        /// preset is applied at once.
        /// </summary>
        internal void OnSavePresetClick(object sender, EventArgs e)
        {
            string nm = nameBox.Text.Trim();
            if (nm == "") { Info("Введите имя пресета."); return; }
            if (nm == "Свой цвет…" || Array.Exists(TaskbarStyle.BuiltIn, (TaskbarStyle.Preset bp) => bp.Name == nm)) { Info("Это имя занято встроенным пресетом, выберите другое."); return; }
            var list = GetCustomPresets();
            list.RemoveAll(p => p.Name == nm);
            var np = new TaskbarStyle.Preset
            {
                Name = nm,
                R = swatch.BackColor.R, G = swatch.BackColor.G, B = swatch.BackColor.B,
                Opacity = opSlider.Value,
                Blur = false
            };
            list.Add(np);
            var cfg = ReadConfig();
            SaveCustomPresets(cfg, list);
            cfg["taskbarPresetName"] = nm;
            WriteConfig(cfg); TaskbarStyle.Start(np);
            if (!combo.Items.Contains(nm)) combo.Items.Insert(combo.Items.Count - 1, nm);
            combo.SelectedItem = nm;
            nameBox.Clear();
        }

        /// <summary>
        /// Only user presets can be deleted: if no saved preset has the selected name, nothing
        /// changes. After a delete the selection falls back to "Выключено" both in config and in
        /// the combo, and styling stops.
        /// </summary>
        internal void OnDeletePresetClick(object sender, EventArgs e)
        {
            string nm = (string)combo.SelectedItem;
            var list = GetCustomPresets();
            if (list.RemoveAll(p => p.Name == nm) == 0) return;
            var cfg = ReadConfig();
            SaveCustomPresets(cfg, list); cfg["taskbarPresetName"] = "Выключено"; WriteConfig(cfg);
            TaskbarStyle.Stop();
            combo.Items.Remove(nm);
            combo.SelectedItem = "Выключено";
        }

        /// <summary>
        /// Index 1 means centred. Only the config is written here; OnRestartExplorerClick applies
        /// alignment to the taskbar.
        /// </summary>
        internal void OnAlignChanged(object sender, EventArgs e)
        {
            var cfg = ReadConfig();
            cfg["taskbarAlignCenter"] = (align.SelectedIndex == 1);
            WriteConfig(cfg);
        }

        /// <summary>
        /// Records the choice only; it takes effect through OnRestartExplorerClick.
        /// </summary>
        internal void OnSmallIconsChanged(object sender, EventArgs e)
        {
            var cfg = ReadConfig();
            cfg["taskbarSmallIcons"] = smallIcons.Checked;
            WriteConfig(cfg);
        }

        /// <summary>
        /// Asks for confirmation first. Alignment and icon size are set before the restart so the
        /// restarted explorer picks them up. Failures are logged with the message only.
        /// </summary>
        internal void OnRestartExplorerClick(object sender, EventArgs e)
        {
            try
            {
                if (MessageBox.Show(
                        "Проводник (explorer.exe) будет перезапущен — рабочий стол и панель на секунду моргнут. Обои автоматически вернутся на место после перезапуска.\n\nПродолжить?",
                        SHOP_NAME, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                TaskbarStyle.SetTaskbarAlignCenter(align.SelectedIndex == 1);
                TaskbarStyle.SetTaskbarSmallIcons(smallIcons.Checked);
                TaskbarStyle.RestartExplorer();
            }
            catch (Exception ex) { Log("restartBtn.Click FAIL: " + ex.Message); }
        }

        internal void OnCloseClick(object sender, EventArgs e) => Owner.Close();
    }

    /// <summary>
    /// Carries a version string into a config-update callback that stores it as
    /// last_applied_version.
    /// </summary>
    private sealed class UpdateConfigWriter
    {
        public string latestStr;

        internal void WriteLastAppliedVersion(JsonObject x) => x["last_applied_version"] = latestStr;
    }

    private sealed partial class CatalogPage
    {
        /// <summary>
        /// images collects every loaded preview so they can be disposed later. cards mirrors the
        /// theme cards in grid, filter is "all" or a category id, and current is the active theme
        /// id.
        /// </summary>
        public List<Image> images;
        public FlowLayoutPanel grid;
        public List<ThemeCardControl> cards;
        public List<ThemeInfo> themes;
        public string filter;
        public Version engineV;
        public HashSet<string> seen;
        public string current;
        public FlowLayoutPanel chips;
        public StepBar steps;
        public Label title;
        public Label sub;
        public Panel step2;
        public Panel step1;
        public Form Owner;
        public string detailsFor;

        /// <summary>
        /// Read into a memory stream that lives as long as the image (GDI+ reads from it while
        /// painting), so the file is not kept open; each loaded image is added to images so it
        /// can be disposed later. Missing files or a null path give null, and read
        /// errors are logged and also give null.
        /// </summary>
        internal Image LoadPreview(string path)
        {
            try
            {
                if (path != null && File.Exists(path))
                {
                    var img = Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
                    images.Add(img);
                    return img;
                }
            }
            catch (Exception ex) { Program.Log("каталог: картинка " + path + ": " + ex.Message); }

            return null;
        }

        /// <summary>
        /// Removes and disposes every grid control, the "not found" label included, then creates
        /// one card per theme that passes the filter. Previews are loaded again on each rebuild and
        /// appended to images. Layout is suspended so the grid is laid out once rather than per
        /// added card.
        /// </summary>
        internal void RebuildCards()
        {
            grid.SuspendLayout();
            foreach (var card in grid.Controls.Cast<Control>().ToList())   // карточки и подсказка «не найдены»
            {
                grid.Controls.Remove(card);
                card.Dispose();
            }

            cards.Clear();
            foreach (var t in themes.Where(MatchesFilter))
            {
                var click = new CardClickState { Host = this };
                // A locked card only gets a "no" cursor; it still takes clicks, and SelectTheme
                // refuses it.
                var locked = t.NeedsNewerEngine(engineV);
                var c = new ThemeCardControl()
                {
                    Title = t.Name,
                    Desc = t.Description,
                    IsNew = ThemeCatalog.IsNew(t.Id, seen),
                    IsCurrent = (t.Id == current),
                    Locked = locked,
                    Light = (t.Weight == "light"),
                    Meta = t.CategoryLabel + (t.Weight == "heavy" ? " · тяжёлая, для игровых ПК" : "")
                           + (t.Uses.Contains("sensors") ? " · датчики" : "")
                           + (t.Palettes.Count > 0 ? " · цветов: " + t.Palettes.Count + (t.CustomPalette ? "+свой" : "") : ""),
                    Preview = LoadPreview(Path.Combine(CONTENT, t.Id, t.Preview)),
                    Tag = t.Id
                };
                if (locked) c.Cursor = Cursors.No;
                click.Theme = t;
                c.Click += click.OnThemeClicked;
                cards.Add(c);
                grid.Controls.Add(c);
            }

            // The placeholder label is a grid control, so the next rebuild removes it along with
            // the cards.
            if (cards.Count == 0)
                grid.Controls.Add(new Label
                    { Text = "Темы не найдены. Нажмите «Проверить обновления».", Width = 600, Height = 40, ForeColor = MUTE });
            grid.ResumeLayout();
        }

        internal bool MatchesFilter(ThemeInfo x) => filter == "all" || x.Category == filter;

        /// <summary>
        /// The first chip is "all" with the total count. Then one chip per entry of CategoryLabels,
        /// in that order, appears only if at least one theme has that category. A chip is active
        /// when its id equals filter.
        /// </summary>
        internal void RebuildChips()
        {
            chips.Controls.Clear();
            var cats = new List<(string Id, string Name, int Count)>
                { ("all", "Все", themes.Count) };
            foreach (var cat in ThemeInfo.CategoryLabels)
            {
                var match = new CategoryFilter { CategoryPair = cat };
                var n = themes.Count(match.MatchesCategory);
                if (n > 0) cats.Add((match.CategoryPair.Key, match.CategoryPair.Value, n));
            }

            foreach (var (id, name, n) in cats)
            {
                var handler = new ChipClickHandler { Host = this, ChipId = id };
                handler.Chip = new ChipButton
                {
                    Text = name + "  " + n,
                    Active = handler.ChipId == filter,
                    Margin = new Padding(0, 4, 8, 0)
                };
                handler.Chip.FitText();
                handler.Chip.Click += handler.OnChipClicked;
                chips.Controls.Add(handler.Chip);
            }
        }

        /// <summary>
        /// Refreshes the current-theme mark on the existing cards without rebuilding them. Plural
        /// picks the word form for the count, then step 1 is shown and step 2 hidden.
        /// </summary>
        internal void ShowCatalogStep()
        {
            steps.Step = 1;
            steps.Invalidate();
            title.Text = "Каталог обоев";
            var newCount = themes.Count(t => ThemeCatalog.IsNew(t.Id, seen));
            sub.Text = themes.Count + " " + Plural(themes.Count, "тема", "темы", "тем")
                                       + (newCount > 0 ? " · новых: " + newCount : "") +
                                       " · выберите обои — цвета и детали настроите на следующем шаге";
            foreach (var card in cards)
            {
                card.IsCurrent = ((string)card.Tag == current);
                card.Invalidate();
            }

            step2.Visible = false;
            step1.Visible = true;
        }

        /// <summary>
        /// Themes needing a newer engine are refused with a message. On a real switch, SwitchTheme
        /// gets the old id before current changes and the config is written before content
        /// navigation and the ThemeChanged notification. Choosing the current theme skips all of
        /// that and only opens its details.
        /// </summary>
        internal void SelectTheme(ThemeInfo t) {
            if (t.NeedsNewerEngine(engineV)) { Info("Эта тема требует более новую версию программы. Нажмите «Проверить обновления»."); return; }
            if (t.Id != current)
            {
                var cfg = ReadConfig();
                ThemePalettes.SwitchTheme(cfg, t.Id, current);
                WriteConfig(cfg);
                current = t.Id;
                NavigateContent();
                Log("тема: " + t.Id + " (каталог)");
                ThemeChanged?.Invoke();
            }

            ShowThemeDetails(t);
        }
    }
}
