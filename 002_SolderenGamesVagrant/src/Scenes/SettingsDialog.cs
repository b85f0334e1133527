/*
 * Builds a settings dialog in code: a General tab with graphics, character and lighting choices,
 * an optional block of game options, and master volume, plus a Controls tab for remapping fifteen
 * PlayStation-style actions. Most choices take effect as soon as they change; character and
 * lighting choices are saved at once. Open shows the dialog: it rebuilds the game options from the
 * given field, syncs every control to the current state and focuses the fullscreen control. Hiding
 * the dialog saves display and audio preferences and refreshes character quality.
 */
using Godot;
using System;
using CalnoDex.Controls;
using CalnoDex.Display;
using Solderen.Games.Vagrant.Runtime;
using Field = Solderen.Games.Vagrant.Scenes.Field;

namespace Solderen.Games.Vagrant.Scenes;

/// <summary>Window settings and the controller keys; the changes are saved
/// when the dialog closes.
/// </summary>
public sealed partial class SettingsDialog : AcceptDialog
{
    private AudioSettings _audio = null!;
    private DisplaySettings _display = null!;
    private HSlider _volume = null!;
    private OptionButton _characters = null!;
    private OptionButton _lighting = null!;
    private GraphicsSettings _graphics = null!;
    private TabContainer _tabs = null!;
    private VBoxContainer _game = null!;

    public HSlider Volume => _volume;

