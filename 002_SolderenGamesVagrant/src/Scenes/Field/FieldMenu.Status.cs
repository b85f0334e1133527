/*
 * Drives the field menu's Status screen and builds what it draws. Each frame, StepStatus reads
 * button presses and moves between several modes. The modes are browsing limb rows, body pads and
 * icons; an equipment slot picker with a worn-item page; a limb's defence pages; model rotation;
 * and switching party members. Each branch ends with RefreshPage, and StatusScreen then turns the
 * shared selection fields into an ItemMenu.Status. StatusScreen also clamps those fields again.
 * ShownLimb and IndexOfLimb convert between a limb's record index and its visible row, where rows
 * skip limbs with zero max HP.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Solderen.Games.Vagrant.Scenes;
using Solderen.Games.Vagrant.Scenes.Field;
using Array = Godot.Collections.Array;
using Dictionary = Godot.Collections.Dictionary;
using Combatant = Solderen.Games.Vagrant.Battle.FieldBattleController<Solderen.Games.Vagrant.Scenes.Field.EventActor>.Combatant;

namespace Solderen.Games.Vagrant.Scenes.Field
{
	public sealed partial class FieldMenu : PanelContainer
	{
		/// <summary>Steps the Status screen; false once it closes.</summary>
		private bool StepStatus(Func<string, bool> pressed)
		{
			// Triangle closes the whole menu from any Status mode, and it is the only path that
			// returns false.
			if (pressed("ps_triangle"))
			{
				_view.MenuSound(6);
				Show(false);
				return false;
			}
			// _statusEquip 1 is the slot picker and 2 is the worn item's stat pages. Square cycles
			// those pages 0, 1, 2 and back to 0, and cross steps back to the picker.
			if (_statusEquip > 0)
			{
				if (_statusEquip == 2)
				{
					if (pressed("ps_square"))
					{
						_statPage = (_statPage + 1) % 3;
						_view.MenuSound(4);
					}
					if (pressed("ps_cross"))
					{
						_statusEquip = 1;
						_view.MenuSound(6);
					}
					RefreshPage();
					return true;
				}
				int dir = (pressed("ps_down") ? 1 : 0) - (pressed("ps_up") ? 1 : 0);
				if (dir != 0)
				{
					// Adding 8 before the modulo keeps the wrap non-negative, so moving up from
					// slot 0 gives (0 - 1 + 8) % 8 = 7.
					_slot = (_slot + dir + 8) % 8;
					_view.MenuSound(4);
				}
				if (pressed("ps_circle"))
				{
					// The item page only opens for a slot that has something worn; an empty slot
					// plays the refusal sound.
					if (Worn(_slot) != null)
					{
						_statusEquip = 2;
						_statPage = 0;
						_view.MenuSound(5);
					}
					else
						_view.MenuSound(7);
				}
				else if (pressed("ps_cross"))
				{
					_view.MenuSound(6);
					_statusEquip = 0;
					// Leaving the picker puts the cursor on the row for the slot's limb. ShownLimb
					// returns -1 for a hidden limb, and the clamp turns that into row 0.
					var own = _view.Battle?.Ashley;
					if (own != null)
						_statusChosen = Math.Clamp(ShownLimb(own, SlotLimbs[_slot]), 0,
								Math.Max(0, StatusLimbs(own).Count - 1));
				}
				RefreshPage();
				return true;
			}
			if (pressed("ps_cross") && _defencePage < 0)
			{
				_view.MenuSound(6);
				_page = -1;
				_items.ShowAshley(null, "");
				RefreshPage();
				return true;
			}
			// This checks held actions rather than fresh presses, so the model keeps turning by 64
			// per axis each frame while L2 is held.
			if (Input.IsActionPressed("ps_l2"))    // inspect: rotate the model
			{
				int turn = (Input.IsActionPressed("ps_right") ? 64 : 0) - (Input.IsActionPressed("ps_left") ? 64 : 0);
				int tilt = (Input.IsActionPressed("ps_down") ? 64 : 0) - (Input.IsActionPressed("ps_up") ? 64 : 0);
				if (turn != 0 || tilt != 0)
					_items.TurnModel(turn, tilt);
				RefreshPage();
				return true;
			}
			var battle = StatusWho;
			if (battle == null)
			{
				RefreshPage();
				return true;
			}
			bool ashley = battle == _view.Battle?.Ashley;
			int rows = StatusLimbs(battle).Count;
			if (_defencePage < 0 && (pressed("ps_l1") || pressed("ps_r1")))   // next party member
			{
				var fighters = StatusFighters();
				if (fighters.Count > 1)
				{
					// IndexOf gives -1 for a combatant not in the list, and Max turns that into
					// index 0. R1 adds 1, while L1 adds Count - 1, which steps back one place with
					// the wrap.
					int at = Math.Max(0, fighters.IndexOf(battle));
					var next = fighters[((at + (pressed("ps_r1") ? 1 : fighters.Count - 1)) % fighters.Count)];
					_statusWho = next;
					_view.MenuSound(4);
					// Ashley's model uses her battle set and everyone else uses their field set,
					// both with the "_1" suffix.
					_items.ShowAshley(next.Actor, next == _view.Battle?.Ashley ? next.BattleSet + "_1" : next.Set + "_1");
					_statusChosen = Math.Min(_statusChosen, Math.Max(0, StatusLimbs(next).Count - 1));
				}
				RefreshPage();
				return true;
			}
			// _defencePage 1 shows 7 affinity rows and 2 shows 3 type rows. L1 and R1 change the
			// limb here, and Math.Max(1, rows) keeps the modulo from dividing by zero.
			if (_defencePage > 0)
			{
				if (pressed("ps_cross"))
				{
					_view.MenuSound(6);
					_defencePage = -1;
					RefreshPage();
					return true;
				}
				int was = _statusChosen, wasRow = _defenceRow;
				if (pressed("ps_l1"))
					_statusChosen = (_statusChosen + rows - 1) % Math.Max(1, rows);
				if (pressed("ps_r1"))
					_statusChosen = (_statusChosen + 1) % Math.Max(1, rows);
				int rowCount = _defencePage == 1 ? 7 : 3;
				_defenceRow = Math.Min(_defenceRow, rowCount - 1);
				if (pressed("ps_up"))
					_defenceRow = (_defenceRow + rowCount - 1) % rowCount;
				if (pressed("ps_down"))
					_defenceRow = (_defenceRow + 1) % rowCount;
				if (pressed("ps_square"))
				{
					// 3 - page swaps between pages 1 and 2. The row is clamped afterwards because
					// page 2 has fewer rows.
					_defencePage = 3 - _defencePage;
					_defenceRow = Math.Min(_defenceRow, (_defencePage == 1 ? 7 : 3) - 1);
					_view.MenuSound(4);
				}
				if (_statusChosen != was || _defenceRow != wasRow)
					_view.MenuSound(4);
				RefreshPage();
				return true;
			}
			var icons = StatusIcons(battle);
			// Steps are numbered 0 up, 1 down, 2 left and 3 right, matching the columns of
			// StatusMoves.
			int step = pressed("ps_up") ? 0 : pressed("ps_down") ? 1 : pressed("ps_left") ? 2 : pressed("ps_right") ? 3 : -1;
			if (step >= 0)
			{
				int was = _statusChosen, wasIcon = _statusIcon;
				// Selection 13 is the icon strip. Left and right move between icons, and up, or
				// right past the last icon, returns to pad 6.
				if (_statusChosen == 13)
				{
					if (step == 2 && _statusIcon > 0)
						_statusIcon--;
					else if (step == 3 && _statusIcon + 1 < icons.Count)
						_statusIcon++;
					else if (step == 0 || step == 3) _statusChosen = 6;   // back to the body
				}
				else
				{
					int next = StatusMoves[_statusChosen][step];
					// A move onto a limb row that this combatant lacks goes to pad 6 when moving
					// down. Otherwise it goes to the last real row, or stays put if there are no
					// rows.
					if (next < 6 && next >= rows)   // an empty limb row borrows a party pad
						next = step == 1 ? 6 : rows > 0 ? rows - 1 : _statusChosen;
					if (next == 13 && icons.Count == 0)
						next = _statusChosen;
					if (next == 13)
						_statusIcon = 0;
					_statusChosen = next;
				}
				if (_statusChosen != was || _statusIcon != wasIcon)
					_view.MenuSound(4);
			}
			if (pressed("ps_square"))      // view the highlighted limb's types and affinities
			{
				// The defence pages and equipping are only for Ashley with a limb row highlighted.
				if (_statusChosen < rows & ashley)
				{
					_view.MenuSound(5);
					_defencePage = 1;
					_defenceRow = 0;
				}
				else
					_view.MenuSound(7);
			}
			if (pressed("ps_circle"))      // equip the highlighted limb's row
			{
				if (_statusChosen < rows & ashley)
				{
					_view.MenuSound(5);
					_statusEquip = 1;
					// Equipment slots from 2 onward follow limb record order, so limb record 0
					// opens slot 2.
					_slot = 2 + IndexOfLimb(battle, _statusChosen);
				}
				else
					_view.MenuSound(7);
			}
			RefreshPage();
			return true;
		}

		/// <summary>The shown limbs, as <see cref="ItemMenu.StatusLimb"/>s - every limb
		/// with hit points, under the localized limb names.</summary>
		private List<ItemMenu.StatusLimb> StatusLimbs(Combatant who)
		{
			// The limb_names index is PartNameIndex + 1, and an index outside that array gives an
			// empty name.
			var parts = _view.Content.Data("status_menu")["limb_names"].AsGodotArray();
			var rows = new List<ItemMenu.StatusLimb>();
			for (int i = 0; i < who.Limbs.Count; i++)
			{
				var limb = who.Limbs[i];
				if (limb.MaxHp == 0)
					continue;
				int part = FieldBattle.PartNameIndex(who, i) + 1;
				// Condition runs from 0 (below 2 HP) to 4 (full). With MaxHp 40, HP 9 gives 1
				// because 36 < 40, HP 25 gives 2 because 100 < 120, and HP 35 gives 3.
				int condition = limb.Hp < 2 ? 0 : limb.Hp * 4 < limb.MaxHp ? 1 : limb.Hp * 4 < limb.MaxHp * 3 ? 2 : limb.Hp < limb.MaxHp ? 3 : 4;
				rows.Add(new ItemMenu.StatusLimb(part > 0 && part < parts.Count ? parts[part].AsString() : "", condition, limb.Bone));
			}
			return rows;
		}

		/// <summary>The Status screen for who this frame is: the window texts, the limb
		/// rows and icons, and the open pages.</summary>
		private ItemMenu.Status StatusScreen()
		{
			var texts = _view.Content.Data("status_menu")["strings"].AsGodotArray();
			var who = StatusWho;
			// Full details are shown for Ashley or for a combatant that has been analyzed.
			bool ashleyShown = who == _view.Battle?.Ashley || who.Analyzed;
			var limbs = StatusLimbs(who);
			var icons = StatusIcons(who);
			string[] conditions = _view.Content.Data("status_menu")["conditions"].AsStringArray();
			Color[] conditionColours = _view.Content.Data("status_menu")["condition_colours"].AsGodotArray()
					.Select(v =>
					{
						var c = v.AsGodotArray();
						return Color.Color8((byte)c[0].AsInt32(), (byte)c[1].AsInt32(), (byte)c[2].AsInt32());
					})
					.ToArray();
			int[] iconIndex = _view.Content.Data("status_menu")["icons"].AsInt32Array();
			var registers = _view.Content.Has("equip_labels") ? _view.Content.Data("equip_labels") : new Dictionary();
			var words = registers.GetValueOrDefault("stats", new Array()).AsGodotArray();
			string Word(int i) => i < words.Count ? words[i].AsString() : "";
			// Each stat pairs its label with the base value and the effective value.
			var stats = new[]
			{
				(Word(0), who.Strength, who.EffectiveStrength),
				(Word(1), who.Intelligence, who.EffectiveIntelligence),
				(Word(2), who.Agility, who.EffectiveAgility)
			};
			// These clamps also write back to the selection state, fixing a cursor left on a row
			// or icon that no longer exists.
			if (_statusChosen < 6 && _statusChosen >= limbs.Count)
				_statusChosen = Math.Max(0, limbs.Count - 1);
			if (_statusChosen == 13 && icons.Count == 0)
				_statusChosen = 6;
			_statusIcon = Math.Clamp(_statusIcon, 0, Math.Max(0, icons.Count - 1));
			string above = "";
			if (_statusChosen < 6 && _statusChosen < limbs.Count)
			{
				var partNames = _view.Content.Has("battle_text") ? _view.Content.Data("battle_text")["parts"].AsGodotArray() : new Array();
				// Unlike the limb_names lookup, battle_text parts are indexed by PartNameIndex
				// without the + 1.
				int part = FieldBattle.PartNameIndex(who, IndexOfLimb(who, _statusChosen));
				string partName = part < 0 || part >= partNames.Count
						? ""
						: partNames[part].AsGodotDictionary()["text"].AsString();
				above = SystemBox.Fill(texts[Reclaim].AsGodotDictionary(), new[]
						{
							partName,
							SystemBox.Entry(texts, 13 + limbs[_statusChosen].Condition)
						});
			}
			ItemMenu.Defences defences = null;
			if (_defencePage > 0 && _statusChosen < limbs.Count)
			{
				var limb = who.Limbs[IndexOfLimb(who, _statusChosen)];
				var pages = registers.GetValueOrDefault("pages", new Array()).AsStringArray();
				var rowNames = registers.GetValueOrDefault(_defencePage == 1 ? "affinities" : "types", new Array()).AsStringArray();
				// Affinities use the first 7 entries, while types use entries 1 to 3, because the
				// range end 4 is excluded.
				int[] values = _defencePage == 1
						? limb.Affinities[..7]
						: limb.Types[1..4];
				defences = new ItemMenu.Defences(_defencePage, pages,
						new[] { false, true, true }, rowNames, values, _defenceRow);
				above = SystemBox.Entry(texts, (_defencePage == 1 ? 50 : 57) + _defenceRow);
			}
			else if (_statusChosen is >= 6 and <= Chest)
				above = SystemBox.Entry(texts, _statusChosen - 6);
			else if (_statusChosen == 13 && icons.Count > 0)
				above = SystemBox.Entry(texts, 18 + icons[_statusIcon]);
			return new ItemMenu.Status(who.Hp, who.MaxHp, who.Mp, who.MaxMp, who.Risk, limbs,
					conditions, conditionColours, icons, iconIndex,
					registers.GetValueOrDefault("org_eqp", "").AsString(), stats,
					_statusChosen, _statusIcon, above, defences, who.Name, ashleyShown);
		}

		/// <summary>Limb record to shown row, limbs with no hit points do not count;
		/// -1 for a record the combatant does not have.</summary>
		private static int ShownLimb(Combatant who, int record)
		{
			// Only limbs with max HP count toward the row number. With MaxHp values [10, 0, 8],
			// record 2 is row 1 and record 1 gives -1.
			int shown = 0;
			for (int i = 0; i < who.Limbs.Count; i++)
			{
				if (who.Limbs[i].MaxHp == 0)
					continue;
				if (i == record)
					return shown;
				shown++;
			}
			return -1;
		}

		/// <summary>Shown row to limb record.</summary>
		private static int IndexOfLimb(Combatant who, int shown)
		{
			int at = 0;
			for (int i = 0; i < who.Limbs.Count; i++)
				if (who.Limbs[i].MaxHp > 0 && at++ == shown)
					return i;
			return -1;
		}
	}
}
