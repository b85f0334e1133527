namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// The bits of <see cref="FieldActor.Flags"/> that show an actor. It shows only with bits 0 and 1
/// both set; events show and hide it by bit 0 alone.
/// </summary>
public static class VisibilityFlags
{
    public const int Visible = 1;
}
