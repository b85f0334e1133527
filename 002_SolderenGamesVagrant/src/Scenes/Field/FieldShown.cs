using System.Runtime.CompilerServices;
using Godot;
using Solderen.Games.Vagrant.Battle;
using Solderen.Games.Vagrant.Field;

namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>
/// What the field shows of 001's engine-free crates and fighters, kept beside them rather than in
/// them: a crate's model node and where the model rests before a repel or collapse moves it; a
/// fighter's weapon and shield models. A fighter's weapon reach also crosses here from the Godot
/// record.
/// </summary>
public static class FieldShown
{
    private sealed class Crate
    {
        public Node3D Node;
        public Vector3 Rest;
    }

    private sealed class Fighter
    {
        public Node3D Weapon;
        public Node3D ShieldModel;
        public Vector3? Aim;
        public int Limb;
    }

    private sealed class Limb
    {
        public float Centre;
    }

    private static readonly ConditionalWeakTable<RoomCrate, Crate> _crates = new();
    private static readonly ConditionalWeakTable<BattleFighter, Fighter> _fighters = new();
    private static readonly ConditionalWeakTable<BattleLimb, Limb> _limbs = new();

    extension(RoomCrate crate)
    {
        public Node3D Node
        {
            get => _crates.GetOrCreateValue(crate).Node;
            set => _crates.GetOrCreateValue(crate).Node = value;
        }

        public Vector3 Rest
        {
            get => _crates.GetOrCreateValue(crate).Rest;
            set => _crates.GetOrCreateValue(crate).Rest = value;
        }
    }

    extension(BattleFighter fighter)
    {
        public Node3D Weapon
        {
            get => _fighters.GetOrCreateValue(fighter).Weapon;
            set => _fighters.GetOrCreateValue(fighter).Weapon = value;
        }

        public Node3D ShieldModel
        {
            get => _fighters.GetOrCreateValue(fighter).ShieldModel;
            set => _fighters.GetOrCreateValue(fighter).ShieldModel = value;
        }

        /// <summary>A held aim point, and the limb it is held for.</summary>
        public Vector3? Aim
        {
            get => _fighters.GetOrCreateValue(fighter).Aim;
            set => _fighters.GetOrCreateValue(fighter).Aim = value;
        }

        public int Limb
        {
            get => _fighters.GetOrCreateValue(fighter).Limb;
            set => _fighters.GetOrCreateValue(fighter).Limb = value;
        }

        /// <summary>The weapon's reach from a record's range list: three axes and an optional angle.</summary>
        public void Reaching(Godot.Collections.Array range)
            => fighter.SetWeaponRange(range[0].AsInt32(), range[1].AsInt32(), range[2].AsInt32(), range.Count > 3 ? range[3].AsInt32() : 0);
    }

    extension(BattleLimb limb)
    {
        /// <summary>The limb's own centre height, which an aim at the limb is lowered by half of.</summary>
        public float Centre
        {
            get => _limbs.GetOrCreateValue(limb).Centre;
            set => _limbs.GetOrCreateValue(limb).Centre = value;
        }
    }
}
