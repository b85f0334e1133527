/*
 * The queries and per-step operations a battle driver calls on its host: the Ashley fighter and
 * activity checks, clocks, sphere, strikes, casts, enemies, balloons, range and status display.
 */
using Solderen.Games.Vagrant.Field;

namespace Solderen.Games.Vagrant.Battle;

public interface IBattleHost
{
    BattleFighter Ashley { get; }
    bool AshleyAnimWaiting { get; }
    bool EnemyCastOrReleaseActive { get; }
    int TargetableHostileCount { get; }

    void StepNumbers();
    void StepClocks(bool openingSphere);
    void ShowRange(bool shown);
    void BeginDrawOrSheathe(BattlePhase phase);
    void OpenSphere();
    void SetAshleyAnimationSet(string set);
    void StepSphere();
    void PulseHighlight();
    void StepStrike();
    void StepCast();
    void EmbodyEnemies();
    void OnActionEnded();
    void Replan();
    void StepBalloons(bool sphereOpen);
    void StepEnemiesAndCast();
    void StepEnemyRelease();
    void StepRange();
    void ShowWeapons();
    void ShowStatus();
    void StepActing();
}
