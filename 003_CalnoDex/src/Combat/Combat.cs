/*
 * Declares byte-backed phase enums and the rules contract through which a command struct is
 * executed against a world object.
 */
using System.Runtime.Versioning;
using System.Text.Json;

namespace CalnoDex.Combat
{
    public enum CommandPhase : byte { Idle, BeforeAction, Committed, Executing, Executed, Cancelled, Resolved, Failed }

    public enum SequencePhase : byte { Idle, Prepared, Playing, Complete }

    public interface ICombatRules<TWorld, TCommand>
        where TWorld : class
        where TCommand : struct
    {
        /// <summary>
        /// The command arrives by readonly reference, and the executor is handed in with it.
        /// </summary>
        CommandResult Execute(TWorld world, in TCommand command, CommandExecutor<TWorld, TCommand> executor);
    }
}
