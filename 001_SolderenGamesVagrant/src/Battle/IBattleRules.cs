/*
 * Rule lookups: action records by id, status parameters per bit, status groups, PhantomShare
 * values and crippled bits.
 */
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Battle;

public interface IBattleRules
{
    ActionRecord Action(int id);
    (int AILevel, uint AllFlags, uint AnyFlags, int Baseline, uint Delays, int Pulse) Status(int bit);
    uint StatusGroup(int timer);
    int PhantomShare(int category);
    int CrippledBit(int limb);
}
