/*
 * Draws manual pictures and ruled lines over the field menu's text while a manual topic is open,
 * and turns a topic's opening sentence into a title. ShowPictures frees the previous overlay
 * nodes, applies a font variation with adjusted word spacing, then reads the topic's "pictures"
 * and "rules" from content data and adds a TextureRect or Line2D for each one inside the scrolled
 * window. Positions use a grid of thirteen units per text line, and textures are cached by image
 * name across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using CalnoDex.Combat;
using Label = Godot.Label;
using CalnoDex;
using GodotArray = Godot.Collections.Array;
using GodotDictionary = Godot.Collections.Dictionary;

namespace Solderen.Games.Vagrant.Scenes.Field;

public sealed partial class FieldMenu : PanelContainer
{
    private void ShowPictures()
    {
        // Each call rebuilds the overlay, so nodes left from an earlier scroll position or topic
        // are freed first.
        foreach (CanvasItem node in _pictures) node.QueueFree();
        _pictures.Clear();
        // The overlay appears only when page 9 is shown with a topic chosen and the menu visible;
        // otherwise any font override is removed and nothing is added.
        bool manual = _page == 9 && _topic >= 0 && Visible;
        if (manual && _manualFont == null)
        {
            Font baseFont = _text.GetThemeFont("font");
            // The width of one space at the current font size, used to turn the target space width
            // into extra spacing.
            float spacing = baseFont.GetStringSize(" ", HorizontalAlignment.Left,
                -1, _text.GetThemeFontSize("font_size"),
                TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
                TextServer.Direction.Auto,
                TextServer.Orientation.Horizontal).X;
            _manualFont = new FontVariation { BaseFont = baseFont };
            // Makes a space 6 units wide where a line is 13: with line height 26 a space should be
            // 12 pixels, so a 7-pixel space gets 5 extra.
            _manualFont.SetSpacing(TextServer.SpacingType.Space,
                (int)Math.Round(6 * _text.GetLineHeight() / 13f - spacing));
        }
        if (manual) _text.AddThemeFontOverride("font", _manualFont);
        else if (_manualFont != null) _text.RemoveThemeFontOverride("font");
        if (!manual) return;
        GodotArray topics = _view.Content.Data("manual")["topics"].AsGodotArray();
        GodotDictionary topic = topics[_topic].AsGodotDictionary();
        float line = _text.GetLineHeight();
        float down = line / 13f;
        // One unit is a thirteenth of the line height, and units are square.
        float across = down;
        float top = _scroll * 13;
        Vector2 Place(int x, int y) { return new Vector2(x * across, (y - top) * down); }
        // In units: scroll 2 with ManualLines 10 shows units 26 up to 156.
        float bottom = (_scroll + ManualLines) * 13;
        foreach (Variant value in topic.GetValueOrDefault("pictures", new GodotArray()).AsGodotArray())
        {
            GodotDictionary picture = value.AsGodotDictionary();
            int y = picture["y"].AsInt32();
            int height = picture["height"].AsInt32();
            // Only pictures wholly outside the band are skipped; partly visible ones keep their
            // full size.
            if (y + height <= top || y >= bottom) continue;
            string name = picture["image"].AsString();
            // Loads each image once and reuses it on later rebuilds.
            if (!_pictureTextures.TryGetValue(name, out Texture2D texture))
                _pictureTextures[name] = texture = _view.Content.ScreenTexture(name);
            var rect = new TextureRect
            {
                Texture = texture,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.Scale,
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            };
            rect.Position = Place(picture["x"].AsInt32(), y);
            rect.Size = new Vector2(picture["width"].AsInt32() * across, height * down);
            _text.AddChild(rect);
            _pictures.Add(rect);
        }
        foreach (Variant value in topic.GetValueOrDefault("rules", new GodotArray())
                                       .AsGodotArray())
        {
            GodotDictionary rule = value.AsGodotDictionary();
            GodotArray from = rule["from"].AsGodotArray();
            GodotArray to = rule["to"].AsGodotArray();
            int top2 = from[1].AsInt32(), bottom2 = to[1].AsInt32();
            // A rule is skipped only when both ends lie on one side of the window, so a line
            // crossing it is still drawn.
            if (Math.Max(top2, bottom2) < top) continue;
            if (Math.Min(top2, bottom2) >= bottom) continue;
            GodotArray colour = rule["colour"].AsGodotArray();
            var line2 = new Line2D
            {
                Width = Math.Max(1f, down),
                DefaultColor = Color.Color8((byte)colour[0].AsInt32(), (byte)colour[1].AsInt32(),
                                            (byte)colour[2].AsInt32()),
            };
            line2.AddPoint(Place(from[0].AsInt32(), from[1].AsInt32()));
            line2.AddPoint(Place(to[0].AsInt32(), to[1].AsInt32()));
            _text.AddChild(line2);
            _pictures.Add(line2);
        }
    }

    private static string TopicName(string sentence)
    {
        // For example "This section explains combat." becomes "Combat"; an empty result is
        // returned as is, so no index is read.
        foreach (string prefix in new[] { "This section explains ", "This section reviews " })
            if (sentence.StartsWith(prefix, StringComparison.Ordinal))
                sentence = sentence[prefix.Length..];
        sentence = sentence.TrimEnd('.');
        return sentence.Length == 0 ? sentence : char.ToUpperInvariant(sentence[0]) + sentence[1..];
    }

}
