using Godot;
using CalnoDex.World;

namespace Solderen.Games.Vagrant.Scenes.Field;

// What effects leave on the actor (colour shifts, trail looks), and Apply, which carries the
// script-side state onto the shape in the scene.
public sealed partial class EventActor
{
    // The colour shift an effect asks of the body: the part shifted, the colour it moves toward,
    // the step per frame and whether the colour is absolute rather than an offset.
    public int ColourShift;
    public Vector3 ColourTarget;
    public int ColourStep;
    public bool ColourAbsolute;

    // Whether the body's tint is on its way back, and while it is, whether a new shift brightens
    // it toward BrightenTarget instead.
    public bool ReturningTint;
    public bool Brightening;
    public Vector3 BrightenTarget;

    // The look of the trail the actor last drew, which effect trails on it take over.
    public FieldBlend TrailBlend = FieldBlend.Mix;
    public float TrailLength;
    public Color TrailColour = Colors.White;

    // The party slot an actor named "slot:N" stands in; -1 for any other actor.
    public int Slot => Id.StartsWith("slot:", System.StringComparison.Ordinal) && int.TryParse(Id[5..], out int slot) ? slot : -1;

    /// <summary>
    /// Carries the script-side state onto the shape: its visibility, and its hang from the
    /// parent's bone while a parent is set; a cleared parent lets the body go back to the field.
    /// An actor not in a scene only shows or hides its root.
    /// </summary>
    public void Apply()
    {
        if (Scene is null || !Scene.Actors.ContainsKey(Id))
        {
            Node.Visible = Visible;
            return;
        }
        Scene.SetActorVisible(Id, Visible);
        if (Parent is not null && Scene.Actors.ContainsKey(Parent.Id))
        {
            if (!_attached)
                _attached = Scene.AttachActor(Id, Parent.Id, anchor: Parent.BoneAnchor(ParentBone)) == Error.Ok;
        }
        else if (_attached)
        {
            Scene.DetachActor(Id);
            _attached = false;
        }
    }
}
