using Godot;

namespace Solderen.Games.Vagrant.Scenes.Field;

public sealed partial class FieldMenu : PanelContainer
{
}
