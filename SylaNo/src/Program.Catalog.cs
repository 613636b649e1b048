/*
 * Builds the theme catalogue's second step: it clears the step panel, shows the chosen theme's
 * preview and metadata, and fills a scrollable right column with the palette block and the theme's
 * option rows. It also builds the "Цвета" palette section, with one tile per palette preset, an
 * optional custom-colour tile and the revert buttons. Each small helper class holds the state a
 * handler needs (a theme, an id, a tile group) and exposes methods that serve as event handlers or
 * `FirstOrDefault` predicates. Every option change is a read-modify-write of the JSON config, and
 * the palette preview or tile selection is refreshed right after the save.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows.Forms;
using SylaNo.Core;

internal sealed partial class Program
{
    // ------------------------------------------------------ theme catalogue

    private sealed partial class CatalogPage
    {
        /// <summary>Step 2 of the catalogue: the chosen theme's preview, its
        /// palettes and the remaining options, all applied immediately.</summary>
        internal void ShowThemeDetails(ThemeInfo t)
        {
            // A new `DetailBuilder` per call keeps the preview box, right column and running
            // `RowY` for this theme only, so no state from a previously shown theme carries over.
            DetailBuilder d = new() { Host = this, Theme = t };
            step2.SuspendLayout();
            // The controls are copied to a list first because removing from `Controls` while
            // enumerating it would break the enumeration. Each removed control is disposed, since
            // removal alone does not free it.
            foreach (Control old in step2.Controls.Cast<Control>().ToList())
            {
                step2.Controls.Remove(old);
                old.Dispose();
            }
            // Setting the indicator to step 2 and invalidating it makes it repaint with the new
            // step highlighted.
            steps.Step = 2;
            steps.Invalidate();
            title.Text = t.Name;
            sub.Text = "Обои уже на рабочем столе. Подберите цвета и детали — всё применяется сразу.";

            d.PreviewBox = new PictureBox
            {
                Left = 28, Top = 8, Width = 560, Height = 315,
                SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black,
            };
            // The base preview is kept apart from the box's current image, so later palette
            // changes can fall back to it.
            d.themePreview = LoadPreview(Path.Combine(CONTENT, t.Id, t.Preview));
            // The stored palette choice for this theme is resolved against the theme's presets and
            // custom flag. If the resolved palette has no preview file, `LoadPaletteImage` returns
            // null and the base preview is shown instead.
            string palette = ThemePalettes.Effective(
                ThemePalettes.Selected(ReadConfig(), t.Id), t.Palettes, t.CustomPalette);
            d.PreviewBox.Image = d.LoadPaletteImage(palette) ?? d.themePreview;
            step2.Controls.Add(d.PreviewBox);

            int y = d.PreviewBox.Bottom + 14;
            // The weight suffix is added only for exactly "light" or "heavy"; any other weight
            // adds nothing. For example, a heavy theme that uses the clock gets the category
            // label, then the heavy suffix, then the clock suffix.
            string meta = t.CategoryLabel
                + (t.Weight == "light" ? " · лёгкая" : t.Weight == "heavy" ? " · тяжёлая, для игровых ПК" : "")
                + (t.Uses.Contains("sensors") ? " · датчики компьютера" : "")
                + (t.Uses.Contains("clock") ? " · часы" : "");
            step2.Controls.Add(new Label
            {
                Text = meta, Left = 28, Top = y, Width = 560, Height = 20,
                ForeColor = TEAL, Font = new Font("Segoe UI Semibold", 9.5f),
            });
            y += 24;
            if (!string.IsNullOrEmpty(t.Description))
            {
                // The height is measured at the label's 560 px width but capped at 72, so a long
                // description is clipped instead of growing down into the button row.
                int descH = TextH(t.Description, Owner.Font, 560);
                step2.Controls.Add(new Label
                {
                    Text = t.Description, Left = 28, Top = y, Width = 560, Height = Math.Min(descH, 72),
                    ForeColor = Color.FromArgb(200, 205, 214),
                });
            }

            // Right-hand column: palettes first, then the theme's own options.
            const int rightW = 406;
            // The column is 76 px shorter than the step panel, which keeps it above the button row
            // placed at `Height - 60`.
            d.right = new Panel { Left = 612, Top = 4, Width = rightW, Height = step2.Height - 76 };
            d.right.AutoScroll = true;
            d.right.BackColor = BG;
            step2.Controls.Add(d.right);
            // Rows are laid out 22 px narrower than the panel, so right-aligned controls stay
            // clear of the vertical scrollbar that `AutoScroll` adds when the rows overflow.
            d.innerW = rightW - 22;
            // `BuildPaletteBlock` returns the block's height, and the option rows start 22 px
            // below it. `OnPaletteChanged` is passed in so each palette pick also swaps the
            // preview image.
            int paletteH = BuildPaletteBlock(d.right, 4, Owner, d.OnPaletteChanged, 0, d.innerW, false);
            d.RowY = 4 + paletteH + 22;

            JsonObject cfg = ReadConfig();
            d.AddSectionHeader("Ещё настройки");
            // Without a stored `perMode` value the default 1 selects the middle item.
            // `AddChoiceRow` clamps any out-of-range stored index.
            d.AddChoiceRow("Анимация", "Рекомендуется «Лёгкое движение»: почти не нагружает видеокарту.",
                ["Без анимации", "Лёгкое движение", "Полная анимация"],
                CfgInt(cfg, "perfMode", 1), SettingsActions.Instance.SetPerfMode, 200);
            // The temperature toggle appears only for themes that use sensors. The gauge, font and
            // lettering options appear only when the theme's `Brand` flag is set.
            if (t.Uses.Contains("sensors"))
            {
                d.AddToggleRow("Температура процессора и видеокарты", "Только с настоящего датчика, без оценок.",
                    CfgBool(cfg, "showTemp", true), SettingsActions.Instance.SetShowTemp);
            }
            if (t.Brand)
            {
                d.AddChoiceRow("Датчики", null, ["Плитки", "Кольца"],
                    CfgInt(cfg, "gaugeStyle", 0), SettingsActions.Instance.SetGaugeStyle, 200);
                d.AddChoiceRow("Шрифт часов", null, ["Montserrat", "Orbitron (техно)", "Rajdhani (узкий)"],
                    CfgInt(cfg, "clockFont", 0), SettingsActions.Instance.SetClockFont, 200);
                d.AddChoiceRow("Шрифт надписи", null, ["Montserrat объёмный (классика)", "Furore"],
                    CfgInt(cfg, "wordFont", 0), SettingsActions.Instance.SetWordFont, 200);
                d.AddToggleRow("Надпись BRITEREX", null,
                    CfgBool(cfg, "showName", true), SettingsActions.Instance.SetShowName);
                d.AddToggleRow("Неоновая подсветка CLUB", null,
                    CfgBool(cfg, "clubNeon", true), SettingsActions.Instance.SetClubNeon);
                d.AddToggleRow("Кольцевой логотип над часами", null,
                    CfgBool(cfg, "showLogoRing", false), SettingsActions.Instance.SetShowLogoRing);
            }
            // Spacer so the scrolled column keeps a margin under its last row.
            d.right.Controls.Add(new Label { Left = 0, Top = d.RowY, Width = 10, Height = 8 });

            // The buttons are 40 px high at 60 px from the panel's bottom, which leaves a 20 px
            // margin under them.
            int buttonsY = step2.Height - 60;
            Button back = StyledButton("←  Все обои", false);
            back.SetBounds(28, buttonsY, 170, 40);
            back.Click += OnBackClicked;
            step2.Controls.Add(back);

            // The revert button is offered only when a previous wallpaper id is stored, it differs
            // from this theme, and a theme with that id is still in the list.
            d.prev = CfgStr(ReadConfig(), "prevWallpaper", "");
            ThemeInfo previous = string.IsNullOrEmpty(d.prev) || d.prev == t.Id
                ? null
                : themes.FirstOrDefault(d.IsPreviousTheme);
            if (previous != null)
            {
                Button revert = StyledButton("Вернуть прежние: " + previous.Name, false);
                revert.SetBounds(210, buttonsY, 300, 40);
                revert.Click += OnRevertClicked;
                step2.Controls.Add(revert);
            }

            Button done = StyledButton("Готово", true);
            done.SetBounds(832, buttonsY, 180, 40);
            done.Click += OnDoneClicked;
            step2.Controls.Add(done);
            step2.ResumeLayout();
            step1.Visible = false;
            step2.Visible = true;
        }

        internal void OnBackClicked(object sender, EventArgs e)
        {
            ShowCatalogStep();
        }

        internal void OnRevertClicked(object sender, EventArgs e)
        {
            // After reverting, `current` is read again and the details are rebuilt for the
            // restored theme. If that id is not in the list, the page stays as it is.
            RevertToPreviousTheme();
            current = CurrentThemeId();
            ThemeInfo restored = themes.FirstOrDefault(IsCurrentTheme);
            if (restored != null)
            {
                ShowThemeDetails(restored);
            }
        }

        internal bool IsCurrentTheme(ThemeInfo x) => x.Id == current;

        internal void OnDoneClicked(object sender, EventArgs e)
        {
            Owner.Close();
        }

        internal void ShowThemeById(string id)
        {
            // An id that matches no loaded theme is ignored.
            ThemeInfo theme = themes.FirstOrDefault(x => x.Id == id);
            if (theme != null)
            {
                SelectTheme(theme);
            }
        }

        internal bool IsDetailsTheme(ThemeInfo x) => x.Id == detailsFor;

        internal void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            // Everything listed in this window counts as seen from now on.
            try
            {
                JsonObject cfg = ReadConfig();
                // `seen` is a set, so ids that were already seen are not added twice.
                HashSet<string> seen = ThemeCatalog.ReadSeen(cfg);
                foreach (ThemeInfo theme in themes)
                {
                    seen.Add(theme.Id);
                }
                ThemeCatalog.WriteSeen(cfg, seen);
                // Any failure while marking themes as seen is swallowed, so closing the window
                // always goes on to dispose the images.
                WriteConfig(cfg);
            }
            catch { /* best-effort */ }
            foreach (Image img in images)
            {
                try { img.Dispose(); }
                catch { /* already gone */ }
            }
            catalogOpenDetail = null;
            catalogBack = null;
        }
    }

    /// <summary>
    /// Ties one card to its theme, so a shared instance method can be the card's click handler.
    /// </summary>
    private sealed class CardClickState
    {
        public ThemeInfo Theme;
        public CatalogPage Host;

        internal void OnThemeClicked(object sender, EventArgs e)
        {
            Host.SelectTheme(Theme);
        }
    }

    private sealed class CategoryFilter
    {
        public KeyValuePair<string, string> CategoryPair;

        /// <summary>
        /// Only the key of the pair is compared; the value is not used for matching.
        /// </summary>
        internal bool MatchesCategory(ThemeInfo t) => t.Category == CategoryPair.Key;
    }

    private sealed class ChipClickHandler
    {
        public string ChipId;
        public ChipButton Chip;
        public CatalogPage Host;

        /// <summary>
        /// Stores the chip's id as the active filter, marks only the clicked chip active, and
        /// rebuilds the card list. The `foreach` casts every child of `chips` to `ChipButton`, so
        /// that panel must hold nothing else.
        /// </summary>
        internal void OnChipClicked(object sender, EventArgs e)
        {
            Host.filter = ChipId;
            foreach (ChipButton chip in Host.chips.Controls)
            {
                chip.Active = chip == Chip;
                chip.Invalidate();
            }
            Host.RebuildCards();
        }
    }

    /// <summary>Builds the option rows of the details step, top to bottom.</summary>
    private sealed class DetailBuilder
    {
        public ThemeInfo Theme;
        public Image themePreview;
        public PictureBox PreviewBox;
        public Panel right;
        public int RowY;
        public int innerW;
        public string prev;
        public CatalogPage Host;

        /// <summary>
        /// Returns null when the id is not a preset (such as "custom") or when the preset names no
        /// preview. Otherwise it loads the file from the theme's content folder.
        /// </summary>
        internal Image LoadPaletteImage(string palId)
        {
            PalettePreset preset = Theme.Palettes.FirstOrDefault(x => x.Id == palId);
            if (preset == null || string.IsNullOrEmpty(preset.Preview))
            {
                return null;
            }
            return Host.LoadPreview(Path.Combine(CONTENT, Theme.Id, preset.Preview));
        }

        internal void OnPaletteChanged(string palId)
        {
            // The custom palette has no image of its own, so it always shows the theme's base
            // preview.
            Image img = palId == "custom" ? themePreview : LoadPaletteImage(palId);
            PreviewBox.Image = img ?? themePreview;
        }

        internal void AddSectionHeader(string text)
        {
            right.Controls.Add(new Label
            {
                Text = text, Left = 0, Top = RowY, Width = innerW, Height = 24,
                ForeColor = TEXT, Font = new Font("Segoe UI Semibold", 11f),
            });
            RowY += 30;
        }

        internal void AddRow(string text, string hint, Control ctl, int ctlW)
        {
            // The label gets the width left of the control minus a 12 px gap. For example, with
            // `innerW` 384 and a 200 px combo the label is 172 px wide.
            int labelW = innerW - ctlW - 12;
            int textH = TextH(text, Host.Owner.Font, labelW);
            right.Controls.Add(new Label
            {
                Text = text, Left = 0, Top = RowY, Width = labelW, Height = textH,
                ForeColor = Color.FromArgb(220, 224, 230),
            });
            // The row's height is the larger of label-plus-hint and the control's own height, plus
            // a 14 px gap before the next row.
            int rowH = textH;
            if (!string.IsNullOrEmpty(hint))
            {
                Font hintFont = new("Segoe UI", 8.5f);
                int hintH = TextH(hint, hintFont, labelW);
                right.Controls.Add(new Label
                {
                    Text = hint, Left = 0, Top = RowY + textH, Width = labelW, Height = hintH,
                    ForeColor = MUTE, Font = hintFont,
                });
                rowH += hintH;
            }
            // Controls are right-aligned to the column's inner width.
            ctl.Left = innerW - ctlW;
            ctl.Top = RowY;
            right.Controls.Add(ctl);
            RowY += Math.Max(rowH, ctl.Height) + 14;
        }

        internal void AddChoiceRow(string text, string hint, string[] items, int sel, Action<int> on, int w = 200)
        {
            VelveroCombo combo = new() { Width = w };
            combo.Items.AddRange(items);
            // The stored index is clamped into range. For example, -1 becomes 0, and 5 with three
            // items becomes 2.
            combo.SelectedIndex = Math.Min(Math.Max(sel, 0), items.Length - 1);
            // The handler is attached after the initial index is set, so building the row does not
            // fire `on` and write the config back.
            combo.SelectedIndexChanged += (_, _) => on(combo.SelectedIndex);
            AddRow(text, hint, combo, w);
        }

        internal void AddToggleRow(string text, string hint, bool val, Action<bool> on)
        {
            VelveroToggle toggle = new() { Checked = val };
            // `Checked` is set in the initializer before `Changed` is subscribed, so the initial
            // value does not trigger `on`.
            toggle.Changed += (_, _) => on(toggle.Checked);
            AddRow(text, hint, toggle, 46);
        }

        internal bool IsPreviousTheme(ThemeInfo x) => x.Id == prev;
    }

    private sealed class ThemeIdMatcher
    {
        public string ThemeId;

        internal bool IsThemeId(ThemeInfo x) => x.Id == ThemeId;
    }

    // -------------------------------------------------------------- palettes

    /// <summary>The "Цвета" block: a tile per palette preset, the custom-colour
    /// tile, and the revert buttons.</summary>
    private sealed class PaletteSection
    {
        /// <summary>
        /// The section owns these preview images. They are disposed on every rebuild and when the
        /// owner form closes.
        /// </summary>
        public List<Image> images;
        public Panel host;
        public Action<string> onPick;
        public Form owner;
        public bool withPrevButton;

        internal void OnOwnerClosed(object sender, FormClosedEventArgs e)
        {
            foreach (Image img in images)
            {
                try { img.Dispose(); }
                catch { /* already gone */ }
            }
            // Clearing `paletteRefresh` stops later refresh requests from reaching this section
            // after its form has closed.
            paletteRefresh = null;
        }

        /// <summary>
        /// Clears all controls and images, then rebuilds the header, palette tiles, reset button
        /// and optional previous-theme button. Each call re-reads the current theme and config. At
        /// the end, `host.Height` is set to the height actually used.
        /// </summary>
        internal void RebuildPalettes()
        {
            PaletteContext ctx = new() { Section = this };
            host.SuspendLayout();
            foreach (Control old in host.Controls.Cast<Control>().ToList())
            {
                host.Controls.Remove(old);
                old.Dispose();
            }
            foreach (Image img in images)
            {
                try { img.Dispose(); }
                catch { /* already gone */ }
            }
            images.Clear();

            // If the current theme is not found, the preset list is empty and only the "no
            // palettes" text is shown.
            ctx.ThemeId = CurrentThemeId();
            ThemeInfo theme = LoadThemes().FirstOrDefault(ctx.IsMatchingTheme);
            ctx.presets = theme?.Palettes ?? new List<PalettePreset>();

            int y = 0;
            host.Controls.Add(new Label
            {
                Text = "Цвета", Left = 0, Top = y, Width = 200, Height = 22,
                ForeColor = TEXT, Font = new Font("Segoe UI Semibold", 11f),
            });
            host.Controls.Add(new Label
            {
                Text = ctx.presets.Count == 0
                    ? "У этой темы нет палитр."
                    : "Цвет интерфейса, свечения и частиц. Меняется сразу.",
                Left = 0, Top = y + 22, Width = host.Width, Height = 18,
                ForeColor = MUTE, Font = new Font("Segoe UI", 8.5f),
            });
            y += 46;

            if (ctx.presets.Count > 0)
            {
                TileGroup group = new() { Context = ctx };
                string selected = ThemePalettes.Selected(ReadConfig(), ctx.ThemeId);
                // `theme` is non-null here, because presets are non-empty only when the theme was
                // found.
                string effective = ThemePalettes.Effective(selected, ctx.presets, theme.CustomPalette);
                // The 10 px height is temporary; it is replaced once the number of tiles is known.
                FlowLayoutPanel flow = new()
                {
                    Left = 0, Top = y, Width = host.Width, Height = 10,
                    BackColor = host.BackColor, WrapContents = true, AutoSize = false,
                };
                group.tiles = new List<PaletteTile>();
                foreach (PalettePreset preset in ctx.presets)
                {
                    TileClickHandler handler = new() { Group = group };
                    PaletteTile tile = new()
                    {
                        Caption = preset.Name,
                        Tag = preset.Id,
                        Selected = preset.Id == effective,
                        Swatch = preset.Swatch.Select(HexColor).ToList(),
                    };
                    try
                    {
                        string path = string.IsNullOrEmpty(preset.Preview)
                            ? null
                            : Path.Combine(CONTENT, ctx.ThemeId, preset.Preview);
                        if (path != null && File.Exists(path))
                        {
                            // Loading from a byte copy leaves the file unlocked. The
                            // `MemoryStream` is left open because GDI+ needs it for the image's
                            // lifetime.
                            Image preview = Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
                            tile.Preview = preview;
                            images.Add(preview);
                        }
                    }
                    catch (Exception error)
                    {
                        // A broken preview is only logged, and the tile is still added without an
                        // image.
                        Log("превью палитры " + ctx.ThemeId + "/" + preset.Id + ": " + error.Message);
                    }
                    handler.PaletteId = preset.Id;
                    tile.Click += handler.OnTileClicked;
                    group.tiles.Add(tile);
                    flow.Controls.Add(tile);
                }

                if (theme.CustomPalette)
                {
                    CustomColorHandler custom = new() { Group = group };
                    (int, int, int)? color = ThemePalettes.CustomColor(selected);
                    custom.CustomTile = new PaletteTile
                    {
                        Caption = "Свой цвет…", Tag = "custom", IsCustom = true, Selected = effective == "custom",
                    };
                    custom.CustomTile.Swatch.Add(color.HasValue
                        ? Color.FromArgb(color.Value.Item1, color.Value.Item2, color.Value.Item3)
                        : Color.FromArgb(58, 61, 74));
                    custom.menu = new ContextMenuStrip
                    {
                        Renderer = new DarkMenuRenderer(),
                        BackColor = CARD,
                        ForeColor = TEXT,
                        ShowImageMargin = false,
                    };
                    custom.menu.Items.Add("Выбрать цвет…", null, custom.OnPickColorClicked);
                    custom.menu.Items.Add("Пипетка — взять цвет с экрана", null, custom.OnPickFromScreenClicked);
                    custom.CustomTile.Click += custom.ShowMenu;
                    group.tiles.Add(custom.CustomTile);
                    flow.Controls.Add(custom.CustomTile);
                }

                // Each tile takes 126 px of row width including spacing, and the +8 allows for the
                // last tile's trailing margin. For example, a 384 px flow fits (384 + 8) / 126 = 3
                // tiles per row, and 5 tiles need 2 rows, 208 px in all. `Math.Max` keeps at least
                // one tile per row.
                int perRow = Math.Max(1, (flow.Width + 8) / 126);
                int rows = (group.tiles.Count + perRow - 1) / perRow;
                flow.Height = rows * 104;
                host.Controls.Add(flow);
                y += flow.Height + 4;

                Button reset = StyledButton("Вернуть как задумано", false);
                reset.SetBounds(0, y, 200, 34);
                reset.Click += group.OnResetClicked;
                host.Controls.Add(reset);
                // When the previous-theme button follows, it shares this line with the reset
                // button at x = 210, so `y` is not advanced yet.
                if (!withPrevButton)
                {
                    y += 34;
                }
            }

            // This early return still calls `ResumeLayout`, so the host never stays in suspended
            // layout.
            if (!withPrevButton)
            {
                host.Height = y;
                host.ResumeLayout();
                return;
            }

            ctx.prev = CfgStr(ReadConfig(), "prevWallpaper", "");
            ThemeInfo previous = string.IsNullOrEmpty(ctx.prev)
                ? null
                : LoadThemes().FirstOrDefault(ctx.IsPreviousMatch);
            Button back = StyledButton(previous != null
                ? "Вернуть прежнюю тему: " + previous.Name
                : "Вернуть прежнюю тему", false);
            // With presets, the button sits beside the reset button. Without them, it uses the
            // full width.
            int left = ctx.presets.Count > 0 ? 210 : 0;
            back.SetBounds(left, y, host.Width - left, 34);
            // The button is always shown, but it is enabled only when the stored previous id
            // matches a loaded theme.
            back.Enabled = previous != null;
            back.Click += (_, _) => RevertToPreviousTheme();
            host.Controls.Add(back);
            y += 34;
            host.Height = y;
            host.ResumeLayout();
        }

        internal void RefreshPalettes()
        {
            try
            {
                // A disposed host is skipped, and exceptions are logged instead of thrown, so a
                // refresh cannot bring down its caller.
                if (!host.IsDisposed)
                {
                    RebuildPalettes();
                }
            }
            catch (Exception error)
            {
                Log("paletteRefresh: " + error.Message);
            }
        }
    }

    private sealed class PaletteContext
    {
        public string ThemeId;
        public List<PalettePreset> presets;
        public string prev;
        public PaletteSection Section;

        internal bool IsMatchingTheme(ThemeInfo t) => t.Id == ThemeId;

        internal bool IsPreviousMatch(ThemeInfo t) => t.Id == prev;
    }

    private sealed class TileGroup
    {
        public List<PaletteTile> tiles;
        public PaletteContext Context;

        internal void SelectTile(string id)
        {
            foreach (PaletteTile tile in tiles)
            {
                // Tiles are matched by their string `Tag`, which is the preset id or "custom", so
                // exactly the tile with that id ends up selected.
                tile.Selected = (string)tile.Tag == id;
                tile.Invalidate();
            }
        }

        internal void OnResetClicked(object sender, EventArgs e)
        {
            // Saving an empty value clears the stored choice for this theme. The first preset is
            // then marked and reported. It always exists, because this button is created only when
            // presets exist.
            SavePalette(Context.ThemeId, "", Context.presets);
            SelectTile(Context.presets[0].Id);
            Context.Section.onPick?.Invoke(Context.presets[0].Id);
        }
    }

    private sealed class TileClickHandler
    {
        public string PaletteId;
        public TileGroup Group;

        internal void OnTileClicked(object sender, EventArgs e)
        {
            // The choice is saved before the tiles and preview update, so what is shown never runs
            // ahead of the config.
            SavePalette(Group.Context.ThemeId, PaletteId, Group.Context.presets);
            Group.SelectTile(PaletteId);
            Group.Context.Section.onPick?.Invoke(PaletteId);
        }
    }

    private sealed class CustomColorHandler
    {
        public PaletteTile CustomTile;
        public ContextMenuStrip menu;
        public TileGroup Group;

        internal void ApplyCustomColor(Color col)
        {
            // The RGB value is encoded into the stored palette string. The custom tile's swatch is
            // then replaced, so the tile and the next colour dialog both start from this colour.
            string value = ThemePalettes.CustomValue(col.R, col.G, col.B);
            SavePalette(Group.Context.ThemeId, value, Group.Context.presets);
            CustomTile.Swatch.Clear();
            CustomTile.Swatch.Add(col);
            Group.SelectTile("custom");
            Group.Context.Section.onPick?.Invoke("custom");
        }

        internal void OnPickColorClicked(object sender, EventArgs e)
        {
            using ColorDialog dialog = new()
            {
                FullOpen = true,
                AnyColor = true,
                Color = CustomTile.Swatch.Count > 0 ? CustomTile.Swatch[0] : Color.Red,
            };
            // The dialog opens on the current swatch colour, or red if the swatch is empty, and
            // nothing changes unless the user confirms with OK.
            if (dialog.ShowDialog(Group.Context.Section.owner) == DialogResult.OK)
            {
                ApplyCustomColor(dialog.Color);
            }
        }

        internal void OnPickFromScreenClicked(object sender, EventArgs e)
        {
            // Get the settings window out of the way so the eyedropper sees the desktop.
            Form owner = Group.Context.Section.owner;
            // Hiding the window, pumping messages and waiting 250 ms lets it vanish from the
            // screen before the picker opens. The window is shown again even if the picker throws.
            owner.Hide();
            Application.DoEvents();
            Thread.Sleep(250);
            Color? picked = null;
            try
            {
                using ScreenColorPicker picker = new();
                picker.ShowDialog();
                picked = picker.Picked;
            }
            catch (Exception error)
            {
                Log("пипетка: " + error.Message);
            }
            owner.Show();
            owner.Activate();
            if (picked.HasValue)
            {
                ApplyCustomColor(picked.Value);
            }
        }

        internal void ShowMenu(object sender, EventArgs e)
        {
            // The menu opens at the tile's bottom-left corner.
            menu.Show(CustomTile, new Point(0, CustomTile.Height));
        }
    }

    // ------------------------------------------------------ classic settings

    private sealed partial class ClassicSettingsBuilder
    {
        public Label restartNote;
        public Button restartBtn;
        public Panel body;
        public List<Panel> pages;
        public List<Button> tabs;
        public Panel side;
        public Form HostForm;
        public Label curName;
        public Label curMeta;
        public Image curImg;
        public PictureBox curPic;
        public Action onTheme;
        public MonitorMap map;
        public Image logo;

        /// <summary>Read-modify-write of the user config, then push it to the
        /// renderer if it is up.</summary>
        internal void UpdateConfig(Action<JsonObject> m, bool needsRestart = false)
        {
            // Reading fresh, applying `m` and writing back keeps changes made elsewhere. The new
            // config is pushed only when `ready`, config before state.
            JsonObject cfg = ReadConfig();
            m(cfg);
            WriteConfig(cfg);
            if (ready)
            {
                PushConfig();
                PushState();
            }
            // The restart note and button are only ever shown here, never hidden.
            if (needsRestart)
            {
                restartNote.Visible = true;
                restartBtn.Visible = true;
            }
        }
    }
}
