using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Solderen.Games.Vagrant.Battle;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Field
{
    /// <summary>
    /// Menu sound selected by one page step.
    /// </summary>
    public enum MenuSound
    {
        /// <summary>
        /// None is 0, the default. Values run from None 0 to Invalid 4 in the same order as
        /// StatusScreenSound, so an integer cast between the two keeps the member. ReclaimSound and
        /// WeaponNamingSound match only up to Leave 3 and have no Invalid.
        /// </summary>
        None,
        Change,
        Select,
        Leave,
        Invalid
    }

    /// <summary>
    /// Field services used by the menu pages.
    /// </summary>
    public interface IFieldMenuHost
    {
        /// <summary>
        /// Loaded room content.
        /// </summary>
        FieldContent Content { get; }

        /// <summary>
        /// Runtime equipment/gadget state.
        /// </summary>
        FieldInventory Inventory { get; }

        /// <summary>
        /// Live event-flag table.
        /// </summary>
        int[] Flags { get; }

        /// <summary>
        /// Per-Art kill counters.
        /// </summary>
        int[] ArtKills { get; }

        /// <summary>
        /// Available ability points.
        /// </summary>
        int AbilityPoints { get; }

        /// <summary>
        /// Abilities-reclaimed count.
        /// </summary>
        int AbilitiesReclaimed { get; }

        /// <summary>
        /// Elapsed play frames.
        /// </summary>
        long PlayFrames { get; }

        /// <summary>
        /// Current scene id.
        /// </summary>
        int RoomScene { get; }

        /// <summary>
        /// Current zone id.
        /// </summary>
        int Zone { get; }

        /// <summary>
        /// Current map id.
        /// </summary>
        int Map { get; }

        /// <summary>
        /// Last entered save marker.
        /// </summary>
        int EnteredMarker { get; }

        /// <summary>
        /// Current yaw to restore on menu exit.
        /// </summary>
        float CameraYaw { get; }

        /// <summary>
        /// Save-point reference.
        /// </summary>
        int SavePoint { get; }

        /// <summary>
        /// Container location in the current room.
        /// </summary>
        int ContainerLocation { get; }

        /// <summary>
        /// Workshop mode.
        /// </summary>
        int WorkshopKind { get; }

        /// <summary>
        /// Whether a workshop page is open.
        /// </summary>
        bool Workshop { get; }

        /// <summary>
        /// Whether the weapon is drawn for battle.
        /// </summary>
        bool BattleDrawn { get; }

        /// <summary>
        /// Ashley's battle fighter.
        /// </summary>
        Solderen.Games.Vagrant.Battle.BattleFighter Ashley { get; }

        /// <summary>
        /// Fighters listed on the status screen.
        /// </summary>
        IReadOnlyList<Solderen.Games.Vagrant.Battle.BattleFighter> StatusFighters();

        /// <summary>
        /// Battle-slot order for chain abilities, or null.
        /// </summary>
        int[] ChainSlots { get; }

        /// <summary>
        /// Battle-slot order for defense abilities, or null.
        /// </summary>
        int[] DefenseSlots { get; }

        /// <summary>
        /// Whether an action button was just pressed.
        /// </summary>
        bool IsActionPressed(string action);

        /// <summary>
        /// Whether the settings sub-page is open.
        /// </summary>
        bool SettingsVisible { get; }

        /// <summary>
        /// Opens the settings page.
        /// </summary>
        void OpenSettings();

        /// <summary>
        /// Whether a memory-card page is open.
        /// </summary>
        bool CardsOpen { get; }

        /// <summary>
        /// Opens the Load page.
        /// </summary>
        void OpenCardsLoad(bool fadeOut);

        /// <summary>
        /// Opens the Save page at a location.
        /// </summary>
        void OpenCardsSave(int location, bool access = false);

        /// <summary>
        /// Steps the open memory-card page by one frame.
        /// </summary>
        int StepCards(Func<string, bool> pressed);

        /// <summary>
        /// Called after a memory-card load attempt.
        /// </summary>
        void AfterCardLoaded(bool loaded);

        /// <summary>
        /// Hides or restores HUD elements.
        /// </summary>
        void CoverHud(bool hidden, bool window = false, bool banner = false);

        /// <summary>
        /// Dims or restores the field render layer.
        /// </summary>
        void DimField(float alpha);

        /// <summary>
        /// Plays one menu sound.
        /// </summary>
        void MenuSound(int id);

        /// <summary>
        /// Current message text.
        /// </summary>
        string SystemBoxText { get; set; }

        /// <summary>
        /// Opens one message window.
        /// </summary>
        void OpenSystemBox(int lines, int header, bool centred);

        /// <summary>
        /// Shows a message.
        /// </summary>
        void Message(string text, int header = 0, int lines = 4, int frames = 90, bool centred = true);

        /// <summary>
        /// Shows an announcement.
        /// </summary>
        void Announce(int index, string arg);

        /// <summary>
        /// Localised item name.
        /// </summary>
        string ItemName(int id);

        /// <summary>
        /// Whether a resident asset exists.
        /// </summary>
        bool HasAsset(string name);

        /// <summary>
        /// Whether any destination is currently valid.
        /// </summary>
        bool TeleportAvailable { get; }

        /// <summary>
        /// Teleport destination choices.
        /// </summary>
        List<int> TeleportChoices { get; }

        /// <summary>
        /// Validates one destination.
        /// </summary>
        bool CanTeleport(int destination);

        /// <summary>
        /// Current selector cost.
        /// </summary>
        int TeleportCost(int destination);

        /// <summary>
        /// Confirms a destination.
        /// </summary>
        bool Teleport(int destination);

        /// <summary>
        /// Casts a spell.
        /// </summary>
        string Cast(int spell, Action onCast = null);

        /// <summary>
        /// Uses one mastered Art.
        /// </summary>
        string UseArt(int art);

        /// <summary>
        /// Reclaims one Art.
        /// </summary>
        void ReclaimArt(int art);

        /// <summary>
        /// Reclaims one ability.
        /// </summary>
        void ReclaimAbility(int id);

        /// <summary>
        /// Equips a mounted weapon.
        /// </summary>
        void Equip(WeaponAssembly weapon);

        /// <summary>
        /// Unequips the active weapon.
        /// </summary>
        void Unequip();

        /// <summary>
        /// Wears or directly reuses a held attachment record.
        /// </summary>
        string Wear(JsonObject record, int? arm = null);

        /// <summary>
        /// Restores one named baseline limb to bare hand.
        /// </summary>
        void TakeOff(int limb);

        /// <summary>
        /// Refits a weapon after a change.
        /// </summary>
        void Refit(WeaponAssembly holder, bool inUse);

        /// <summary>
        /// Called after a finished repair.
        /// </summary>
        void OnRepaired(JsonObject record);

        /// <summary>
        /// Records a field action.
        /// </summary>
        void Acted(int action);

        /// <summary>
        /// Battle effect resource id selected by an item.
        /// </summary>
        void PlayConsumableEffect(int visual, bool seeTraps);

        /// <summary>
        /// Runs a battle action outside battle.
        /// </summary>
        BattleOutcome UseBattleAction(int action);

        /// <summary>
        /// Enters singleton item targeting.
        /// </summary>
        bool AimConsumable(JsonObject definition, Func<string> apply);

        /// <summary>
        /// Number of chests in the current room data.
        /// </summary>
        int ChestCount();

        /// <summary>
        /// One generic take occurrence.
        /// </summary>
        bool TakeFromChest(int index);

        /// <summary>
        /// Entries in the current chest.
        /// </summary>
        List<GadgetBagEntry> ChestEntries();

        /// <summary>
        /// Item menu controller.
        /// </summary>
        ItemMenuController Items { get; }

        /// <summary>
        /// Shows one fighter's inventory model.
        /// </summary>
        void ShowStatusModel(Solderen.Games.Vagrant.Battle.BattleFighter fighter, bool isAshley);

        /// <summary>
        /// Shows or hides the live Ashley model.
        /// </summary>
        void ShowAshleyModel(bool visible);

        /// <summary>
        /// Makes sure the manual atlas is loaded.
        /// </summary>
        bool EnsureManualAtlas(string imageName);
    }

    /// <summary>
    /// Result of one Arts page step.
    /// </summary>
    public enum ArtsAction
    {
        /// <summary>
        /// Stay is 0, so a step result that is never assigned reads as Stay.
        /// </summary>
        Stay,
        LeavePage,
        UseArt
    }

    /// <summary>
    /// Result of one magic page step.
    /// </summary>
    public enum MagicAction
    {
        /// <summary>
        /// Stay is 0, the default. Member order fixes the values: LeavePage 1, CastSpell 2,
        /// Teleport 3.
        /// </summary>
        Stay,
        LeavePage,
        CastSpell,
        Teleport
    }

    /// <summary>
    /// Result of one container page step.
    /// </summary>
    public enum ContainerAction
    {
        /// <summary>
        /// Stay is 0, the default. The values run in declared order up to CommitTransfer 5, so
        /// inserting a member renumbers every later one.
        /// </summary>
        Stay,
        Close,
        EnterAccess,
        OpenSave,
        LoadEntries,
        CommitTransfer
    }

    /// <summary>
    /// Event raised by the reclaim page.
    /// </summary>
    public enum ReclaimEvent
    {
        /// <summary>
        /// None is 0 and is the default, so an unassigned event raises nothing. Close is 4.
        /// </summary>
        None,
        ShowArt,
        ShowAllLearned,
        ShowAbility,
        Close
    }

    /// <summary>
    /// Sound selected by the reclaim page.
    /// </summary>
    public enum ReclaimSound
    {
        /// <summary>
        /// Matches MenuSound value for value from None 0 to Leave 3.
        /// </summary>
        None,
        Change,
        Select,
        Leave
    }

    /// <summary>
    /// Outcome of weapon naming.
    /// </summary>
    public enum WeaponNamingOutcome
    {
        /// <summary>
        /// Ongoing is 0, so an outcome that is never assigned reads as Ongoing.
        /// </summary>
        Ongoing,
        Confirmed,
        Cancelled
    }

    /// <summary>
    /// Sound selected by weapon naming.
    /// </summary>
    public enum WeaponNamingSound
    {
        /// <summary>
        /// Matches MenuSound from None 0 to Leave 3, with no Invalid member.
        /// </summary>
        None,
        Change,
        Select,
        Leave
    }

    /// <summary>
    /// Event raised by the workshop page.
    /// </summary>
    public enum WorkshopEvent
    {
        /// <summary>
        /// None is 0, the default. The 21 members take implicit values 0 to 20 in the order listed,
        /// so inserting one shifts every later event's integer.
        /// </summary>
        None,
        Closed,
        ClearAssembly,
        ClearBlade,
        ClearGrip,
        ClearGemSlot,
        PickBlade,
        PickGrip,
        PickGem,
        CommitAssemble,
        PickCombineFirst,
        PreviewCombineSecond,
        CommitCombine,
        ClearCombineFirst,
        ClearCombineSecond,
        PickTarget,
        ClearTarget,
        AttachGem,
        RepairAll,
        Disassemble,
        RenameTarget
    }
}
