/*
 * Mix sets, clears or aims a pan and volume pair at a target; Step moves it there once per tick,
 * and Mode lets the next ramp choose where it starts.
 */
namespace Solderen.Games.Vagrant.Field;

/// <summary>A sound-object ramp, resolved once per tick into mixer arguments.</summary>
public sealed class ActorSoundMix
{
    int _targetPan, _targetVolume, _frames;
    public int Mode { get; private set; }
    public int Pan { get; private set; }
    public int Volume { get; private set; }
    public void Mix(int mode, int pan, int volume, int frames, int placedPan, int placedVolume)
    {
        if (mode == 0) { Volume = Pan = 0; _frames = 0; }
        else if (mode != 1 || frames != 0)
        {
            if (mode == 1)
            {
                (_targetPan, _targetVolume, _frames) = (pan, volume, frames);
                if (Mode == 0) (Pan, Volume) = (placedPan, placedVolume);
                else if (Mode == 1) { if (Pan == 0) Pan = placedPan; if (Volume == 0) Volume = placedVolume; }
                else (Pan, Volume) = (128, 1);
                if (pan == 0) Pan = 0; if (volume == 0) Volume = 0;
            }
        }
        else { Pan = pan; Volume = volume; _frames = 0; }
        Mode = mode;
    }
    public void Step()
    {
        if (Mode != 1 || _frames <= 0) return;
        // Each step closes the gap divided by the frames left, so the last frame lands exactly: 0
        // to 100 over 4 frames gives 25, 50, 75, 100.
        Volume += (_targetVolume - Volume) / _frames;
        Pan += (_targetPan - Pan) / _frames;
        _frames--;
    }
}
