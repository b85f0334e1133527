using CalnoDex.Data;

namespace CalnoDex.World;

/// <summary>A field command addressed to one actor, by id or selector.</summary>
public abstract record ActorCommand(string Actor) : FieldCommand;
