namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>
/// The pool an action record's CostKind draws on: MP, risk headroom, HP or the blade's PP. Item
/// borrows the paying fighter's own cost kind and amount; any other kind is free.
/// </summary>
public enum ActionCost
{
  Magic = 1,
  Class = 2,
  Health = 3,
  Quest = 4,
  Item = 6,
}
