namespace CalnoDex.Display;

/// <summary>
/// Where the host places what an <see cref="OverlayLayer"/> draws after a <see cref="OverlayLayer.Pin"/>:
/// the layer's virtual space is laid onto the window by this anchor (a screen-wide fill, a corner, a
/// menu plate, one eye of a stereo view...). <see cref="Screen"/> is the start of every layer.
/// </summary>
public enum OverlayPin
{
    Screen,
    FullScreen,
    Stretch,
    Absolute,
    TopLeft,
    TopRight,
    Left,
    Center,
    Centre,
    Centre320,
    Ui,
    UiRight,
    World,
    WorldPlate,
    Plate,
    BackgroundStage,
    ItemMenuBackdrop,
    ItemMenuPane,
    MenuInformationPlate,
    BothEyes,
    LeftEyeOnly,
    RightEyeOnly,
}
