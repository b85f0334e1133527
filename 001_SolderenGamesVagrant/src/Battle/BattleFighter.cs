/*
 * Holds one battle actor's stats, gear, limbs and status word, filled from JSON stats, character
 * and equipment records. PopulateFromStats builds the body and limb list, and EquipWeapon and
 * EquipArmour then replace blade, shield, accessory or limb armour with BattleGear merged from
 * their records and gems. SetStatus and ClearStatus keep the Status bits, the group and pulse
 * timers and the gear and affinity shifts in step, so a shift applied by one is undone by the
 * other. StepRecovery is driven by a running clock and calls TickStatus at 60-frame marks, while
 * ProjectForward applies a span of frames in one pass. IsCrowded is a static movement check
 * against other bodies.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json.Nodes;
using Solderen.Games.Vagrant.Field;

namespace Solderen.Games.Vagrant.Battle;

/// <summary>One battle actor.</summary>
public class BattleFighter
{
	/// <summary>
	/// Set by PopulateFromStats from the character's "centre" value, default -200, times the model
	/// scale.
	/// </summary>
	public float Centre;

	/// <summary>Weapon angle with its low three bits cleared.</summary>
	public int Tilt;

	/// <summary>The weapon range plus reach on each axis, in world units.</summary>
	public Vector3 AttackRange;

	/// <summary>Where the actor stands.</summary>
	public Vector3 Origin {
		get {
			if (!Cube) return Body.Position;
			return Body.Position + new Vector3(0, -86, 0);
		}
	}

	/// <summary>Weapon category.</summary>
	public int Category;

	/// <summary>Current hp.</summary>
	public int Hp;

	/// <summary>
	/// PopulateFromStats sets Hp and MaxHp to the same value, and Heal caps gains at this value.
	/// </summary>
	public int MaxHp;

	/// <summary>Current mp.</summary>
	public int Mp;

	public int MaxMp;

	public int Strength;

	public int Intelligence;

	public int Agility;

	/// <summary>The weapon's strength adjustment, blade plus grip.</summary>
	public int WeaponStrength;

	/// <summary>The weapon's agility adjustment, blade plus grip.</summary>

	public int WeaponAgility;

	/// <summary>Battle class.</summary>
	public int Class;

	/// <summary>Risk, worn down by recovery.</summary>
	public int Risk;

	/// <summary>The weapon's cost.</summary>
	public int Cost;

	public int CostKind;

	/// <summary>Side bit: 1 for slot 0, 2 for slot 1, otherwise by stance.</summary>
	public int Side;

	/// <summary>Collision radius, in world units.</summary>
	public int CollisionRadius;

	/// <summary>Collision height, in world units.</summary>
	public int CollisionHeight;

	public bool Tallied;

	public bool Analyzed;
	/// <summary>
	/// Telegraph, Alert and BodyBusy read this mind and treat a null mind as idle or zero.
	/// </summary>
	public EnemyMind Mind;

	public bool PassingThrough;

	public bool Pitched;

	public bool Engaged;

	public int Faction;

	public int Cooldown;

	public int Recovery;

	public int RecoveryBonus;

	public bool LastResorts;

	public bool WeighsLightly;

	/// <summary>
	/// Set only when the stats record lists exactly two limbs; while either of them has 2 hp or
	/// more, status bit 4 gets cleared.
	/// </summary>
	public (int Left, int Right)? SlowingLimbs;

	/// <summary>
	/// SetStatus and ClearStatus take raw bit indices, while Has first maps a status number through
	/// BattleStatus.Bits.
	/// </summary>
	public uint Status;
	/// <summary>
	/// When its top bit is set, PopulateFromStats replaces Status with that bit alone.
	/// </summary>
	public uint Immunity;

	/// <summary>Strength shift that statuses 19 and 20 put on the gear.</summary>

	public int GearShift;

	/// <summary>Status timers: five group tracks and the pulse timer.</summary>

	public readonly int[] Timers = new int[6];

	/// <summary>The affinity shift of statuses 21-28; armour marks the limbs and shield rather than the blade.</summary>

	public (int From, int To, int Amount, bool Armour) AffinityShift;

	public int Reach;

	public bool Hostile;

	public bool Marked;

	public bool Drawn;
	public bool Dead;
	public bool Cube;

	public int CubeKind;
	public int HopCount;
	public int HopState;

	public float Altitude;

	public int Timer;
	public int BalloonSide;
	public float Speed;
	public bool Runs;
	public bool Routes;
	public bool Suspended;

	public Gait Gait;

	public int FelledBy = -1;

	/// <summary>Field model and animation.</summary>
	public IEnemyActorBody Body;

	public string Set = "base";

	public string BattleSet = "battle";

	public string OwnWeapon = "";

	public FieldPlayer Mover;
	public Vector3 HopTo = Vector3.Zero;
	public int DefaultLimb = -1;
	/// <summary>
	/// The three raw ranges and the angle exactly as passed to SetWeaponRange, before Reach and
	/// scaling.
	/// </summary>
	public readonly int[] WeaponRange = new int[4];
	/// <summary>
	/// Reach must already be set, since it is added to each axis before scaling by 32; e.g. range
	/// (3,2,3) with Reach 1 gives AttackRange (128,96,128), and angle 45 gives Tilt 40.
	/// </summary>
	public void SetWeaponRange(int rx, int ry, int rz, int angle)
	{
		WeaponRange[0] = rx;
		WeaponRange[1] = ry;
		WeaponRange[2] = rz;
		WeaponRange[3] = angle;
		AttackRange = new Vector3(rx + Reach, ry + Reach, rz + Reach) * 32f;
		Tilt = angle & 0xf8;
	}
	public string Name = "";

	/// <summary>Damage type, 1-3.</summary>

	public int DamageType = 1;
	public int Girth = 63;

	/// <summary>Read from the character data.</summary>
	public int Height = 128;

	public BattleGear Blade = new();
	public BattleGear Shield = new();
	public BattleGear Accessory = new();

	public readonly List<BattleLimb> Limbs = new();
	public readonly List<EnemyPlanEntry> Plans = new();
	/// <summary>
	/// 16 marks a fighter that is not one of the slots 0-15; PopulateFromStats parses the real
	/// slot.
	/// </summary>
	public int Index = 16;

	/// <summary>The default limb, falling back to the first limb with hp.</summary>

	public int Struck
	{
		get
		{
			// DefaultLimb counts only when it is in range and its limb has MaxHp above 0;
			// otherwise FindIndex gives the first such limb, or -1 when there is none.
			if (DefaultLimb >= 0 && DefaultLimb < Limbs.Count && Limbs[DefaultLimb].MaxHp > 0)
				return DefaultLimb;
			return Limbs.FindIndex(l => l.MaxHp > 0);
		}
	}

	/// <summary>Loads the weapon from its blade, grip and gem records. Strength, agility and intelligence of blade and grip are summed.</summary>

	public void EquipWeapon(JsonObject blade, JsonObject grip, JsonArray? gems = null)
	{
		static int Int(JsonObject obj, string key) => obj[key]?.GetValue<int>() ?? 0;
		Category = Int(blade, "category");
		WeaponStrength = Int(blade, "strength") + Int(grip, "strength");
		WeaponAgility = Int(blade, "agility") + Int(grip, "agility");
		int intelligence = Int(blade, "intelligence") + Int(grip, "intelligence");
		// A missing or zero damage type becomes 1, and anything above 3 becomes 3.
		DamageType = Math.Clamp(Int(blade, "damage_type"), 1, 3);
		Cost = Int(blade, "cost");
		CostKind = Int(blade, "cost_kind");
	// An array with fewer than three entries falls back to 3,2,3 with angle 0, and a null entry
	// takes the same default for its axis.
	if (blade["range"] is JsonArray range && range.Count >= 3)
		SetWeaponRange(range[0]?.GetValue<int>() ?? 3, range[1]?.GetValue<int>() ?? 2, range[2]?.GetValue<int>() ?? 3, range.Count > 3 ? (range[3]?.GetValue<int>() ?? 0) : 0);
	else
		SetWeaponRange(3, 2, 3, 0);

// Gems add their class and affinity counts on top of the blade's.

		var weapon = BattleGear.FromJson(blade);
		weapon.Types = BattleGear.FromJson(grip).Types; // the grip supplies the damage types.
		// The summed blade and grip values overwrite whatever FromJson read from the blade alone.
		weapon.Strength = WeaponStrength;
		weapon.Agility = WeaponAgility;
		weapon.Intelligence = intelligence;
		if (gems != null)
			foreach (JsonNode node in gems)
				if (node is JsonObject gem)
				{
					BattleGear g = BattleGear.FromJson(gem);
					for (int i = 0; i < 8; i++)
					{
						weapon.Classes[i] += g.Classes[i];
						weapon.Affinities[i] += g.Affinities[i];
					}

					int special = gem["special"]?.GetValue<int>() ?? 0;
					if (special > 0) weapon.Effects.Add(special);
				}

		// The previous Blade object is replaced outright rather than edited.
		Blade = weapon;
	}

	/// <summary>Puts a record on a body: -3 the shield, other negatives the accessory, 0 and up a limb.</summary>

	public void EquipArmour(int limb, JsonObject? record)
	{
		var gear = BattleGear.FromJson(record);
		// Only the shield merges gems; accessory and limb armour take their record as it is.
		if (limb == -3)
		{
	if (record?["gems"] is JsonArray gems)
		foreach (JsonNode node in gems)
			if (node is JsonObject gem)
			{
				BattleGear g = BattleGear.FromJson(gem);
				for (int i = 0; i < 8; i++)
				{
					gear.Classes[i] += g.Classes[i];
					gear.Affinities[i] += g.Affinities[i];
				}

				int special = gem["special"]?.GetValue<int>() ?? 0;
				if (special > 0) gear.Effects.Add(special);
			}

			Shield = gear;
		}
		else if (limb < 0)
			Accessory = gear;
		else if (limb < Limbs.Count)
			Limbs[limb].Armour = gear;
	}

	/// <summary>Loads the fighter from its stats record and character definition. Returns the ai word and whether the side is 1 or 4.</summary>

	public (uint Control, bool Master) PopulateFromStats(JsonObject stats, JsonObject characterDef,
		string actorId, bool hostile, bool marked, bool drawn, IReadOnlyList<int>? limbBones, IReadOnlyList<int>? limbParts, int stance, float modelScale)
	{
		// A missing weapon object reads as empty, so its fields fall back to 0, and damage type
		// falls back to 1.
		JsonObject weapon = stats["weapon"] as JsonObject ?? new();
		Name = GetString(stats, "name");
		MaxHp = Hp = GetInt(stats, "hp");
		MaxMp = Mp = GetInt(stats, "mp");
		Strength = GetInt(stats, "strength");
		Intelligence = GetInt(stats, "intelligence");
		Agility = GetInt(stats, "agility");
		Class = GetInt(stats, "class");
		WeaponStrength = GetInt(weapon, "strength");
		WeaponAgility = GetInt(weapon, "agility");
		DamageType = Math.Clamp(GetInt(weapon, "damage_type", 1), 1, 3);
		Cost = GetInt(weapon, "cost");
		CostKind = GetInt(weapon, "cost_kind");
		// Unlike EquipWeapon, the blade here comes straight from the weapon record with no grip or
		// gem merge.
		Blade = BattleGear.FromJson(weapon);
		Shield = BattleGear.FromJson(stats["shield"] as JsonObject);
		Accessory = BattleGear.FromJson(stats["accessory"] as JsonObject);
		Reach = GetInt(stats, "reach");
		Hostile = hostile;
		Marked = marked;
		Drawn = drawn;
		Category = GetInt(weapon, "category");
		DefaultLimb = GetInt(stats, "default_limb", -1);
	// Without a range array, WeaponRange and AttackRange keep their earlier values, and missing
	// entries default to 0 here.
	if (weapon["range"] is JsonArray range && range.Count >= 3)
		SetWeaponRange(range[0]?.GetValue<int>() ?? 0, range[1]?.GetValue<int>() ?? 0, range[2]?.GetValue<int>() ?? 0, range.Count > 3 ? range[3]?.GetValue<int>() ?? 0 : 0);

		// Slot 0 skips movement setup, so its Gait, Speed and Runs keep their current values.
		if (actorId != "slot:0")
		{
			var speeds = new List<(int Kind, int Speed)>();
			if (stats["moves"] is JsonArray moves)
				foreach (JsonNode node in moves)
					if (node is JsonArray pair && pair.Count >= 2)
						speeds.Add((pair[0]?.GetValue<int>() ?? 0, (pair[1]?.GetValue<int>() ?? 0) * 9 / 10));

			int offered = 0;
			foreach ((int moveKind, int _) in speeds) offered |= moveKind;
			// The kinds of all entries are ORed, and Fly takes precedence over Hop, which takes
			// precedence over Walk.
			Gait = (offered & 48) != 0 ? Gait.Fly
			 : (offered & 8) != 0 ? Gait.Hop : Gait.Walk;
			// Walk tries mode 132 and then 66, and the first listed entry matching a mode wins;
			// Runs is true only when the match came through 132.
			foreach (int mode in Gait == Gait.Hop ? new[] { 8 } : Gait == Gait.Fly ? new[] { 48 } : new[] { 132, 66 })
			{
				foreach ((int moveKind, int rate) in speeds)
					if ((moveKind & mode) != 0)
					{
						// A hop rate is multiplied by 128, e.g. 2 gives 256.
						Speed = Gait == Gait.Hop ? rate * 128 : rate;
						Runs = mode == 132;
						break;
					}

				// A matching entry with rate 0 leaves Speed at 0, so the next mode is still tried.
				if (Speed > 0) break;
			}
		}

		// E.g. with no "centre" value and scale 0.5, Centre is -100.
		Centre = GetInt(characterDef, "centre", -200) * modelScale;
		Girth = GetInt(characterDef, "girth", 63);
		Height = GetInt(characterDef, "height", 128);
		CollisionRadius = GetInt(characterDef, "collision_radius");
		CollisionHeight = GetInt(characterDef, "collision_height");
		// Read as a long and then cast, so values up to 0xFFFFFFFF fit.
		Immunity = (uint)GetLong(stats, "immunity");
	if ((Immunity & 0x80000000u) != 0)
		Status = 0x80000000u;
		long ai = GetLong(stats, "ai");
		LastResorts = GetBool(stats, "last_resorts");
		WeighsLightly = GetBool(stats, "weighs_lightly");
		RecoveryBonus = GetInt(stats, "recovery");
		if (stats["slowing_limbs"] is JsonArray slow && slow.Count == 2)
			SlowingLimbs = (slow[0]?.GetValue<int>() ?? 0, slow[1]?.GetValue<int>() ?? 0);

		// Bit 0x4000 of the ai word sets Routes; the whole word is also returned to the caller.
		Routes = (ai & 0x4000) != 0;

// A record with no hp leaves no body.

		if (stats["limbs"] is JsonArray limbs)
			for (int i = 0; i < limbs.Count; i++)
				if (limbs[i] is JsonObject raw)
				{
					// Zero-hp records add no limb, but the padding below keeps each later limb at
					// its record index; e.g. hp [10,0,5] puts the last limb at index 2 after one
					// placeholder. Trailing zero-hp records leave the list shorter.
					int limbHp = GetInt(raw, "hp");
					if (limbHp != 0)
					{
			var limb = new BattleLimb
						{
							Hp = limbHp,
							MaxHp = limbHp,
							Agility = GetInt(raw, "agility"),
							Armour = BattleGear.FromJson(raw["armour"] as JsonObject),
							ChainEvasion = GetInt(raw, "chain_evasion"),
							Bone = limbBones != null && i < limbBones.Count ? limbBones[i] : -1,
							Part = limbParts != null && i < limbParts.Count ? limbParts[i] : 0
						};
			// Entries past 4 types, 8 affinities, 6 splits or 4 actions are ignored.
			if (raw["types"] is JsonArray types)
				for (int t = 0; t < Math.Min(4, types.Count); t++) limb.Types[t] = types[t]?.GetValue<int>() ?? 0;

			if (raw["affinities"] is JsonArray affinities)
				for (int a = 0; a < Math.Min(8, affinities.Count); a++) limb.Affinities[a] = affinities[a]?.GetValue<int>() ?? 0;

			if (raw["split"] is JsonArray split)
				for (int s = 0; s < Math.Min(6, split.Count); s++) limb.Split[s] = split[s]?.GetValue<int>() ?? 0;

			if (raw["actions"] is JsonArray actions)
				for (int a = 0; a < Math.Min(4, actions.Count); a++) limb.Actions[a] = actions[a]?.GetValue<int>() ?? 0;

					while (Limbs.Count < i) Limbs.Add(new BattleLimb());
					Limbs.Add(limb);
				}
			}

		// Slot 0 gives 1 and slot 1 gives 2; other actors go by stance, where 1 gives 2, 2 gives 4
		// and any other value gives 8, so a stance-1 actor shares side 2 with slot 1.
		int side = actorId == "slot:0" ? 1 : actorId == "slot:1" ? 2 : stance switch { 1 => 2, 2 => 4, _ => 8 };
		Side = side;
		// E.g. "slot:3" gives 3, while "slot:20" or an id without the prefix gives 16.
		Index = actorId.StartsWith("slot:", StringComparison.Ordinal) && int.TryParse(actorId[5..], out int slot) && slot >= 0 && slot < 16 ? slot : 16;
		return ((uint)ai, side is 1 or 4);
	}

	/// <summary>The strongest of the blade's first seven affinities while a weapon is drawn.</summary>
	public int Affinity
	{
		get
		{
			// Returns 0 when sheathed or when none of the first seven affinities is positive, and
			// the strict comparison keeps the earliest index on a tie.
			int best = 0, value = 0;
			if (Drawn)
				for (int i = 0; i < 7; i++)
					if (Blade.Affinities[i] > value)
					{
						best = i;
						value = Blade.Affinities[i];
					}

			return best;
		}
	}

	/// <summary>True for a weapon cube.</summary>
	public bool Object => Cube;

	/// <summary>Whether the step from <paramref name="from"/> to <paramref name="next"/> closes in on another body within collision reach.</summary>
	public static bool IsCrowded(BattleFighter moving, bool isAshley, bool carrying, Vector3 from, Vector3 next,
		IEnumerable<(BattleFighter Body, int Radius, Vector3 Position, bool Tilts)> others)
	{
		// The base of the moving body, reaching 128 lower when Ashley carries something.
		float baseY = from.Y - moving.CollisionHeight - (isAshley && carrying ? 128 : 0);
		foreach ((BattleFighter other, int radius, Vector3 position, bool tilts) in others)
		{
			if (other == moving || other.Dead) continue;
			// Bodies that do not tilt are skipped, and for anyone but Ashley so are radius 0 and
			// 1; the overlap below uses the CollisionRadius fields instead.
			if (!tilts || (!isAshley && radius is 0 or 1)) continue;
			int reach = moving.CollisionRadius + other.CollisionRadius;
			// A square test on X and Z with the summed radii, measured from the current position.
			if (Math.Abs(from.X - position.X) > reach) continue;
			if (Math.Abs(from.Z - position.Z) > reach) continue;
			// Vertical overlap needs the other's position at or above the mover's base and the
			// mover's position at or above the other's base.
			if (position.Y < baseY) continue;
			if (from.Y < position.Y - other.CollisionHeight) continue;
			var nextDistance = new Vector2(next.X - position.X, next.Z - position.Z);
			var currentDistance = new Vector2(from.X - position.X, from.Z - position.Z);
			// Only a step that shortens the horizontal distance counts as crowded; e.g. going from
			// 50 to 40 units away returns true, while stepping away or keeping the same distance
			// does not.
			if (nextDistance.LengthSquared() < currentDistance.LengthSquared()) return true;
		}

		return false;
	}

	public int Telegraph => Mind?.Token ?? 0;
	public int Alert => Mind?.AfterRelease ?? 0;

	/// <summary>
	/// Returns the hp actually gained; e.g. at 95/100, healing 10 gains 5, and a negative amount
	/// gains 0.
	/// </summary>
	public int Heal(int amount)
	{
		int gained = Math.Clamp(amount, 0, MaxHp - Hp);
		Hp += gained;
		return gained;
	}

	/// <summary>
	/// Works like Heal but on mp.
	/// </summary>
	public int Restore(int amount)
	{
		int gained = Math.Clamp(amount, 0, MaxMp - Mp);
		Mp += gained;
		return gained;
	}

	/// <summary>A limb's HP; a limb outside Limbs counts as 0.</summary>
	public int LimbHp(int limb) => limb >= 0 && limb < Limbs.Count ? Limbs[limb].Hp : 0;

	/// <summary>Whether a limb is there, alive in its record and armoured, so its armour can drift.</summary>
	public bool Piece(int limb) => limb >= 0 && limb < Limbs.Count && Limbs[limb].MaxHp != 0 && Limbs[limb].Armour.Id != 0;

	/// <summary>Whether the status is set.</summary>
	public bool Has(int status) => status > 0 && status < BattleStatus.Bits.Length && BattleStatus.Bits[status] >= 0 && ((Status >> BattleStatus.Bits[status]) & 1) != 0;

	/// <summary>The icons of the active statuses.</summary>
	public List<int> StatusIcons()
	{
		// Icons are added in table order, not by status number, and statuses outside the table get
		// no icon.
		var icons = new List<int>();
		(int Status, int Icon)[] table =
		[
			(1, 0), (6, 1), (2, 2),
			(7, 3), (3, 4), (8, 5),
			(10, 6), (11, 7), (15, 8),
			(16, 9), (17, 10), (18, 11),
			(13, 12)
		];
		foreach ((int statusBit, int icon) in table)
		{
			if (Has(statusBit)) icons.Add(icon);
		}

		return icons;
	}

	/// <summary>The limb's slot among the limbs with hp, or -1.</summary>
	public int ShownLimb(int record)
	{
		// Counts only limbs with nonzero MaxHp; e.g. MaxHp [10,0,5] maps record 2 to slot 1 and
		// record 1 to -1.
		int slot = 0;
		for (int i = 0; i < Limbs.Count; i++)
		{
			if (Limbs[i].MaxHp == 0) continue;
			if (i == record) return slot;
			slot++;
		}

		return -1;
	}

	/// <summary>The limb's part name index; a limb without a part of its own falls back to the default part names.</summary>
	public int PartNameIndex(int limb)
	{
		if (limb < 0 || limb >= Limbs.Count) return -1;
		// Part is one-based with 0 for none; e.g. limb 3 without a part takes default 5, and limbs
		// from 6 up without a part get -1.
		return Limbs[limb].Part > 0 ? Limbs[limb].Part - 1 : limb < DefaultPartNames.Length ? DefaultPartNames[limb] : -1;
	}

	/// <summary>
	/// Indexed by limb record number.
	/// </summary>
	private static readonly int[] DefaultPartNames = [1, 2, 0, 5, 3, 5];

	/// <summary>The limb record for a shown slot.</summary>
	public int IndexOfLimb(int shown)
	{
		// Does the reverse of ShownLimb, counting limbs with MaxHp above 0.
		int slot = 0;
		for (int i = 0; i < Limbs.Count; i++)
			if (Limbs[i].MaxHp > 0 && slot++ == shown) return i;

		return -1;
	}

	/// <summary>
	/// A bit already set is left alone, so reapplying a status does not restart its timers or stack
	/// its shifts.
	/// </summary>
	public void SetStatus(int bit, IBattleRules rules)
	{
		if ((Status & (1u << bit)) != 0) return;
		Status |= 1u << bit;

// Each group holding the status restarts its timer.

		for (int track = 0; track < 5; track++)
			if ((rules.StatusGroup(track) & (1u << bit)) != 0)
				Timers[track] = rules.Status(BattleStatus.GroupDurations[track]).Baseline;

		// Either pulse status resets the shared pulse timer to its own pulse length.
		if (bit is 14 or 17)
			Timers[5] = rules.Status(bit).Pulse;

		// EffectiveIntelligence already reflects the bit just set.
		int intel = EffectiveIntelligence + Blade.Intelligence;
		if (bit is 19 or 20)
		{
			// 19 and 20 exclude each other, and clearing the other first removes its shift before
			// the new one applies; e.g. intelligence 100 gives 7, which is negative under 19.
			ClearStatus(bit == 19 ? 20 : 19, rules);
			GearShift = Math.Max(0, intel * 7 / 100) * (bit == 19 ? -1 : 1);
			Blade.Strength += GearShift;
			Shield.Strength += GearShift;
			foreach (BattleLimb limb in Limbs)
				if (limb.Armour.Id != 0)
					limb.Armour.Strength += GearShift;
		}

		if (bit is >= 21 and <= 28)
		{
			(int from, int to) = ((bit - 21) % 4) switch { 0 => (1, 3), 1 => (2, 4), 2 => (3, 1), _ => (4, 2) };
			AffinityShift = (from, to, Math.Max(0, intel / 2), bit >= 25);
			Shift(AffinityShift.Amount);
		}
	}

	public void ClearStatus(int bit, IBattleRules rules)
	{
		// Clearing a bit that is not set does nothing, so a shift is undone at most once.
		if ((Status & (1u << bit)) == 0) return;
		Status &= ~(1u << bit);

// A frame timer clears with its group the moment nothing in the group remains.

		for (int track = 0; track < 5; track++)
			if ((Status & rules.StatusGroup(track)) == 0)
				Timers[track] = 0;

		if ((Status & ((1u << 14) | (1u << 17))) == 0)
			Timers[5] = 0;

		if (bit is 19 or 20)
		{
			// Removes the stored shift, so the amount taken off matches what was added even if
			// intelligence has changed since.
			Blade.Strength -= GearShift;
			Shield.Strength -= GearShift;
			foreach (BattleLimb limb in Limbs)
				if (limb.Armour.Id != 0)
					limb.Armour.Strength -= GearShift;

			GearShift = 0;
		}

		if (bit is >= 21 and <= 28)
		{
			// Reverses with the stored from, to and armour flag, then resets the record.
			Shift(-AffinityShift.Amount);
			AffinityShift = default;
		}
	}

	/// <summary>
	/// Adds to the "from" affinity and takes from the "to" affinity; armour covers every limb's
	/// Armour and the Shield, but not the Accessory.
	/// </summary>
	private void Shift(int by)
	{
		(int from, int to, _, bool armour) = AffinityShift;
		var bodies = new List<BattleGear>();
		if (armour)
		{
			foreach (BattleLimb limb in Limbs) bodies.Add(limb.Armour);
			bodies.Add(Shield);
		}
		else
			bodies.Add(Blade);

		foreach (BattleGear body in bodies)
		{
			body.Affinities[from] += by;
			body.Affinities[to] -= by;
		}
	}

	/// <summary>
	/// A lower bit or bit 16 cuts 10% rounded toward zero and wins over the raise bit; e.g. 55
	/// becomes 50 when lowered and 60 when raised.
	/// </summary>
	private int Changed(int value, int lower, int raise) =>
		(Status & ((1u << lower) | 0x10000u)) != 0 ? value - value / 10
			: (Status & (1u << raise)) != 0 ? value + value / 10 : value;

	public int EffectiveStrength => Changed(Strength, 5, 6);
	public int EffectiveIntelligence => Changed(Intelligence, 7, 8);
	public int EffectiveAgility => Changed(Agility, 9, 10);

	/// <summary>One recovery step, run every 30 frames of the clock.</summary>
	public void StepRecovery(int clock, int mending,
		bool drawn, bool isAshley, IBattleRules rules, Func<int, int> random, Func<int, int> bell,
		out int poisonHarm, out bool died)
	{
		poisonHarm = 0;
		died = false;
		// Acts only on multiples of 30, e.g. 90 but not 100, and never for dead fighters or cubes.
		if (clock % 30 != 0 || Dead || Cube) return;

		// At 0 hp, regeneration and status ticks are skipped, but the death check below still
		// runs.
		if (Hp != 0)
		{
			// An out-of-range mending index heals no limb.
			var on = mending >= 0 && mending < Limbs.Count ? Limbs[mending] : null;

			if (drawn)
			{
				// With a weapon drawn, risk drops every 120 frames, mp rises and blade and shield
				// lose 1 every 180, and hp and the mended limb rise every 240.
				if (clock % 120 == 0) Risk = Math.Max(0, Risk - 1);
				if (clock % 180 == 0)
				{
					Restore(1);
					Blade.Lose(1);
					Shield.Lose(1);
				}

				if (clock % 240 == 0)
				{
					Heal(1);
					if (on != null) on.Hp = Math.Min(on.MaxHp, on.Hp + 1);
				}
			}
			else
			{
				// Sheathed, risk drops every 30 frames unless Status bit 3 is set, in which case
				// it drops every 120; mp rises every 60 and hp every 120.
				if ((Status & 8u) == 0 || clock % 120 == 0)
					Risk = Math.Max(0, Risk - 1);
				if (clock % 60 == 0) Restore(1);
				if (clock % 120 == 0)
				{
					Heal(1);
					if (on != null) on.Hp = Math.Min(on.MaxHp, on.Hp + 1);
				}
			}

			// Status ticks at every 60-frame mark, so each timer count spans 60 frames of clock
			// here.
			if (clock % 60 == 0)
				poisonHarm = TickStatus(isAshley, rules, random, bell);
		}

		// Reported at every 60-frame mark while hp is 0, including when the poison tick just
		// emptied it.
		if (clock % 60 == 0 && Hp == 0) died = true;
	}

	/// <summary>Runs the status timers down: the group timers, the pulse timer, then the limb checks.</summary>
	public int TickStatus(bool isAshley, IBattleRules rules, Func<int, int> random, Func<int, int> bell)
	{
		// A group timer reaching zero clears each member bit through ClearStatus, which also
		// undoes any gear or affinity shift; timers already at 0 do not tick.
		int damage = 0;
		for (int track = 0; track < 5; track++)
			if (Timers[track] != 0 && --Timers[track] == 0)
			{
				uint members = rules.StatusGroup(track);
				for (int bit = 0; bit < 32; bit++)
				{
					if ((members & (1u << bit)) != 0)
						ClearStatus(bit, rules);
				}
			}

		// Bit 14 wins over 17, and with neither set the timer stays at 0; e.g. poison at Hp 200
		// takes 10 plus random(6), at least 1, with hp floored at 0.
		if (Timers[5] != 0 && --Timers[5] == 0)
		{
			if ((Status & (1u << 14)) != 0)
			{
				Timers[5] = rules.Status(14).Pulse;
				int amount = Hp / 20 + random(6);
				if (amount <= 0) amount = 1;
				Hp = Hp < amount ? 0 : Hp - amount;
				damage = amount;
			}
			else if ((Status & (1u << 17)) != 0)
			{
				Timers[5] = rules.Status(17).Pulse;
				// E.g. MaxHp 100 gives 3 plus bell(5), which may be negative; limbs get an eighth
				// of that, so amounts under 8 leave them unchanged.
				int amount = MaxHp / 20 - 2 + bell(5);
				Hp = Math.Clamp(Hp + amount, 0, MaxHp);
				foreach (BattleLimb limb in Limbs)
					if (limb.MaxHp != 0) limb.Hp = Math.Clamp(limb.Hp + amount / 8, 0, limb.MaxHp);
			}
		}

		if ((Status & (1u << 4)) != 0 && SlowingLimbs is (int la, int lb)
			&& (LimbHp(la) >= 2 || LimbHp(lb) >= 2))
			ClearStatus(4, rules);
		// For Ashley, when the first slowing limb is nonzero, each of limbs 0-3 with 2 hp or more
		// clears its own crippled bit.
		if (isAshley && SlowingLimbs is ({ } lx, _) && lx != 0)
			for (int limb = 0; limb < 4; limb++)
				if (LimbHp(limb) >= 2) ClearStatus(rules.CrippledBit(limb), rules);
		return damage;
	}

	/// <summary>Plays recovery and the status timers forward by a number of frames.</summary>
	public void ProjectForward(int frames, int clock, IBattleRules rules)
	{
		// E.g. 1024 frames give 32 + 2 = 34.
		int slow = frames / 32 + frames / 512;
		if (clock >= 2881)
		{
			foreach (BattleLimb limb in Limbs)
				limb.Hp = Math.Min(limb.Hp + 2, limb.MaxHp);
		}

		// The same slowing-limb rule as in TickStatus, but the bit is masked off directly.
		if (SlowingLimbs is (int sa, int sb) && ((sa < Limbs.Count && Limbs[sa].Hp >= 2) || (sb < Limbs.Count && Limbs[sb].Hp >= 2)))
			Status &= ~(1u << 4);
		// E.g. 600 frames give Hp +4, and spans under 120 frames leave hp alone; mp works the same
		// over 180-frame spans.
		if (frames / 120 > 0)
			Hp = Math.Min(Hp - 1 + frames / 120, MaxHp);
		if (frames / 180 > 0)
			Mp = Math.Min(Mp - 1 + frames / 180, MaxMp);
		if (Has(16))
			Hp = Math.Max(0, Hp - slow / rules.Status(BattleStatus.Bit(16)).Pulse * (MaxHp * 5) / 100);
		if (Has(13))
			Hp = Math.Min(MaxHp, Math.Max(0, Hp + slow / rules.Status(BattleStatus.Bit(13)).Pulse * (MaxHp * 5) / 100));
		for (int track = 0; track < 5; track++)
		{
			uint members = rules.StatusGroup(track);
			// A whole group is masked off at once; Timers and the gear or affinity shifts are not
			// touched here.
			if ((Status & members) != 0 && Timers[track] * 30 <= clock)
				Status &= ~members;
		}
	}

	/// <summary>
	/// True while the mover is busy, a hop is under way, or the mind is settling, settled or
	/// jumping.
	/// </summary>
	public bool BodyBusy => Mover?.Busy == true || HopState != 0 || Mind is { } mind && (mind.Settling != 0 || mind.Settled || mind.Jump != 0);

	/// <summary>
	/// A null object or missing key gives the fallback; the other readers below follow the same
	/// rule.
	/// </summary>
	internal static int GetInt(JsonObject? o, string k, int fallback = 0) => o?[k]?.GetValue<int>() ?? fallback;

	internal static long GetLong(JsonObject? o, string k, long fallback = 0L) => o?[k]?.GetValue<long>() ?? fallback;

	internal static string GetString(JsonObject? o, string k, string fallback = "") => o?[k]?.GetValue<string>() ?? fallback;

	internal static bool GetBool(JsonObject? o, string k, bool fallback = false) => o?[k]?.GetValue<bool>() ?? fallback;
}
