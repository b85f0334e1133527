using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using CalnoDex.Display;

namespace CalnoDex.World;

public partial class FieldScene
{
    /// <summary>Set blendshape weights without changing the model.</summary>
    public Error PrepareActorDeformation(string actorId, int channels)
    {
        if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
        // Accepts 1 to 1024 channels inclusive.
        if (channels < 1 || channels > 1024) return Error.InvalidParameter;
        // A channel count is fixed at first prepare. A smaller request succeeds; a larger one
        // fails.
        if (_actorDeformations.TryGetValue(actorId, out var prepared))
            return prepared.Channels >= channels ? Error.Ok : Error.InvalidParameter;
        var state = new ActorDeformationState(channels);
        // Only the first posed MeshInstance3D view of the actor is bound; with none, the state
        // stays unbound.
        foreach (var (id, view, _, posed) in _modelViews)
            if (id == actorId && posed && view is MeshInstance3D mesh) { state.Bind(mesh); break; }
        _actorDeformations.Add(actorId, state);
        return Error.Ok;
    }
    public Error SetActorDeformation(string actorId, int channel, float weight) =>
        !_actorDeformations.TryGetValue(actorId, out var state)
            ? Error.Unconfigured : state.Set(channel, weight);
    /// <summary>The effect applied to every posed model.</summary>
    public ModelDepthCue? DepthCue { get; private set; }
    /// <summary>How many model surfaces are currently being effected. Diagnostic.</summary>
    public int DepthCuedSurfaces => _depthCueBindings.Count;
    /// <summary>Present the <paramref name="cue"/> on every posed model surface whose material is marked, or
    /// remove it.</summary>
    public Error SetModelDepthCue(ModelDepthCue? cue)
    {
        // An invalid cue is refused before DepthCue is stored, so the current cue stays in place.
        if (cue.HasValue && !cue.Value.IsValid) return Error.InvalidParameter;
        DepthCue = cue;
        if (cue is null) ReleaseDepthCue();
        else PresentDepthCue();
        return Error.Ok;
    }
    /// <summary>Mark a material, and every pass stacked below it, as eligible for the field's effect.</summary>
    private void MarkDepthCued(StandardMaterial3D material)
    {
        // The walk stops at the first pass that is not a StandardMaterial3D.
        for (StandardMaterial3D m = material; m != null; m = m.NextPass as StandardMaterial3D)
            _depthCueMaterials.Add(m);
    }
    /// <summary>A copy of an eligible material is eligible too.</summary>
    private void InheritDepthCue(Material[] sources, StandardMaterial3D[] copies)
    {
        // Pairs are matched by index, up to the shorter array.
        for (int i = 0; i < copies.Length && i < sources.Length; i++)
            if (sources[i] is StandardMaterial3D source && _depthCueMaterials.Contains(source))
                _depthCueMaterials.Add(copies[i]);
    }
    /// <summary>Put the recorded override back, or only for the instances of <paramref name="view"/> when one is
    /// named; a view that no longer holds the cue keeps what it has, and the stale binding is simply dropped.</summary>
    private void ReleaseDepthCue(MeshInstance3D view = null)
    {
        List<(MeshInstance3D Mesh, int Surface)> released = null;
        // Keys are collected and removed after the loop, because removing from a dictionary while
        // enumerating it throws.
        foreach (var ((m, s), b) in _depthCueBindings)
        {
            if (view != null && m != view) continue;
            // The saved override is restored only while the view still shows our cue on the same
            // mesh resource. In every other case the binding is just forgotten.
            if (GodotObject.IsInstanceValid(m) && m.Mesh == b.Mesh
                && s < m.GetSurfaceOverrideMaterialCount() && m.GetSurfaceOverrideMaterial(s) == b.Cue)
                m.SetSurfaceOverrideMaterial(s, b.Override);
            (released ??= []).Add((m, s));
        }
        if (released != null) foreach (var key in released) _depthCueBindings.Remove(key);
    }
    /// <summary>Shader variant a material needs: blend, cull, depth draw, filter and alpha mode, so the cache's
    /// count is bounded.</summary>
    private static string DepthCueVariant(StandardMaterial3D material) =>
        $"{(material.Transparency != BaseMaterial3D.TransparencyEnum.Alpha ? "mix" : material.BlendMode switch
        {
            BaseMaterial3D.BlendModeEnum.Add => "add",
            BaseMaterial3D.BlendModeEnum.Sub => "sub",
            BaseMaterial3D.BlendModeEnum.Mul => "mul",
            _ => "mix"
        })},{(material.CullMode == BaseMaterial3D.CullModeEnum.Back ? "back" : material.CullMode switch
        {
            BaseMaterial3D.CullModeEnum.Front => "front", _ => "disabled"
        })},{(material.DepthDrawMode == BaseMaterial3D.DepthDrawModeEnum.Always ? "always"
        : material.DepthDrawMode == BaseMaterial3D.DepthDrawModeEnum.Disabled ? "never" : "opaque")},{
        (material.TextureFilter is BaseMaterial3D.TextureFilterEnum.Linear or BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps
         or BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic ? "linear" : "nearest")},{
        (material.Transparency == BaseMaterial3D.TransparencyEnum.AlphaScissor ? "scissor"
         : material.Transparency == BaseMaterial3D.TransparencyEnum.Alpha ? "alpha" : "opaque")}";
    /// <summary>Compiled body for one variant, cached by it: the texel is modulated by the cue colour in 15-bit
    /// precision and decoded to linear only where the output is linear.</summary>
    private Shader DepthCueShader(string variant)
    {
        if (_depthCueShaders.TryGetValue(variant, out var cached)) return cached;
        // The fields are read by position (blend, cull, depth draw, filter, alpha mode), so
        // reordering the variant string in DepthCueVariant breaks every shader built here.
        string[] f = variant.Split(',');
        string scissor = f[4] == "scissor" ? "ALPHA_SCISSOR_THRESHOLD=alpha_scissor_threshold;" : "";
        // Opaque variants never write ALPHA, because writing it in a spatial shader moves the
        // material into the transparent pipeline.
        string passAlpha = f[4] == "opaque" ? "" : "ALPHA=texel.a*albedo.a;";
        // With a white texel (texel5 31) and a cue colour of 0.5 (64), floor(31*64/128) is 15,
        // shown as 120/255. A cue colour of 1.0 (128) gives 31, shown as 248/255. p is bias plus
        // scale over depth, clamped to 0..1. For example, bias 0, scale 2 and depth 4 give p 0.5,
        // halfway from cue_near to cue_far.
        var shader = new Shader(){ Code = WithOrdering($@"shader_type spatial;
render_mode unshaded,fog_disabled,blend_{f[0]},cull_{f[1]},depth_draw_{f[2]};
uniform sampler2D albedo_texture:filter_{f[3]},repeat_disable;
uniform vec4 albedo:source_color=vec4(1.0);
uniform vec3 uv1_offset=vec3(0.0);
uniform vec3 uv1_scale=vec3(1.0);
uniform float alpha_scissor_threshold=0.5;
uniform vec3 cue_near=vec3(1.0);
uniform vec3 cue_far=vec3(1.0);
uniform float cue_bias=0.0;
uniform float cue_scale=0.0;
varying float view_depth;
void vertex(){{UV=UV*uv1_scale.xy+uv1_offset.xy;view_depth=-(MODELVIEW_MATRIX*vec4(VERTEX,1.0)).z;}}
// The texel as stored (display values: the sampler has no colour hint, so neither renderer converts it), modulated as
// a 15-bit GPU does (5-bit texel times the 8-bit colour over 128, at most 31, shown as the value shifted left 3);
// decoded to linear only where the output is linear (OUTPUT_IS_SRGB false: Forward+ and Mobile).
void fragment(){{
    vec4 texel=texture(albedo_texture,UV);
    vec3 shown=clamp(texel.rgb,0.0,1.0);
    float p=clamp(cue_bias+cue_scale/max(view_depth,1e-6),0.0,1.0);
    vec3 texel5=floor(shown*31.0+0.5),colour=floor(mix(cue_near,cue_far,p)*128.0+0.5);
    vec3 cued=min(floor(texel5*colour/128.0),31.0)*8.0/255.0;
    vec3 decoded=OUTPUT_IS_SRGB?cued:mix(cued/12.92,pow((cued+0.055)/1.055,vec3(2.4)),step(vec3(0.04045),cued));
    // Display space: the cued value times the albedo colour as stored (display values throughout).
    ALBEDO=OUTPUT_IS_SRGB?solderen_shown(decoded*albedo.rgb):solderen_display_space?cued*solderen_in(albedo.rgb):decoded*albedo.rgb;{passAlpha}{scissor}
}}") };
        _depthCueShaders[variant] = shader;
        return shader;
    }
    /// <summary>Apply the <see cref="DepthCue"/> to every marked surface of every posed model view: each one gets
    /// a cued material compiled for its material's variant, and the parameters are refreshed every call.</summary>
    private void PresentDepthCue()
    {
        if (DepthCue is not { } cue) { if (_depthCueBindings.Count != 0) ReleaseDepthCue(); return; }
        // With nothing marked there is nothing to bind. Existing bindings, stale ones included,
        // are left as they are.
        if (_depthCueMaterials.Count == 0) return;
        // Drop the bindings of freed views.
        List<(MeshInstance3D, int)> released = null;
        foreach (var bound in _depthCueBindings.Keys)
            if (!GodotObject.IsInstanceValid(bound.Item1)) (released ??= []).Add(bound);
        if (released != null) foreach (var key in released) _depthCueBindings.Remove(key);
        Color near = cue.Near, far = cue.Far;
        // Only RGB goes to the shader; the cue colours' alpha is ignored.
        Vector3 cueNear = new(near.R, near.G, near.B), cueFar = new(far.R, far.G, far.B);
        foreach (var (_, view, _, posed) in _modelViews)
        {
            if (!posed || view is not MeshInstance3D mesh || !GodotObject.IsInstanceValid(mesh) || mesh.Mesh is not { } meshRes) continue;
            int surfaces = meshRes.GetSurfaceCount();
            for (int surface = 0; surface < surfaces; surface++)
            {
                var key = (mesh, surface);
                var supported = _depthCueBindings.TryGetValue(key, out var existing);
                // A changed mesh resource, or an override that is no longer our cue, makes the
                // binding stale. It is dropped without restoring anything and rebound below from
                // the surface's current material.
                if (supported && (existing.Mesh != meshRes || mesh.GetSurfaceOverrideMaterial(surface) != existing.Cue))
                {
                    _depthCueBindings.Remove(key);
                    existing = null;
                }
                if (existing == null)
                {
                    // The surface's effective material: the override (or the ordering's source for it), else the
                    // mesh's; only a marked material takes the cue.
                    Material effective = mesh.GetSurfaceOverrideMaterial(surface), overridePresent = effective;
                    if (OrderedSource(mesh, surface, effective, out var orderedSource, out var orderedOverride))
                    {
                        effective = orderedSource;
                        overridePresent = orderedOverride;
                    }
                    var source = (effective ?? meshRes.SurfaceGetMaterial(surface)) as StandardMaterial3D;
                    // An unmarked surface stays unbound and is checked again on every call.
                    if (source is null || !_depthCueMaterials.Contains(source)) continue;
                    // The empty variant never matches, so the first pass below always assigns a
                    // shader.
                    existing = new DepthCueBinding { Source = source, Override = overridePresent, Mesh = meshRes,
                        Variant = "", Cue = new ShaderMaterial() };
                    // A view outside the ordering gets the rule parameter zeroed.
                    if (!_orderedViews.Contains(mesh)) mesh.SetInstanceShaderParameter(OrderRuleParameter, 0.0f);
                    _depthCueBindings[key] = existing;
                    // The previous override is recorded before it is replaced, so ReleaseDepthCue
                    // can put it back.
                    mesh.SetSurfaceOverrideMaterial(surface, existing.Cue);
                }
                var material = existing.Source;
                string variant = DepthCueVariant(material);
                // The shader and RenderPriority are reassigned only when the variant changes. A
                // priority edit on its own is not picked up.
                if (variant != existing.Variant)
                {
                    existing.Cue.Shader = DepthCueShader(variant);
                    existing.Variant = variant;
                    existing.Cue.RenderPriority = material.RenderPriority;
                }
                var cued = existing.Cue;
                // Material parameters are copied on every call, so texture and colour edits on the
                // source appear at the next present.
                cued.SetShaderParameter("albedo_texture", material.AlbedoTexture);
                cued.SetShaderParameter("albedo", material.AlbedoColor);
                cued.SetShaderParameter("uv1_offset", material.Uv1Offset);
                cued.SetShaderParameter("uv1_scale", material.Uv1Scale);
                cued.SetShaderParameter("alpha_scissor_threshold", material.AlphaScissorThreshold);
                cued.SetShaderParameter("cue_near", cueNear);
                cued.SetShaderParameter("cue_far", cueFar);
                cued.SetShaderParameter("cue_bias", cue.Bias);
                cued.SetShaderParameter("cue_scale", cue.Scale);
            }
        }
    }
    public void CreateScreenLayer()
    {
        ScreenLayer = new CanvasLayer(){ Layer = 10 };
        AddChild(ScreenLayer);
        // Displaces the finished frame by a wave on each axis, stepped by the quantum when one is set; with
        // pinning, the edges stay in place.
        ScreenWarp = new MeshInstance2D() { Visible = false, Material = new ShaderMaterial() { Shader = new Shader() { Code =
            "shader_type canvas_item;" +
            "render_mode unshaded;" +
            "uniform sampler2D original:hint_screen_texture,repeat_disable,filter_linear;" +
            "uniform sampler2D original_texels:hint_screen_texture,repeat_disable,filter_nearest;" +
            "uniform vec2 amplitude;uniform vec2 frequency;uniform vec2 phase;uniform vec2 display_size;" +
            "uniform vec2 offset;uniform vec2 quantum;uniform bool pinned;" +
            "void vertex(){" +
            "vec2 wave=sin(phase+UV*frequency)*amplitude;" +
            "if(quantum.x>0.0)wave.x=floor(wave.x/quantum.x+0.001)*quantum.x;" +
            "if(quantum.y>0.0)wave.y=floor(wave.y/quantum.y+0.001)*quantum.y;" +
            "if(pinned){" +
            "if(UV.x<0.0001||UV.x>0.9999)wave.x=0.0;" +
            "if(UV.y<0.0001||UV.y>0.9999)wave.y=0.0;}" +
            "VERTEX=(VERTEX+wave+offset)*display_size;}" +
            "void fragment(){COLOR=quantum.x>0.0?texture(original_texels,UV):texture(original,UV);}" } } };
        // The mesh is scaled by display_size, so its vertices, waves and offset are fractions of
        // the display. An amplitude of 0.01 on a 320-wide display moves about 3.2 pixels. The
        // 0.001 in the quantum step stops a value a hair under a step from dropping a whole step.
        ScreenLayer.AddChild(this.ScreenWarp);
        ScreenEffect = new ColorRect(){ Color = new Color(0, 0, 0, 0), MouseFilter = Control.MouseFilterEnum.Ignore };
        ScreenEffect.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        ScreenLayer.AddChild(ScreenEffect);
        // One screen effect material per blend mode, made once.
        _screenEffectMaterials[(int)CanvasItemMaterial.BlendModeEnum.Mix] ??= new CanvasItemMaterial(){ BlendMode = CanvasItemMaterial.BlendModeEnum.Mix };
        _screenEffectMaterials[(int)CanvasItemMaterial.BlendModeEnum.Add] ??= new CanvasItemMaterial(){ BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
        _screenEffectMaterials[(int)CanvasItemMaterial.BlendModeEnum.Sub] ??= new CanvasItemMaterial(){ BlendMode = CanvasItemMaterial.BlendModeEnum.Sub };
        DialogueLayer = new Control(){ MouseFilter = Control.MouseFilterEnum.Ignore };
        DialogueLayer.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        ScreenLayer.AddChild(DialogueLayer);
        DialogueLayer.AddToGroup("solderen_ui");
        // UI text is filtered smoothly only when the display settings ask for it; pointwise otherwise.
        DialogueLayer.TextureFilter = GetNodeOrNull<DisplaySettings>("/root/DisplaySettings")?.SmoothUi == true
            ? CanvasItem.TextureFilterEnum.Linear : CanvasItem.TextureFilterEnum.Nearest;
        // The input prompt, centred near the bottom edge.
        InputPrompt = new Label(){ Position = new Vector2(60, 207), Size = new Vector2(200, 14),
            HorizontalAlignment = HorizontalAlignment.Center, Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        InputPrompt.AddThemeFontSizeOverride("font_size", 11);
        InputPrompt.AddThemeConstantOverride("outline_size", 2);
        if (DialogueFont != null) InputPrompt.AddThemeFontOverride("font", DialogueFont);
        DialogueLayer.AddChild(InputPrompt);
        // Keep the layer fitted to the viewport.
        DialogueLayer.Resized += ResizeDialogueLayer;
        // The handler only reacts to later resizes, so the first fit is done now.
        ResizeDialogueLayer();
        ScreenFade = new ColorRect(){ Color = Colors.White, Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore,
            Material = new ShaderMaterial() { Shader = new Shader() { Code = ScreenFadeShader } } };
        ScreenFade.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // Children draw in order added: warp, then effect, then dialogue, then fade, so the fade
        // covers everything else on this layer.
        ScreenLayer.AddChild(ScreenFade);
    }
    /// <summary>The game-pixel shape's display aspect; changing it refits the dialogue layer.</summary>
    public float DialoguePixelAspect
    {
        get => _dialoguePixelAspect;
        set
        {
            _dialoguePixelAspect = value;
            // The aspect may be set before the layer exists; the fit then happens when the layer
            // is created.
            if (DialogueLayer != null) ResizeDialogueLayer();
        }
    }
    /// <summary>Fit the dialogue layer's 320x224 game-resolution rectangle inside the viewport at the frame's
    /// aspect, centred.</summary>
    public void ResizeDialogueLayer()
    {
        Vector2 view = GetViewport().GetVisibleRect().Size;
        // A 1920x1080 view with aspect 1 gives frame 1.333 and a fit of 1440x1080. Scale is 4.5 by
        // about 4.82, and the position is (240, 0). The axes scale separately, so game pixels are
        // stretched to the frame's shape.
        float frame = 4f / 3f * _dialoguePixelAspect;
        Vector2 fit = new(Mathf.Min(view.X, view.Y * frame), Mathf.Min(view.Y, view.X / frame));
        DialogueLayer.Scale = fit / new Vector2(320, 224);
        DialogueLayer.Position = (view - fit) / 2;
    }
    public void SetDialoguePortrait(string actorId, in DialoguePortrait portrait)
    {
        // A portrait with no textures at all removes the actor's entry.
        if (portrait.Texture == null && portrait.Left == null && portrait.Right == null) DialoguePortraits.Remove(actorId);
        else DialoguePortraits[actorId] = portrait;
    }
    /// <summary>Set a channel's choice interval and select its first entry.</summary>
    public void SetDialogueChoices(string actorId, int first, int last, bool wrap = false, Color? highlight = null) {
        if (first < 0 || last < first) throw new ArgumentException("Invalid dialogue choice interval.");
        DialogueChoice choice;
        // One DialogueChoice object per channel is shared by both dictionaries, so edits through
        // either are seen by the other.
        if (!_dialogueChoiceStates.TryGetValue(actorId, out choice)) { choice = new DialogueChoice(first, last); _dialogueChoiceStates.Add(actorId, choice); }
        DialogueChoices[actorId] = choice; choice.First = first; choice.Last = last; choice.Selected = first; choice.Wrap = wrap; choice.Highlight = highlight;
        // Only an open dialogue is updated now; OpenDialogue applies the stored selection later.
        if (Dialogues.TryGetValue(actorId, out var state)) state.SelectChoice(first, highlight);
    }
    /// <summary>Build a channel's dialogue views ahead of <see cref="OpenDialogue"/>; a second prepare is a no-operation.</summary>
    public void PrepareDialogue(string actorId)
    {
        if (string.IsNullOrEmpty(actorId)) throw new ArgumentException("A dialogue needs a channel identity.", nameof(actorId));
        // A channel's views are built once and reused by every open.
        if (_dialogueViews.ContainsKey(actorId)) return;
        int count = _dialogueViews.Count + 1;
        Dialogues.EnsureCapacity(count); DialogueAnswers.EnsureCapacity(count); DialoguePortraits.EnsureCapacity(count); DialogueChoices.EnsureCapacity(count);
        // A placeholder (0, 0) choice is kept so SetDialogueChoices reuses the same object.
        _dialogueChoiceStates.TryAdd(actorId, new DialogueChoice(0, 0));
        if (ScreenLayer == null) CreateScreenLayer();
        _dialogueFrame ??= new StyleBoxFlat(){ BgColor = new Color(0.02f, 0.03f, 0.11f, 0.96f),
            BorderColor = new Color(0.55f, 0.65f, 0.8f, 1) };
        _dialogueFrame.SetBorderWidthAll(1);
        _dialogueFrameless ??= new StyleBoxEmpty();
        // Clip everything to the panel
        var panel = new Panel(){ MouseFilter = Control.MouseFilterEnum.Ignore, ClipContents = true };
        panel.AddThemeStyleboxOverride(DialoguePanelTheme, _dialogueFrame);
        DialogueLayer.AddChild(panel);
        var portrait = new TextureRect(){ ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest, MouseFilter = Control.MouseFilterEnum.Ignore };
        panel.AddChild(portrait);
        var label = new Label(){ AutowrapMode = TextServer.AutowrapMode.WordSmart, TextureFilter = CanvasItem.TextureFilterEnum.Nearest, ClipText = true };
        label.AddThemeFontSizeOverride(DialogueFontSizeTheme, 11);
        label.AddThemeConstantOverride(DialogueLineSpacingTheme, 1);
        panel.AddChild(label);
        var marker = new Label(){ Text = ">", AutowrapMode = TextServer.AutowrapMode.WordSmart, TextureFilter = CanvasItem.TextureFilterEnum.Nearest, MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        marker.AddThemeFontSizeOverride(DialogueFontSizeTheme, 11);
        marker.AddThemeConstantOverride(DialogueLineSpacingTheme, 1);
        panel.AddChild(marker);
        var state = new DialogueState { Panel = panel, Label = label, Portrait = portrait, ChoiceMarker = marker, Pages = Array.Empty<DialoguePage>() };
        _dialogueViews.Add(actorId, state);
        // The panel stays hidden until OpenDialogue shows it.
        state.Panel.Hide();
        // Both views draw with the dialogue font, else the theme's fallback font.
        var font = DialogueFont ?? ThemeDB.FallbackFont;
        label.AddThemeFontOverride(DialogueFontTheme, font);
        marker.AddThemeFontOverride(DialogueFontTheme, font);
        state.Font = font;
    }
    /// <summary><paramref name="message"/> stays owned by the caller.</summary>
    public Error OpenDialogue(string actorId, DialogueMessage message, DialogueStyle style)
    {
        ArgumentNullException.ThrowIfNull(message);
        // A non-finite or empty box is refused.
        if (!style.Position.IsFinite() || !style.Size.IsFinite() || !style.TextPadding.IsFinite() || style.Size.X <= 0 || style.Size.Y <= 0) return Error.InvalidParameter;
        var portraitActor = string.IsNullOrEmpty(style.PortraitActor) ? actorId : style.PortraitActor;
        var pictures = DialoguePortraits.GetValueOrDefault(portraitActor);
        Texture2D portrait = style.ShowPortrait ? pictures.Select(style.PortraitRight) : null;
        // The portrait takes up to 64 pixels of the width.
        float icon = portrait != null ? Math.Min(64, style.Size.X - 8) : 0;
        // The text starts after a left portrait and leaves room for a right one.
        Vector2 padding = style.TextPadding + new Vector2(style.PortraitRight ? 0 : icon, 0);
        // A 320x64 box with padding (8, 4) and a left 64-pixel portrait gives padding (72, 4) and
        // text size (240, 56). A right portrait gives the same width.
        Vector2 textSize = style.Size - new Vector2(padding.X + 8 + (style.PortraitRight ? icon : 0), padding.Y + 4);
        if (textSize.X <= 0 || textSize.Y <= 0) return Error.InvalidParameter;
        // Lay out with the font the label will draw with, so the measurements hold.
        var font = DialogueFont ?? ThemeDB.FallbackFont;
        // Validation and layout happen before any view is touched, so a refused or failing open
        // leaves the current dialogue as it was.
        var layout = message.Layout(font, textSize, style.Wrap);
        // One channel has one view, so an open-while-open replaces in place, with no gap between the pair.
        PrepareDialogue(actorId);
        CloseDialogue(actorId, false);
        var state = _dialogueViews[actorId];
        var panel = state.Panel;
        panel.Position = style.Position;
        panel.Size = style.Size;
        // Swap the frame only when the style asks for a different one.
        if (state.Frameless != style.Frameless)
        {
            panel.AddThemeStyleboxOverride(DialoguePanelTheme, style.Frameless ? _dialogueFrameless : _dialogueFrame);
            state.Frameless = style.Frameless;
        }
        var icons = state.Portrait;
        icons.Texture = portrait;
        icons.Visible = portrait != null;
        icons.Size = new Vector2(icon, Math.Min(64, style.Size.Y - 8));
        icons.Position = new Vector2(style.PortraitRight ? style.Size.X - 4 - icon : 4, 4);
        icons.FlipH = style.PortraitRight ? pictures.MirrorRight : pictures.MirrorLeft;
        var label = state.Label;
        label.Text = "";
        label.Position = padding;
        label.Size = textSize;
        label.AutowrapMode = style.Wrap ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off;
        label.AutowrapTrimFlags = TextServer.LineBreakFlag.None;
        label.ClipText = style.Wrap;
        label.HorizontalAlignment = style.Alignment;
        // Re-apply the font when it changed.
        if (state.Font != font)
        {
            label.AddThemeFontOverride(DialogueFontTheme, font);
            state.ChoiceMarker.AddThemeFontOverride(DialogueFontTheme, font);
            state.Font = font;
        }
        state.Begin(layout, message.AutoCloseTicks, style.DismissOnConfirm);
        // The channel's stored selection is applied after Begin, so a reopened box shows the
        // current choice.
        if (DialogueChoices.TryGetValue(actorId, out var activeChoice)) state.SelectChoice(activeChoice.Selected, activeChoice.Highlight);
        Dialogues[actorId] = state;
        // The previous shape is freed on every open, even when the new style has none.
        if (_dialogueShapes.Remove(actorId, out var staleShape)) staleShape.QueueFree();
        if (style.Shape is { } shape)
        {
            // A shaped box draws in place of the panel, just below it in the layer, and the panel stays hidden.
            var mask = new DialogueShapeView(){ Shape = shape,
                Box = new Rect2(style.Position, style.Size), Ticks = Math.Max(1, style.ShapeTicks),
                Position = style.Position, Size = style.Size, MouseFilter = Control.MouseFilterEnum.Ignore,
                TextureRepeat = CanvasItem.TextureRepeatEnum.Disabled, TextureFilter = CanvasItem.TextureFilterEnum.Nearest };
            DialogueLayer.AddChild(mask);
            // Inserting at the panel's index pushes the panel up one, so the mask draws just below
            // it.
            DialogueLayer.MoveChild(mask, panel.GetIndex());
            _dialogueShapes[actorId] = mask;
            panel.Hide();
        }
        else panel.Show();
        return Error.Ok;
    }
}
