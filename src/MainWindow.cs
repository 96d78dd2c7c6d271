/*
 * Edits the configuration held by the engine: it lists the crosshairs of the active profile,
 * builds an editor for the selected one in code, and provides the header, profile, target-app,
 * hotkey and position controls. Each user edit changes Cfg directly, asks the engine to redraw or
 * update the overlay and to save soon, then refreshes only the parts of the window it touched.
 * Changes made elsewhere arrive through the engine's Changed event, are queued onto the dispatcher
 * and handled by RefreshLive. A loading flag is raised while values are pushed from Cfg into
 * controls, so handlers that check it don't write those values back. Key capture hands the engine
 * a callback that is meant to run once, for the next key pressed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace MKCrosshair
{
    /// <summary>
    /// The main window: every crosshair of the chosen profile on the left and the design of
    /// the chosen crosshair beside it. Picture crosshairs use the same layout; since their
    /// appearance comes from a file, the design panel is replaced by a little advice and a
    /// button to pick another picture.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Source of the config, the active profile and slot, and the overlay actions (Redraw,
        /// Update, SaveSoon) that every edit ends with.
        /// </summary>
        private readonly Engine engine;
        /// <summary>
        /// Acts as a one-shot timer: its Tick stops it and starts the fade, and Toast restarts it,
        /// so the 4.5 seconds are always counted from the latest message.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer toastTimer;

        /// <summary>
        /// Read through the engine on every access rather than stored in a field here.
        /// </summary>
        private AppConfig Cfg => engine.Cfg;
        /// <summary>
        /// True while RefreshEditor and RefreshSettings fill controls from Cfg;
        /// SlotName_TextChanged and the two start-up checkbox handlers return early while it is
        /// set.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Preview magnification, cycled 1 → 3 → 6 → 1 by Zoom_Click and used by RefreshPreview as
        /// an upper bound.
        /// </summary>
        private int zoom = 3;
        /// <summary>
        /// The slot and profile indexes the list was last built for; RefreshLive compares them with
        /// Cfg to decide what to rebuild, and -1 makes the first comparison differ.
        /// </summary>
        private int shownSlot = -1;
        private int shownProfile = -1;

        /// <summary>
        /// Default palette for the main colour row; the outline row passes its own three colours
        /// instead.
        /// </summary>
        private static readonly string[] Swatches =
        {
            "#00ff00", "#00ffff", "#ffff00", "#ff0000", "#ff00ff", "#ffffff", "#ff8800", "#2f7bff",
        };

        /// <summary>
        /// The engine must be set before InitializeComponent and Reload, since Cfg and everything
        /// built from it read through it.
        /// </summary>
        internal MainWindow(Engine engine)
        {
            this.engine = engine;
            InitializeComponent();

            // The timer is created but not started; only Toast starts it.
            toastTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4.5) };
            toastTimer.Tick += (_, _) => { toastTimer.Stop(); FadeToast(); };
            // Kept in a local so the very same delegate can be removed in Closed; BeginInvoke
            // queues RefreshLive on this window's dispatcher and returns at once, whichever thread
            // raised Changed.
            Action changed = () => Dispatcher.BeginInvoke(new Action(RefreshLive));
            engine.Changed += changed;

            // ToString(3) gives major.minor.build, e.g. 1.4.2; if the assembly has no version the
            // text simply ends after "version".
            VersionRun.Text = "  ·  version " + (typeof(App).Assembly.GetName().Version?.ToString(3));
            // Clears any pending key capture and stops the refreshes so a key pressed or a change
            // made after closing doesn't call into this closed window or keep it alive.
            Closed += (_, _) => { engine.CaptureKey = null; engine.Changed -= changed; };
            // Runs after InitializeComponent because every refresh writes into named controls from
            // the XAML.
            Reload();
        }

        /// <summary>Rebuilds everything from Cfg.</summary>
        public void Reload()
        {
            // RefreshProfileButton and RefreshSlots also record shownProfile and shownSlot, which
            // RefreshLive relies on later.
            RefreshHeader();
            RefreshProfileButton();
            RefreshSlots();
            RefreshEditor();
            RefreshSettings();
        }

        /// <summary>Follows changes that didn't come from clicking in this window.</summary>
        private void RefreshLive()
        {
            RefreshHeader();
            // A new profile means a new slot list, so it implies the slot refresh too; when
            // neither index moved (say the foreground app changed or a hotkey toggled the
            // crosshair) only the header is updated.
            if (Cfg.ActiveProfile != shownProfile)
            {
                RefreshProfileButton();
                RefreshSlots();
                RefreshEditor();
            }
            else if (Cfg.ActiveSlot != shownSlot)
            {
                RefreshSlots();
                RefreshEditor();
            }
        }

        /// <summary>
        /// Turns the switch, the "Show in" summary and the status line into plain words,
        /// e.g. <c>Crosshair on</c>, <c>Shows when Valorant is in front</c>.
        /// </summary>
        private void RefreshHeader()
        {
            // Setting IsChecked in code doesn't raise Click, so EnabledToggle_Click isn't
            // re-entered here.
            EnabledToggle.IsChecked = Cfg.Enabled;
            EnabledText.Text = Cfg.Enabled ? "Crosshair on" : "Crosshair off";

            // Any ShowIn value other than "selected" counts as all apps, and so does "selected"
            // with an empty target list.
            if (Cfg.ShowIn != "selected" || Cfg.Targets.Count == 0)
            {
                ShowInText.Text = "All apps";
            }
            else
            {
                var first = NameOf(Cfg.Targets[0]);
                // With three targets whose first is stored as "Game", this reads "Game + 2 more".
                ShowInText.Text = Cfg.Targets.Count == 1 ? first : $"{first} + {Cfg.Targets.Count - 1} more";
            }

            // The hint is added only when a toggle key is set and is shown only in the hidden
            // status.
            var hint = string.IsNullOrEmpty(Cfg.ToggleKey) ? "" : $"  ({Keys.Display(Cfg.ToggleKey)} turns it on/off)";
            if (!Cfg.Enabled)
                StatusText.Text = "Crosshair is hidden" + hint;
            else if (Cfg.ShowIn != "selected")
                StatusText.Text = "Showing over every app";
            else
            {
                // ForegroundExe may be null; the status names the app only when the app in front
                // is one of the targets, otherwise it repeats the ShowInText summary built above.
                var live = engine.ForegroundExe;
                StatusText.Text = live != null && Cfg.Targets.Contains(live)
                    ? "Showing in " + NameOf(live)
                    : "Shows when " + ShowInText.Text + " is in front";
            }
        }

        /// <summary>The friendly name a target was stored with, or the process name.</summary>
        private string NameOf(string exe) =>
            Cfg.TargetNames.TryGetValue(exe, out var name) && !string.IsNullOrWhiteSpace(name) ? name : exe;

        /// <summary>
        /// Records the profile index it was built for, so RefreshLive can notice a profile switch
        /// made elsewhere.
        /// </summary>
        private void RefreshProfileButton()
        {
            shownProfile = Cfg.ActiveProfile;
            ProfileName.Text = engine.Profile.Name;
        }

        /// <summary>The crosshair list: each crosshair of this profile, with its hotkey.</summary>
        private void RefreshSlots()
        {
            // Recorded before rebuilding, so RefreshLive sees the list as current for this slot.
            shownSlot = Cfg.ActiveSlot;
            // The whole list is rebuilt with new buttons each time, including the active
            // highlight.
            SlotList.Children.Clear();
            var slots = engine.Profile.Slots;
            for (int i = 0; i < slots.Count; i++)
            {
                // Copied per pass because the for variable is shared across iterations; without
                // the copy every click lambda would see the final value of i.
                var index = i;
                var slot = slots[i];
                // Decides the highlight colours and the "In use" status text of this row.
                bool active = i == Cfg.ActiveSlot;

                // Preview docked left, key badge docked right and the name stack added last so it
                // fills the middle; SlotName_TextChanged finds the name as Children[2]'s first
                // TextBlock, so this child order must stay.
                var body = new DockPanel();

                // A small preview of the crosshair
                var img = new Image
                {
                    Source = CrosshairRenderer.Preview(slot, 44),
                    Width = 44, Height = 44, Stretch = Stretch.None,
                };
                // Two pixels larger than the 44 px preview image, which is drawn unscaled inside
                // it.
                var preview = new Border
                {
                    Width = 46, Height = 46, CornerRadius = new CornerRadius(9),
                    Background = (Brush)FindResource("StageBg"), Child = img,
                    Margin = new Thickness(0, 0, 10, 0),
                };
                DockPanel.SetDock(preview, Dock.Left);
                body.Children.Add(preview);

                // Hotkey badge showing Keys.Display of the slot's key.
                var key = new Border
                {
                    CornerRadius = new CornerRadius(6), Padding = new Thickness(7, 2, 7, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    BorderBrush = (Brush)FindResource("Line"), BorderThickness = new Thickness(1),
                    Child = new TextBlock
                    {
                        Text = Keys.Display(slot.Key), FontSize = 11, FontWeight = FontWeights.Bold,
                        Foreground = (Brush)FindResource("Muted"),
                        FontFamily = new FontFamily("Consolas"),
                    },
                };
                // Docked right before the name stack is added, so the name takes only the space
                // left between preview and badge.
                DockPanel.SetDock(key, Dock.Right);
                body.Children.Add(key);

                // Third child of the DockPanel: the slot name over "In use", "Picture" or
                // "Design".
                body.Children.Add(new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock { Text = slot.Name, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
                        new TextBlock
                        {
                            Text = active ? "In use" : (slot.IsImage ? "Picture" : "Design"), FontSize = 11,
                            Foreground = (Brush)FindResource(active ? "Good" : "Muted"),
                        },
                    },
                });

                // The active row gets the accent border and soft accent background; others use the
                // plain line and panel colours.
                var button = new Button
                {
                    Content = body, Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 6),
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Style = (Style)FindResource("Ghost"),
                    BorderBrush = (Brush)FindResource(active ? "Accent" : "Line"),
                    Background = (Brush)FindResource(active ? "AccentSoft" : "Panel"),
                    ToolTip = "Use this crosshair",
                };
                // Clicking any row, even the active one, goes through SelectSlot and redraws.
                button.Click += (_, _) => SelectSlot(index);
                SlotList.Children.Add(button);
            }
        }

        /// <summary>Switches the active crosshair, live.</summary>
        private void SelectSlot(int i)
        {
            // Callers pass an index inside the current profile's slot list; there is no bounds
            // check here.
            Cfg.ActiveSlot = i;
            engine.Redraw();
            engine.SaveSoon();
            // List and editor are rebuilt after the overlay is redrawn, so the highlight and the
            // designer follow the new slot.
            RefreshSlots();
            RefreshEditor();
        }

        /// <summary>The offset, the toggle key and the two app switches.</summary>
        private void RefreshSettings()
        {
            // Guards the two start-up checkbox handlers while their IsChecked values are set from
            // Cfg.
            loading = true;
            // The "+0;-0;0" format always shows a sign: OffsetX 5, OffsetY -3 gives "Moved +5
            // across, -3 down", and an axis at zero shows "0".
            OffsetText.Text = Cfg.OffsetX == 0 && Cfg.OffsetY == 0
                ? "Centred"
                : $"Moved {Cfg.OffsetX:+0;-0;0} across, {Cfg.OffsetY:+0;-0;0} down";
            ToggleKeyButton.Content = Keys.Display(Cfg.ToggleKey);
            StartWithWindows.IsChecked = Cfg.StartWithWindows;
            StartHidden.IsChecked = Cfg.StartHidden;
            loading = false;
        }

        #region Selected crosshair

        /// <summary>
        /// May be null, e.g. when the profile has no crosshairs; the editor then disables its
        /// controls and the designer shows a message.
        /// </summary>
        private Slot? Current => engine.Slot;

        /// <summary>Fills the name box, hotkey label and live preview for the selected crosshair.</summary>
        private void RefreshEditor()
        {
            // Set so that assigning SlotName.Text below is not taken as a rename by
            // SlotName_TextChanged.
            loading = true;
            var slot = Current;
            SlotName.Text = slot?.Name ?? "";
            // Chained assignment: all three controls are enabled only when a slot is selected.
            KeyButton.IsEnabled = SlotName.IsEnabled = DeleteSlotButton.IsEnabled = slot != null;
            KeyText.Text = "Hotkey: " + Keys.Display(slot?.Key);
            loading = false;
            // The preview and designer don't use the loading flag; their controls are rebuilt
            // rather than refilled.
            RefreshPreview();
            BuildDesigner();
        }

        /// <summary>Shows the selected crosshair bigger, and as large as the stage allows.</summary>
        private void RefreshPreview()
        {
            var slot = Current;
            if (slot == null) { PreviewImage.Source = null; return; }

            // The scale is the zoom, shrunk to fit a 220 px stage but never below real size.
            var natural = CrosshairRenderer.NaturalSize(slot);
            // For a 40 px design at zoom 3: min(3, 5.5) = 3, so size is 120. For 100 px at zoom 6:
            // min(6, 2.2) = 2.2, size 220. For 300 px at zoom 1 the floor of 1 keeps the scale at
            // 1 and size is capped to 224.
            var target = Math.Max(1, Math.Min(zoom, 220.0 / natural));
            // Pictures skip the floor of 1, so a 200 px picture at zoom 3 gets 196/200 = 0.98 and
            // is shown slightly smaller than real size.
            if (slot.IsImage) target = Math.Min(zoom, 196.0 / natural);   // room for the outline
            // The 224 cap is even, so the step below can never push a size past it.
            var size = (int)Math.Min(224, Math.Ceiling(natural * target));
            // Odd sizes are bumped up by one, e.g. 121 becomes 122.
            size += size % 2;
            // Max(2, …) keeps a usable bitmap when the natural size is 0, where the size would
            // otherwise be 0.
            PreviewImage.Source = CrosshairRenderer.Render(slot, Math.Max(2, size), target);
            // The hint follows zoom only, even when the fit above made the real scale smaller.
            PreviewHint.Text = zoom == 1 ? "Real size" : $"Zoomed in {zoom}× so you can see the details";
        }

        /// <summary>Applies an editor change live, saves, and refreshes what's on screen.</summary>
        private void Edited(bool rebuildList = true)
        {
            // Overlay first, then the save request, then the on-screen preview; the slot list is
            // optional because rebuilding it replaces every row button.
            engine.Redraw();
            engine.SaveSoon();
            RefreshPreview();
            // Sliders pass false while dragging and rebuild the list themselves on mouse-up or
            // focus loss, so thumbnails aren't recreated on every step.
            if (rebuildList) RefreshSlots();
        }

        /// <summary>
        /// The design panel for the selected crosshair; every change shows in the preview
        /// straight away.
        /// </summary>
        private void BuildDesigner()
        {
            // Every row's closures capture s and d directly, so edits go to the slot that was
            // selected when the panel was built.
            Designer.Children.Clear();
            var s = Current;
            if (s == null)
            {
                Designer.Children.Add(Muted("This profile has no crosshairs. Add one on the left."));
                return;
            }

            // Picture slots get only advice and a replace button; none of the Design values apply
            // to them.
            if (s.IsImage)
            {
                Designer.Children.Add(Section("Picture crosshair"));
                Designer.Children.Add(Muted("This crosshair is a picture, shown at its real size (max 200×200). Parts that are see-through in the picture stay see-through on screen."));
                var replace = new Button { Content = "Replace picture…", Style = (Style)FindResource("Btn"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
                // Writes the new PNG onto the captured slot; Edited with its default rebuilds the
                // list, so the thumbnail updates too. A cancelled or refused pick leaves the slot
                // untouched.
                replace.Click += (_, _) =>
                {
                    var png = PickPicture();
                    if (png == null) return;
                    s.Png = png;
                    Edited();
                };
                Designer.Children.Add(replace);
                return;
            }

            // A design slot without a Design gets one here, stored on the slot, so the following
            // edits are kept.
            var d = s.Design ??= new Design();

            // Colour
            Designer.Children.Add(Section("Colour"));
            // Colour setters call Edited themselves because ColorRow only rebuilds the designer
            // after set.
            Designer.Children.Add(ColorRow(() => d.Color, v => { d.Color = v; Edited(); }));
            // Range 0.1 to 1 in steps of 0.05; the label shows 0.35 as "35%".
            Designer.Children.Add(SliderRow("Opacity", 0.1, 1, 0.05, () => d.Opacity, v => d.Opacity = v, v => $"{v * 100:0}%"));

            // Lines
            Designer.Children.Add(Section("Lines", () => d.Lines, v => { d.Lines = v; Edited(); }));
            // Section switches call Edited in their own setters; slider setters only store the
            // value since SliderRow calls Edited.
            Designer.Children.Add(SliderRow("Length", 0, 60, 1, () => d.Length, v => d.Length = v));
            Designer.Children.Add(SliderRow("Thickness", 1, 12, 1, () => d.Thickness, v => d.Thickness = v));
            Designer.Children.Add(SliderRow("Gap", 0, 40, 1, () => d.Gap, v => d.Gap = v));
            // SwitchRow calls Edited after the setter, so this setter only stores the flag.
            Designer.Children.Add(SwitchRow("T-shape (no top line)", () => d.TStyle, v => d.TStyle = v));

            // Dot
            Designer.Children.Add(Section("Centre dot", () => d.Dot, v => { d.Dot = v; Edited(); }));
            // Only the size is adjustable here; the dot's colour is taken from the design.
            Designer.Children.Add(SliderRow("Size", 1, 16, 1, () => d.DotSize, v => d.DotSize = v));

            // Circle
            Designer.Children.Add(Section("Circle", () => d.Circle, v => { d.Circle = v; Edited(); }));
            // Stored as CircleRadius, shown to the user as Size.
            Designer.Children.Add(SliderRow("Size", 2, 60, 1, () => d.CircleRadius, v => d.CircleRadius = v));
            Designer.Children.Add(SliderRow("Thickness", 1, 10, 1, () => d.CircleThickness, v => d.CircleThickness = v));

            // Outline
            Designer.Children.Add(Section("Outline", () => d.Outline, v => { d.Outline = v; Edited(); }));
            // The outline's own colour row follows, with a black, white and dark-grey palette.
            Designer.Children.Add(SliderRow("Thickness", 1, 4, 1, () => d.OutlineThickness, v => d.OutlineThickness = v));
            Designer.Children.Add(ColorRow(() => d.OutlineColor, v => { d.OutlineColor = v; Edited(); }, new[] { "#000000", "#ffffff", "#333333" }));

            // Rotation
            Designer.Children.Add(Section("Rotation"));
            // Range 0 to 90 degrees; a four-armed cross looks the same every 90.
            Designer.Children.Add(SliderRow("Angle", 0, 90, 1, () => d.Rotation, v => d.Rotation = v, v => $"{v:0}°"));
            var quick = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            // Preset angles; each rebuilds the designer so the Angle slider and its label show the
            // new value.
            foreach (var (label, angle) in new[] { ("＋  Straight", 0.0), ("✕  Diagonal", 45.0) })
            {
                var b = new Button { Content = label, Style = (Style)FindResource("Small"), Margin = new Thickness(0, 0, 6, 0) };
                // Edited runs before BuildDesigner so the overlay and preview change first.
                b.Click += (_, _) => { d.Rotation = angle; Edited(); BuildDesigner(); };
                quick.Children.Add(b);
            }
            Designer.Children.Add(quick);
        }

        #endregion

        #region Controls

        /// <summary>
        /// Wrapping muted text used for the advice and the empty-profile message.
        /// </summary>
        private TextBlock Muted(string text) => new()
        {
            Text = text,
            Foreground = (Brush)FindResource("Muted"),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
        };

        /// <summary>A section heading, with an on/off switch when given one.</summary>
        private FrameworkElement Section(string title, Func<bool>? get = null, Action<bool>? set = null)
        {
            // The top gap is 0 only for the first element of Designer; this works because each
            // section is added to Designer as soon as it is made.
            var row = new DockPanel { Margin = new Thickness(0, Designer.Children.Count == 0 ? 0 : 18, 0, 8) };
            // A switch is added only when both get and set are given; otherwise the heading is
            // plain text.
            if (get != null && set != null)
            {
                var sw = new CheckBox { Style = (Style)FindResource("Switch"), IsChecked = get(), VerticalAlignment = VerticalAlignment.Center };
                // The setter gets the new checked state and is expected to call Edited itself, as
                // every caller in BuildDesigner does.
                sw.Click += (_, _) => set(sw.IsChecked == true);
                DockPanel.SetDock(sw, Dock.Right);
                row.Children.Add(sw);
            }
            row.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            return row;
        }

        /// <summary>A labelled slider with its live value beside it; the value snaps to whole steps.</summary>
        private FrameworkElement SliderRow(string label, double min, double max, double step, Func<double> get, Action<double> set, Func<double, string>? fmt = null)
        {
            // Default label is the whole number, e.g. 12.
            fmt ??= v => v.ToString("0");
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });

            var text = new TextBlock { Text = label, Foreground = (Brush)FindResource("Muted"), VerticalAlignment = VerticalAlignment.Center };
            var value = new TextBlock { Text = fmt(get()), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, FontFamily = new FontFamily("Consolas") };
            // With snapping on, values move in multiples of step from Minimum; the initial Value
            // is set before ValueChanged is attached, so building the row doesn't count as an
            // edit.
            var slider = new Slider { Minimum = min, Maximum = max, Value = get(), SmallChange = step, LargeChange = step * 5, TickFrequency = step, IsSnapToTickEnabled = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            // Rounding to two decimals drops floating noise from the steps, e.g.
            // 0.35000000000000003 becomes 0.35; the label is re-read through get so it shows what
            // was stored.
            slider.ValueChanged += (_, e) => { set(Math.Round(e.NewValue, 2)); value.Text = fmt(get()); Edited(false); };
            // The list thumbnail is refreshed once the drag ends or the slider loses focus after
            // keyboard changes.
            slider.PreviewMouseUp += (_, _) => RefreshSlots();
            slider.LostKeyboardFocus += (_, _) => RefreshSlots();

            // The label stays in column 0, the default.
            Grid.SetColumn(slider, 1);
            Grid.SetColumn(value, 2);
            grid.Children.Add(text);
            grid.Children.Add(slider);
            grid.Children.Add(value);
            return grid;
        }

        private FrameworkElement SwitchRow(string label, Func<bool> get, Action<bool> set)
        {
            // A labelled switch for a design flag; its initial state comes from get.
            var cb = new CheckBox
            {
                Style = (Style)FindResource("Switch"), IsChecked = get(),
                Content = new TextBlock { Text = label, Foreground = (Brush)FindResource("Muted") },
                Margin = new Thickness(0, 6, 0, 2),
            };
            // The setter stores the value; Edited then redraws and rebuilds the list.
            cb.Click += (_, _) => { set(cb.IsChecked == true); Edited(); };
            return cb;
        }

        /// <summary>
        /// A row of palette swatches, a hex box and a "More…" button.
        /// Swatches are the everyday crosshair colours; the picker takes over for anything else.
        /// </summary>
        private FrameworkElement ColorRow(Func<string> get, Action<string> set, string[]? swatches = null)
        {
            // Swatches first, then the hex box and the More… button, wrapping when the panel is
            // narrow.
            var panel = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            // MaxLength 7 fits '#' plus six hex digits.
            var hex = new TextBox { Text = get(), Width = 100, MaxLength = 7, Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center, FontFamily = new FontFamily("Consolas") };

            foreach (var c in swatches ?? Swatches)
            {
                // Matched case-insensitively against the current value once, at build time; that
                // is why every change below rebuilds the designer to move the ring.
                bool on = string.Equals(c, get(), StringComparison.OrdinalIgnoreCase);
                var sw = new Button
                {
                    Width = 26, Height = 26, Margin = new Thickness(0, 0, 6, 6), Cursor = Cursors.Hand, ToolTip = c,
                    Template = SwatchTemplate(Hex.ToColor(c), on),
                };
                // The set callback from BuildDesigner saves and redraws; the rebuild then updates
                // the highlighted swatch and the hex box.
                sw.Click += (_, _) => { set(c); BuildDesigner(); };
                panel.Children.Add(sw);
            }

            // Commits only when the trimmed text is a colour that differs from the stored one, and
            // stores it lowercased; anything else is left in the box but not applied.
            hex.LostKeyboardFocus += (_, _) =>
            {
                if (Hex.IsColor(hex.Text.Trim()) && !string.Equals(hex.Text.Trim(), get(), StringComparison.OrdinalIgnoreCase))
                {
                    set(hex.Text.Trim().ToLowerInvariant());
                    BuildDesigner();
                }
            };
            // Enter clears keyboard focus, which raises LostKeyboardFocus above and commits the
            // value.
            hex.KeyDown += (_, e) => { if (e.Key == Key.Enter) Keyboard.ClearFocus(); };
            panel.Children.Add(hex);

            var more = new Button { Content = "More…", Style = (Style)FindResource("Small"), Height = 28, VerticalAlignment = VerticalAlignment.Top };
            more.Click += (_, _) =>
            {
                // The dialog opens on the current colour.
                using var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true, Color = System.Drawing.ColorTranslator.FromHtml(get()) };
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    set($"#{dialog.Color.R:x2}{dialog.Color.G:x2}{dialog.Color.B:x2}");
                    BuildDesigner();
                }
            };
            panel.Children.Add(more);
            return panel;
        }

        /// <summary>A round colour button; the selected one gets a bright ring.</summary>
        private static ControlTemplate SwatchTemplate(Color c, bool selected)
        {
            // The template replaces the whole button look, so swatches have no default hover or
            // pressed chrome.
            var template = new ControlTemplate(typeof(Button));
            var face = new FrameworkElementFactory(typeof(Border));
            // A radius of 13 on a 26 × 26 button makes the face a circle.
            face.SetValue(Border.CornerRadiusProperty, new CornerRadius(13));
            face.SetValue(Border.BackgroundProperty, new SolidColorBrush(c));
            face.SetValue(Border.BorderThicknessProperty, new Thickness(selected ? 3 : 1));
            // Unselected swatches get a faint 1 px ring of white at alpha 80 out of 255.
            face.SetValue(Border.BorderBrushProperty, selected ? Brushes.White : new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)));
            template.VisualTree = face;
            return template;
        }

        #endregion

        #region Click handlers — header

        /// <summary>
        /// Passes the new state to the engine, then refreshes the header text and status.
        /// </summary>
        private void EnabledToggle_Click(object sender, RoutedEventArgs e)
        {
            engine.SetEnabled(EnabledToggle.IsChecked == true);
            RefreshHeader();
        }

        /// <summary>
        /// The list is rebuilt each time the popup opens so it reflects what is running now.
        /// </summary>
        private void ShowInButton_Click(object sender, RoutedEventArgs e)
        {
            BuildAppList();
            ShowInPopup.IsOpen = true;
        }

        private void RefreshApps_Click(object sender, RoutedEventArgs e) => BuildAppList();

        /// <summary>
        /// Targets are kept; BuildAppList shows them unticked in this mode, and ticking one later
        /// clears them first.
        /// </summary>
        private void AllAppsOption_Click(object sender, RoutedEventArgs e)
        {
            Cfg.ShowIn = "all";
            engine.Update();
            engine.SaveSoon();
            ShowInPopup.IsOpen = false;
            RefreshHeader();
            Toast("The crosshair now shows over every app.");
        }

        /// <summary>
        /// "All apps" plus everything running that has a window — ticking one switches the
        /// crosshair over just those apps. Targets that aren't running show too, so they can
        /// be unticked later.
        /// </summary>
        private void BuildAppList()
        {
            // The tick on "All apps" is shown unless the window is in selected mode with at least
            // one target.
            AllAppsTitle.Text = Cfg.ShowIn == "selected" && Cfg.Targets.Count > 0 ? "     All apps" : "✓  All apps";
            AppList.Children.Clear();

            var running = WindowList.TaskbarApps();
            // Each running app becomes a row of exe, friendly name, window title, icon and a
            // running flag.
            var rows = running.Select(a => (a.Exe, Name: WindowList.FriendlyName(a), Sub: a.Title, a.Icon, Running: true)).ToList();
            // Targets with no running match go to the top with their stored name; Insert(0) puts
            // them in reverse order of Targets.
            foreach (var t in Cfg.Targets.Where(t => running.All(r => r.Exe != t)))
                rows.Insert(0, (t, NameOf(t), "Not running right now", null, false));

            // Shown only when nothing is running and there are no stored targets.
            if (rows.Count == 0)
                AppList.Children.Add(new TextBlock { Text = "No apps open. Open your game, then press Refresh.", Foreground = (Brush)FindResource("Muted"), Margin = new Thickness(10), TextWrapping = TextWrapping.Wrap });

            foreach (var (exe, name, title, icon, isRunning) in rows)
            {
                // Apps without an icon get a plain rounded square of the same size, so names stay
                // aligned.
                var iconView = icon != null
                    ? (FrameworkElement)new Image { Source = icon, Width = 22, Height = 22, Margin = new Thickness(0, 0, 10, 0) }
                    : new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(5), Background = (Brush)FindResource("Panel3"), Margin = new Thickness(0, 0, 10, 0) };

                var panel = new StackPanel { Orientation = Orientation.Horizontal, Children =
                {
                    iconView,
                    new StackPanel {
                        Children =
                        {
                            new TextBlock { Text = name, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 250 },
                            new TextBlock { Text = isRunning ? title : exe, FontSize = 11, Foreground = (Brush)FindResource("Muted"), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 250 },
                        },
                    },
                }};
                // Ticked only in selected mode, so leftover targets from before "All apps" show
                // unticked.
                var cb = new CheckBox
                {
                    Style = (Style)FindResource("Tick"), Content = panel,
                    IsChecked = Cfg.ShowIn == "selected" && Cfg.Targets.Contains(exe),
                };
                cb.Click += (_, _) =>
                {
                    // Ticking while in all-apps mode first drops the old targets, so only this app
                    // is selected and earlier choices don't come back.
                    if (cb.IsChecked == true)
                    {
                        if (Cfg.ShowIn != "selected") Cfg.Targets.Clear();
                        if (!Cfg.Targets.Contains(exe)) Cfg.Targets.Add(exe);
                        // The friendly name is stored for NameOf, so the header can name the app
                        // even when it isn't running.
                        Cfg.TargetNames[exe] = name;
                        Cfg.ShowIn = "selected";
                    }
                    else
                    {
                        Cfg.Targets.Remove(exe);
                        // Unticking the last target falls back to all apps.
                        if (Cfg.Targets.Count == 0) Cfg.ShowIn = "all";
                    }
                    engine.Update();
                    engine.SaveSoon();
                    RefreshHeader();
                    // The popup stays open, so its "All apps" tick is updated in place here.
                    AllAppsTitle.Text = Cfg.ShowIn == "selected" ? "     All apps" : "✓  All apps";
                };
                AppList.Children.Add(cb);
            }
        }

        /// <summary>
        /// Owned by this window and modeless; it gets the engine and this window.
        /// </summary>
        private void Community_Click(object sender, RoutedEventArgs e) =>
            new CommunityWindow(engine, this) { Owner = this }.Show();

        #endregion

        #region Click handlers — profiles & crosshairs

        /// <summary>
        /// The menu is rebuilt on each open so the tick marks the current profile.
        /// </summary>
        private void ProfileButton_Click(object sender, RoutedEventArgs e)
        {
            ProfileList.Children.Clear();
            for (int i = 0; i < Cfg.Profiles.Count; i++)
            {
                int index = i;
                var b = new Button
                {
                    Style = (Style)FindResource("MenuBtn"),
                    Content = (i == Cfg.ActiveProfile ? "✓  " : "     ") + Cfg.Profiles[i].Name,
                };
                // A profile switch always starts at its first crosshair, then everything is
                // rebuilt.
                b.Click += (_, _) => { ProfilePopup.IsOpen = false; Cfg.ActiveProfile = index; Cfg.ActiveSlot = 0; engine.Redraw(); engine.SaveSoon(); Reload(); };
                ProfileList.Children.Add(b);
            }
            ProfilePopup.IsOpen = true;
        }

        /// <summary>
        /// The popup closes first so it isn't left open behind the dialog.
        /// </summary>
        private void NewProfile_Click(object sender, RoutedEventArgs e)
        {
            ProfilePopup.IsOpen = false;
            // A null answer means the dialog was cancelled.
            var name = InputDialog.Ask(this, "New profile", "Name", "My crosshairs");
            if (name == null) return;
            // Starts from the default profile and only renames it.
            var p = Storage.DefaultProfile();
            p.Name = name;
            engine.AddProfile(p);
            Reload();
        }

        /// <summary>
        /// The copy is named after the current profile with " copy" added.
        /// </summary>
        private void DuplicateProfile_Click(object sender, RoutedEventArgs e)
        {
            ProfilePopup.IsOpen = false;
            var copy = engine.Profile.Clone();
            copy.Name += " copy";
            engine.AddProfile(copy);
            Reload();
        }

        /// <summary>
        /// Only the name changes, so only the profile button is refreshed.
        /// </summary>
        private void RenameProfile_Click(object sender, RoutedEventArgs e)
        {
            ProfilePopup.IsOpen = false;
            var name = InputDialog.Ask(this, "Rename profile", "Name", engine.Profile.Name);
            if (name == null) return;
            engine.Profile.Name = name;
            engine.SaveSoon();
            RefreshProfileButton();
        }

        /// <summary>
        /// The last profile is never deleted; the user also has to confirm.
        /// </summary>
        private void DeleteProfile_Click(object sender, RoutedEventArgs e)
        {
            ProfilePopup.IsOpen = false;
            if (Cfg.Profiles.Count == 1) { Toast("You need at least one profile.", true); return; }
            if (MessageBox.Show(this, $"Delete the profile “{engine.Profile.Name}” and all its crosshairs?", "Delete profile", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Removes the active profile and falls back to the first profile and its first
            // crosshair.
            Cfg.Profiles.RemoveAt(Cfg.ActiveProfile);
            Cfg.ActiveProfile = 0;
            Cfg.ActiveSlot = 0;
            engine.Redraw();
            engine.SaveSoon();
            Reload();
        }

        /// <summary>
        /// Reading, parsing and adding happen inside one try, so any failure leaves the window as
        /// it was.
        /// </summary>
        private void Import_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "CALNELIA Crosshair profile (*.mkc)|*.mkc|All files|*.*", Title = "Import a crosshair profile" };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                var p = engine.AddProfile(ProfileFormat.Parse(File.ReadAllText(dlg.FileName)));
                Reload();
                Toast($"Imported “{p.Name}”.");
            }
            catch (Exception ex)
            {
                // Messages from InvalidDataException are shown as they are; any other error gets a
                // generic message.
                Toast(ex is InvalidDataException ? ex.Message : "That file couldn't be opened.", true);
            }
        }

        /// <summary>
        /// The suggested file name comes from SafeName, so profile names with path characters still
        /// make a valid name.
        /// </summary>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog { Filter = "CALNELIA Crosshair profile (*.mkc)|*.mkc", FileName = SafeName(engine.Profile.Name) + ".mkc", Title = "Export this profile" };
            if (dlg.ShowDialog(this) != true) return;
            try { File.WriteAllText(dlg.FileName, ProfileFormat.Serialize(engine.Profile)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Toast("That file couldn't be saved.", true); return; }
            Toast("Saved! Send the .mkc file to friends, or upload it to crosshair-share.example.");
        }

        /// <summary>
        /// Writes the profile to a fixed temp folder, opens the upload page in the browser and
        /// highlights the file in Explorer.
        /// </summary>
        private void Share_Click(object sender, RoutedEventArgs e)
        {
            // Stage the profile where the file box can find it, then open the upload page
            var dir = Path.Combine(Path.GetTempPath(), "CALNELIA Crosshair");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(dir);
            // A later share of a profile with the same name overwrites the earlier file.
            var path = Path.Combine(dir, SafeName(engine.Profile.Name) + ".mkc");
            File.WriteAllText(path, ProfileFormat.Serialize(engine.Profile));

            Open(Website.Site + "/crosshairs/upload");
            // /select opens the folder with the file highlighted; the path is quoted because it
            // can contain spaces.
            Process.Start("explorer.exe", "/select,\"" + path + "\"");
            Toast("Your profile file is highlighted in the folder that opened. Drag it onto the upload page (you need a free crosshair-share.example account).");
        }

        /// <summary>
        /// Every invalid file-name character becomes '_', e.g. "a/b" gives "a_b"; a name that is
        /// blank after trimming becomes "crosshair".
        /// </summary>
        private static string SafeName(string s)
        {
            foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Trim().Length == 0 ? "crosshair" : s.Trim();
        }

        /// <summary>
        /// Caps a profile at 15 crosshairs, with a message when full.
        /// </summary>
        private void NewSlot_Click(object sender, RoutedEventArgs e)
        {
            if (engine.Profile.Slots.Count >= 15) { Toast("A profile can hold 15 crosshairs.", true); return; }
            // Null when nothing is selected or the selected slot has no design, e.g. a picture;
            // the new slot then starts from a fresh Design.
            var src = Current?.Design;
            // Named from the new count, so the fourth crosshair is "Crosshair 4".
            engine.Profile.Slots.Add(new Slot { Name = $"Crosshair {engine.Profile.Slots.Count + 1}", Design = src?.Clone() ?? new Design() });
            SelectSlot(engine.Profile.Slots.Count - 1);
            // Focus and selection let the user type a name straight away, replacing the default
            // one.
            SlotName.Focus();
            SlotName.SelectAll();
        }

        /// <summary>
        /// Same 15 limit; nothing is added when the pick is cancelled or refused.
        /// </summary>
        private void PictureSlot_Click(object sender, RoutedEventArgs e)
        {
            if (engine.Profile.Slots.Count >= 15) { Toast("A profile can hold 15 crosshairs.", true); return; }
            var png = PickPicture();
            if (png == null) return;
            engine.Profile.Slots.Add(new Slot { Name = $"Picture {engine.Profile.Slots.Count + 1}", Kind = "image", Png = png });
            SelectSlot(engine.Profile.Slots.Count - 1);
        }

        /// <summary>Opens a picture, checking it's sane: a picture becomes a PNG of at most 200×200 px.</summary>
        private string? PickPicture()
        {
            // The dialog lists .jpeg as well as .jpg, though the label shows only the latter.
            var dlg = new OpenFileDialog { Filter = "Pictures (*.png;*.jpg;*.gif;*.bmp)|*.png;*.jpg;*.jpeg;*.gif;*.bmp", Title = "Choose a picture (PNG with a see-through background works best)" };
            if (dlg.ShowDialog(this) != true) return null;
            try
            {
                // Converted to PNG first, so the 409600-byte limit (400 × 1024) applies to the
                // converted bytes, not the original file.
                var png = ProfileFormat.PictureToPng(dlg.FileName);
                if (png.Length > 409600)
                {
                    Toast("That picture is too detailed to share. Try a smaller or simpler one.", true);
                    return null;
                }
                return png;
            }
            catch { Toast("That picture couldn't be opened.", true); return null; }
        }

        /// <summary>
        /// A profile keeps at least one crosshair; deletion needs confirmation.
        /// </summary>
        private void DeleteSlot_Click(object sender, RoutedEventArgs e)
        {
            var p = engine.Profile;
            if (p.Slots.Count <= 1) { Toast("A profile needs at least one crosshair.", true); return; }
            if (MessageBox.Show(this, $"Delete “{Current!.Name}”?", "Delete crosshair", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Removes the selected slot, then selects the one before it, or index 0 when the first
            // was deleted: deleting 3 selects 2, deleting 0 selects the new 0.
            p.Slots.RemoveAt(Cfg.ActiveSlot);
            SelectSlot(Math.Max(0, Cfg.ActiveSlot - 1));
        }

        /// <summary>
        /// Ignored while RefreshEditor fills the box, and when nothing is selected.
        /// </summary>
        private void SlotName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (loading || Current == null) return;
            // A blank or whitespace name is stored as "Crosshair"; other names are stored trimmed.
            Current.Name = SlotName.Text.Trim().Length == 0 ? "Crosshair" : SlotName.Text.Trim();
            // The list row is found through RefreshSlots' layout: button, DockPanel, third child,
            // first TextBlock. If that pattern doesn't match, the label updates at the next
            // rebuild.
            engine.SaveSoon();
            // Update the list label in place, so the text box keeps its focus
            if (SlotList.Children.Count > Cfg.ActiveSlot && SlotList.Children[Cfg.ActiveSlot] is Button b
                && b.Content is DockPanel dp && dp.Children[2] is StackPanel sp && sp.Children[0] is TextBlock label)
                label.Text = Current.Name;
        }

        /// <summary>
        /// 1 goes to 3, 3 to 6 and any other value back to 1.
        /// </summary>
        private void Zoom_Click(object sender, RoutedEventArgs e)
        {
            zoom = zoom switch { 1 => 3, 3 => 6, _ => 1 };
            ZoomButton.Content = zoom == 1 ? "Real size" : $"Zoom: {zoom}×";
            RefreshPreview();
        }

        /// <summary>Captures the next key (Esc for none) and puts it on the selected crosshair.</summary>
        private void KeyButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when no crosshair is selected.
            if (Current == null) return;
            // Captured so the key goes to the crosshair selected at click time, even if the
            // selection changes before a key is pressed.
            var slot = Current;
            KeyText.Text = "Press a key…  (Esc = no key)";
            // The engine calls this with the next key's name; Dispatcher.Invoke runs it on the UI
            // thread, and clearing CaptureKey first means only one key is taken.
            engine.CaptureKey = name => Dispatcher.Invoke(() =>
            {
                engine.CaptureKey = null;
                // Esc removes the hotkey; the toggle key is refused with a message and the slot's
                // key stays as it was.
                if (name == "esc") { slot.Key = null; }
                else if (Keys.Matches(Cfg.ToggleKey, name)) { Toast($"{Keys.Display(name)} already turns the crosshair on and off.", true); }
                else
                {
                    // A key works for one crosshair at a time
                    foreach (var other in engine.Profile.Slots.Where(o => !ReferenceEquals(o, slot) && Keys.Matches(o.Key, name)))
                    {
                        // Any other crosshair in this profile with the same key loses it, with one
                        // message per crosshair.
                        other.Key = null;
                        Toast($"{Keys.Display(name)} moved here from “{other.Name}”.");
                    }
                    slot.Key = name;
                }
                // Saved and redrawn in every branch, including the refused one, which restores the
                // normal hotkey text.
                engine.SaveSoon();
                RefreshSlots();
                RefreshEditor();
            });
        }

        /// <summary>
        /// The toggle key is captured the same way, one key, on the UI thread.
        /// </summary>
        private void ToggleKey_Click(object sender, RoutedEventArgs e)
        {
            ToggleKeyButton.Content = "Press a key…";
            engine.CaptureKey = name => Dispatcher.Invoke(() =>
            {
                // Esc clears the toggle key; a key already used by a crosshair in this profile is
                // refused and the old toggle key stays.
                engine.CaptureKey = null;
                if (name == "esc") Cfg.ToggleKey = null;
                else if (engine.Profile.Slots.Any(s => Keys.Matches(s.Key, name))) { Toast($"{Keys.Display(name)} is already a crosshair hotkey. Pick another key.", true); }
                else Cfg.ToggleKey = name;
                // RefreshSettings replaces the "Press a key…" text with the current toggle key in
                // every branch.
                engine.SaveSoon();
                RefreshSettings();
                RefreshHeader();
            });
        }

        /// <summary>Nudges the shared position a pixel, or 10 with Shift, in the direction of its Tag.</summary>
        private void Nudge_Click(object sender, RoutedEventArgs e)
        {
            // The Tag holds "dx,dy", e.g. "-1,0" for left.
            var parts = ((string)((Button)sender).Tag).Split(',');
            var step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10 : 1;
            // Each axis stays within ±2000: OffsetX 1995 nudged right with Shift gives 2005,
            // clamped to 2000.
            Cfg.OffsetX = Math.Clamp(Cfg.OffsetX + int.Parse(parts[0]) * step, -2000, 2000);
            Cfg.OffsetY = Math.Clamp(Cfg.OffsetY + int.Parse(parts[1]) * step, -2000, 2000);
            // Update rather than Redraw: the position changes, not the crosshair image.
            engine.Update();
            engine.SaveSoon();
            RefreshSettings();
        }

        /// <summary>
        /// Moves the crosshair back to the centre.
        /// </summary>
        private void ResetPosition_Click(object sender, RoutedEventArgs e)
        {
            Cfg.OffsetX = Cfg.OffsetY = 0;
            engine.Update();
            engine.SaveSoon();
            RefreshSettings();
        }

        /// <summary>
        /// The setting is stored, applied through Integration.SetStartWithWindows and then saved.
        /// </summary>
        private void StartWithWindows_Click(object sender, RoutedEventArgs e)
        {
            if (loading) return;
            Cfg.StartWithWindows = StartWithWindows.IsChecked == true;
            Integration.SetStartWithWindows(Cfg.StartWithWindows);
            engine.SaveSoon();
        }

        /// <summary>
        /// Only stored and saved; nothing else is applied here.
        /// </summary>
        private void StartHidden_Click(object sender, RoutedEventArgs e)
        {
            if (loading) return;
            Cfg.StartHidden = StartHidden.IsChecked == true;
            engine.SaveSoon();
        }

        /// <summary>
        /// Opens the site's home page.
        /// </summary>
        private void SiteLink_Click(object sender, RoutedEventArgs e) => Open(Website.Site);

        #endregion

        /// <summary>Opens a web page in the browser.</summary>
        internal static void Open(string url)
        {
            // Any failure to start the browser is swallowed, so the click simply does nothing.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        /// <summary>A quiet little note at the bottom; it fades on its own.</summary>
        public void Toast(string message, bool bad = false)
        {
            // The "Bad" brush marks error messages; others use the normal text brush.
            ToastText.Text = message;
            ToastText.Foreground = (Brush)FindResource(bad ? "Bad" : "Text");
            // Removing any running fade first lets the Opacity of 1 below take effect.
            ToastBox.BeginAnimation(OpacityProperty, null);
            ToastBox.Opacity = 1;
            ToastBox.Visibility = Visibility.Visible;
            // Stop then Start restarts the countdown, so a new message gets the full 4.5 seconds.
            toastTimer.Stop();
            toastTimer.Start();
        }

        private void FadeToast()
        {
            // Fades from the current opacity to 0 over 400 ms; once it completes the box is
            // collapsed so it takes no space.
            var fade = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(400));
            fade.Completed += (_, _) => ToastBox.Visibility = Visibility.Collapsed;
            ToastBox.BeginAnimation(OpacityProperty, fade);
        }
    }
}