    public override void _Ready()
    {
        // Both settings objects are fetched by absolute path from the scene root, so they must
        // already exist there before this dialog is ready.
        _audio = GetNode<AudioSettings>("/root/AudioSettings");
        _display = GetNode<DisplaySettings>("/root/DisplaySettings");
        Title = "Settings";
        OkButtonText = "Close";
        Exclusive = true;
        _tabs = new TabContainer { Name = "Tabs", CustomMinimumSize = new Vector2(780, 560) };
        AddChild(_tabs);
        var general = new ScrollContainer { Name = "General", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _tabs.AddChild(general);
        var options = new VBoxContainer { Name = "Options", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        options.AddThemeConstantOverride("separation", 10);
        general.AddChild(options);
        options.AddChild(new Label { Text = "Display and graphics" });
        _graphics = ResourceLoader.Load<PackedScene>("res://addons/calnodex/runtime/display/graphics_settings.tscn")
            .Instantiate<GraphicsSettings>();
        // The name "Graphics" is part of the path Open uses to focus its Fullscreen control;
        // renaming this node or the Tabs, General or Options nodes breaks that lookup.
        _graphics.Name = "Graphics"; _graphics.OriginalFrameRate = 60; options.AddChild(_graphics);
        options.AddChild(new Label { Text = "Fullscreen uses the display's native resolution. The fields widen to fill the window; movies and pictures keep their 4:3.", AutowrapMode = TextServer.AutowrapMode.WordSmart });
        options.AddChild(new Label { Text = "Characters" });
        _characters = new OptionButton { Name = "Characters" };
        _characters.AddItem("Original"); _characters.AddItem("Enhanced");
        // Item 1 is Enhanced and item 0 Original, so the index maps straight to the flag; save:
        // true persists the choice immediately.
        _characters.ItemSelected += v => CharacterQuality.Choose(v == 1, save: true);
        options.AddChild(_characters);
        options.AddChild(new Label { Text = "Enhanced scales the characters' textures up with a pixel-art scaler and draws them smooth, rounds their heads and shades them softly: faces, hair and armour read as lines rather than blocks. Original shows them as on the PlayStation. A render scale above 100% sharpens their outlines further.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart });
        options.AddChild(new Label { Text = "Lighting" });
        _lighting = new OptionButton { Name = "Lighting" };
        _lighting.AddItem("Original"); _lighting.AddItem("Enhanced");
        _lighting.ItemSelected += v => FieldLighting.Choose(v == 1, save: true);
        options.AddChild(_lighting);
        options.AddChild(new Label { Text = "Enhanced makes bright things bloom (torches, burning windows, spells), draws fire and magic brighter (brighter still on an HDR display) and lets them light the characters near them when characters are Enhanced. Original lights the fields as on the PlayStation.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart });
        // The game's own settings, listed above the audio, when the field carries
        // its "options_menu": filled on Open.
        _game = new VBoxContainer { Name = "Game", Visible = false };
        _game.AddThemeConstantOverride("separation", 10);
        options.AddChild(_game);
        options.AddChild(new Label { Text = "Master volume" });
        // The slider runs 0 to 100 in whole steps over a volume of 0 to 1, so a volume of 0.75
        // shows as 75.
        _volume = new HSlider { MinValue = 0, MaxValue = 100, Step = 1,
            Value = _audio.Volume * 100, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        // A slider value of 40 sets the volume to 0.4.
        _volume.ValueChanged += value => _audio.Volume = (float)value / 100;
        options.AddChild(_volume);
        options.AddChild(new Label { Text = "Sound (Stereo/Mono) and Vibration are on the title menu, as on the original.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart });
        var controls = new ScrollContainer
        {
            Name = "Controls",
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        _tabs.AddChild(controls);
        controls.AddChild(new ControlsSettings
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Name = "Controls",
            Actions = ["ps_up", "ps_down", "ps_left", "ps_right", "ps_circle", "ps_cross",
                "ps_triangle", "ps_square", "ps_l1", "ps_r1", "ps_l2", "ps_r2", "ps_r3",
                "ps_start", "ps_select"],
            Labels = ["Up", "Down", "Left", "Right", "○ Circle", "× Cross", "△ Triangle", "□ Square",
                "L1", "R1", "L2", "R2", "R3", "Start", "Select"],
        });
        // This event fires on both showing and hiding; only hiding saves and refreshes.
        VisibilityChanged += () =>
        {
            if (Visible) return;
            _display.SavePreferences();
            _audio.SavePreferences();
            CharacterQuality.Refresh();
        };
    }

    public void Open(Field.FieldView? field = null)
    {
        // Removing each child before freeing it takes it out of the container at once, rather than
        // leaving it listed until the deferred free runs.
        foreach (Node child in _game.GetChildren()) { _game.RemoveChild(child); child.QueueFree(); }
        // Shown only when a field is given and its content has an options_menu entry.
        _game.Visible = field != null && field.Content.Has("options_menu");
        if (_game.Visible) ShowOptions(field!);
        // The no-signal setter keeps this sync from writing the same value back into the audio
        // settings.
        _volume.SetValueNoSignal(_audio.Volume * 100);
        _characters.Selected = CharacterQuality.Enhanced ? 1 : 0;
        _lighting.Selected = FieldLighting.Enhanced ? 1 : 0;
        _graphics.Refresh();
        PopupCentered();
        // Resets to the General tab each time, after the popup, so the focus target below is on
        // the visible tab.
        _tabs.CurrentTab = 0;
        GetNode<Control>("Tabs/General/Options/Graphics/Fullscreen").GrabFocus();
    }

    /// <summary>The bit, the option's name word, and the first choice.</summary>
    private static readonly (uint Bit, int NameIndex, int Choices)[] GameOptions =
    {
        (64u, 4, 30),
        (128u, 6, 34),
    };

    private void ShowOptions(Field.FieldView field)
    {
        var strings = field.Content.Data("options_menu")["strings"].AsGodotArray();
        foreach (var (bit, nameIndex, choices) in GameOptions)
        {
            _game.AddChild(new Label
            {
                Text = Field.SystemBox.Entry(strings, nameIndex),
            });
            _game.AddChild(new Label
            {
                Text = Field.SystemBox.Entry(strings, nameIndex + 1),
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
            });
            // Spaces in the option's name become underscores to form the node name.
            var switcher = new OptionButton { Name = Field.SystemBox.Entry(strings, nameIndex).Replace(' ', '_') };
            switcher.AddItem(Field.SystemBox.Entry(strings, choices));
            switcher.AddItem(Field.SystemBox.Entry(strings, choices + 2));
            var help = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
            // A set bit selects item 0, the first choice; a clear bit selects item 1.
            switcher.Selected = (field.Options & bit) == 0 ? 1 : 0;
            void Show(long index)
            {
                // Choosing item 0 sets the bit and item 1 clears it. For bit 64 with Options 0,
                // choosing 0 gives Options 64 and help entry 31; choosing 1 clears the bit and
                // shows entry 33.
                field.Options = index == 0 ? field.Options | bit : field.Options & ~bit;
                help.Text = Field.SystemBox.Entry(strings, choices + 1 + 2 * (int)index);
            }
            // Runs once up front so the help label matches the current choice; this rewrites
            // Options to the value it already holds.
            Show(switcher.Selected);
            switcher.ItemSelected += Show;
            _game.AddChild(switcher);
            _game.AddChild(help);
        }
    }
}
