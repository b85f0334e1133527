/*
 * Eight battle phases, one of which BeginDrawOrSheathe receives.
 */
namespace Solderen.Games.Vagrant.Battle;

public enum BattlePhase
{
    Free, Drawing, Sheathing, Sphere, Striking, Dying, Over, Casting
}
