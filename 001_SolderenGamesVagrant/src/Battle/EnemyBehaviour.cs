namespace Solderen.Games.Vagrant.Battle;

/// <summary>
/// The kinds of enemy behaviour.
/// </summary>
public enum EnemyBehaviour
{
    /// <summary>
    /// Fighter is zero, the default for a field left unset.
    /// </summary>
    Fighter,
    KeepsDistance,
    FollowsAlly,
    Escort,
    PackHunter,
    Bodyguard,
    Patroller,
    ScaredEscort,
    Berserk,
    None,
    /// <summary>
    /// The orbital final-form boss.
    /// </summary>
    FinalForm,
}
