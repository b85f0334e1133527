/*
 * Declares an abstract base record for dialogue commands, itself a field command.
 */
namespace Solderen.Games.Vagrant.Field;

using CalnoDex.Data;

public abstract record EventDialogueCommand : FieldCommand;
