/*
 * Keeps Godot's master bus in step with a volume level and a mono switch: both setters and _Ready
 * push state through Apply, while SavePreferences stores only the volume.
 */
using System;
using Godot;
using CalnoDex.Display;

namespace Solderen.Games.Vagrant.Runtime;

public partial class AudioSettings : Node
{
    private float _volume = 1.0f;
    private bool _mono;

    public float Volume
    {
        get => _volume;
        set
        {
            _volume = Math.Clamp(value, 0f, 1f);
            Apply();
        }
    }

    public bool Mono
    {
        get => _mono;
        set
        {
            _mono = value;
            Apply();
        }
    }

    public override void _Ready()
    {
        _volume = Math.Clamp(DisplaySettings.Preference("audio", "volume", 1f), 0f, 1f);
        Apply();
    }

    private void Apply()
    {
        int bus = AudioServer.GetBusIndex("Master");
        // Zero volume maps to -80 dB plus mute, since converting 0 to decibels would give negative
        // infinity.
        AudioServer.SetBusVolumeDb(bus, _volume <= 0f ? -80f : Mathf.LinearToDb(_volume));
        AudioServer.SetBusMute(bus, _volume <= 0f);
        int effect = -1;
        // Reuses the last stereo-enhance effect found, so repeated calls don't stack duplicates.
        for (int i = 0; i < AudioServer.GetBusEffectCount(bus); i++) if (AudioServer.GetBusEffect(bus, i) is AudioEffectStereoEnhance) effect = i;
        // PanPullout 0 collapses stereo to mono, so enabling this effect is the mono switch.
        if (effect < 0) { AudioServer.AddBusEffect(bus, new AudioEffectStereoEnhance { PanPullout = 0f }); effect = AudioServer.GetBusEffectCount(bus) - 1; }
        AudioServer.SetBusEffectEnabled(bus, effect, _mono);
    }

    public void SavePreferences() => DisplaySettings.SetPreference("audio", "volume", _volume);
}
