namespace Solderen.Games.Vagrant.Field;

/// <summary>
///     The part of a field menu the PSX draws: the rows (what the boxes render from <c>list[0x1c+n]</c>) plus
///     whether to lead with the field menu's title header — a scrolled journal screen shows its record pages
///     band-cleared at title depth (below the headered menu) and uses the list for its footer, while a
///     direct-opened journal screen still leads with the title.
/// </summary>
/// <param name="Entries">The visible rows (just the top window of the textbox, when the screen is scrolled).</param>
/// <param name="Chosen">Highlighted row (0-based; collapsed to the top row when the screen is scrolled).</param>
/// <param name="Header">The touched record's footer string (the 0x800ce8bc caption — <c>HEADERS[BTL_DAT[18*i+14]]</c>).</param>
/// <param name="Help">Help text drawn in the info box (set <c>0x8009d98c</c>).</param>
/// <param name="Note">Note head + description (the Note stamp 13 box, for Art Tips note fetches).</param>
/// <param name="Prompt">(window-column, row) the confirm prompt segment is printed at (world/square menus).</param>
/// <param name="Titled">
///     The menu works under a window title — the journal's 128-sector records window says
///     <c>"RECORD 1-" … "RECORD 4R+-"</c> (headers[17–20] OR-ed with the 1-based, zero-padded chapter digit),
///     which suppressed the help window and scrolled the left text box past its instant-snap depth.
/// </param>
/// <param name="Sub">(0x800a0002 temp label, hide flag) of the authored sub-window shut just before this
/// stage draws (the prologue sprint's Left/Right intro rounds each topped a done round's sub box),
/// or null when none is hidden this stage.</param>
/// <param name="Kinds">
///     Parallel to <see cref="Entries" />: the per-row draw flags bit 3 (set 7 — a title zone band on the
///     textbox, stamp 7's subject cell) and bit 4 (0x7034/0x7035 — the unavailable-look timer, the Note/Media
///     etc. zone members), bucketed to the flags' 0x36 frame cadence; any other bit raises (empty ⇒ all zero).
/// </param>
/// <param name="Cost">
///     Of the chosen art in the <see cref="Help" /> description — the art-select right-list cost line reads
///     <c>" " + (uint)&amp;0x800ce83d</c> then the "Use" caption (§9.4 line 2455). Null outside the list's
///     owners, whose help text never carries a cost line.
/// </param>
/// <param name="Icons">
///     Parallel to <see cref="Entries" />: that per-row icon, a flat <c>2 * rows</c> groups ordered
///     (<c>0x800ce20c</c> type, <c>0x800ce20e</c> index) — unset (0, 0) reads as the ordinary token, since
///     the cost line's record may never run in a tutorial trip — or <b>null</b> when no owner sets the
///     globals. Rows whose kind (case 8/9/10) reads entry index 0 still under the last owner's value, or
///     index ≥ 0x100 under the repeated (x, y) cost token, have no typed raiser and are unpinnable.
///     <see cref="SessionGuideState.ListIconSample" /> reads the globals raw — the conventional off-board
///     palette falls at x = <c>DrawContext.FlushIndex</c>.
/// </param>
/// <param name="Buttons">
///     Parallel to <see cref="Entries" />: the PSX icon-VRAM manifest index (&lt; 40 = UV base-0xa0 crop,
///     ≥ 130 = base-0x130 crop on CLUT 36) of the row's overlay icon, or -1 when no set-16 icon reads
///     VRAM (unpinnable). The VRAM texture Composite is the current PS1 page
///     (0x92a/0x930) at CLUT 40 over the journal page (0xa0/0x130); the arts
///     overlay's ICON_GRD_CrossOvered glyphs (record 185 set 16 0x100) are CLUT-28
///     but still draw magenta there — action glyphs (Relink) are PAD CLUT 0xe
///     plus a per-entry blue give/receive strip over the PAD glyph.
/// </param>
public sealed record MenuListPage(
    System.Collections.Generic.IReadOnlyList<string> Entries,
    int Chosen,
    string? Header = null,
    string? Help = "",
    (string Head, string Body)? Note = null,
    (float X, float Y)? Prompt = null,
    bool Titled = true,
    (string Temp, int Hide)? Sub = null,
    System.Collections.Generic.IReadOnlyList<int>? Kinds = null,
    (string Noun, string Unit)? Cost = null,
    System.Collections.Generic.IReadOnlyList<int>? Icons = null,
    bool? HeaderDimmed = null,
    System.Collections.Generic.IReadOnlyList<int>? Buttons = null);
