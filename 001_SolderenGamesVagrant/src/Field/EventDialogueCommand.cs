namespace Solderen.Games.Vagrant.Field;

using Engine.World;

/// <summary>
/// Abstract, so only derived dialogue command types can be instantiated.
/// </summary>
public abstract record EventDialogueCommand : FieldCommand;
