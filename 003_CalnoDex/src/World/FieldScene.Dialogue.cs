/*
 * Runs a field scene's dialogue panels and their shaped frames, a screen-distortion pass, and a
 * gradient sky dome. Dialogue state is kept in dictionaries keyed by actor id. Closing, cancelling
 * or replaying a dialogue puts completions for registered waits into a serial-ordered queue, and
 * NotifyDialogueCompletions drains that queue once no advance or notification is in progress.
 * Screen-distortion waits live in a preallocated slot array with a free-slot stack and a doubly
 * linked list; PrepareScreenDistortionWaits reserves it, and FinishScreenDistortionWaits drains it
 * when the pass stops. PrepareScreenDistortion must build a mesh for a grid size before
 * SetScreenDistortion or SetScreenDistortionWave can use that size.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using CalnoDex.Flow;

namespace CalnoDex.World;

public partial class FieldScene
{
/// <summary>
/// Recolours each of the five stored dome bands by applying Scale, adding a grey term, adding
/// Offset, clamping to 0..1 and converting from sRGB to linear before upload. It returns silently
/// when there is no dome or its material is not a ShaderMaterial.
/// </summary>
public void SetDomeTransform(in ColourTransform transform)
{
	var material = _dome?.MaterialOverride as ShaderMaterial;
	if(material is null) return;
	var bands = new Vector3[5];
	// Luma weights the channels 2:3:1; for example (0.6, 0.3, 0.0) gives (1.2 + 0.9 + 0) / 6 =
	// 0.35, which is then weighted by Grey.
	for(int i=0;i<bands.Length;i++){var source=_domeBands[i];var luma=(2f*source.X+3f*source.Y+source.Z)/6f;
		var adjusted=(source*transform.Scale+new Vector3(luma,luma,luma)*transform.Grey+transform.Offset).Clamp(Vector3.Zero,Vector3.One);
		var linear=new Color(adjusted.X,adjusted.Y,adjusted.Z).SrgbToLinear();
		bands[i]=new Vector3(linear.R,linear.G,linear.B);
	}
	material.SetShaderParameter("bands",bands);
}
public void CloseDialogue(string actorId, bool removed = false)
{
	if(!Dialogues.TryGetValue(actorId, out var state)) return;
	// The stored answer is ChoiceOverride (set when a confirm window settles), else the live
	// selection, else 0. WaitForDialogue and CancelDialogueWait read it back after the dialogue is
	// gone.
	DialogueAnswers[actorId]=state.ChoiceOverride ?? DialogueChoices.GetValueOrDefault(actorId)?.Selected ?? 0;
	DialogueChoices.Remove(actorId);
	Dialogues.Remove(actorId);state.Panel.Hide();
	// Marking the shape as closing lets AdvanceDialogueShapes keep the panel hidden, step the
	// shape and free it once it reports Closed.
	if(_dialogueShapes.TryGetValue(actorId,out var shape)) shape.Closing=true;
	if(!_dialogueWaits.TryGetValue(actorId,out var waits)) return;
	var answer=new DialogueAnswer(DialogueAnswers[actorId],false,removed);
	// Each pending wait loses its receipt address and is queued with the removed flag. The list is
	// cleared but kept, so its reserved capacity survives for the actor's next dialogue.
	foreach(var wait in waits){_dialogueWaitAddresses.Remove(wait.Receipt);QueueDialogueCompletion(wait,answer);} waits.Clear();
	// During AdvanceDialogue this call does nothing, and the advance loop delivers the queued
	// completions after it finishes.
	NotifyDialogueCompletions();
}
public Error SetDialogueText(string actorId, string text)
{
	ArgumentNullException.ThrowIfNull(text, nameof(text));
	// A null text throws before the lookup, so an unknown actor with null text still throws rather
	// than returning DoesNotExist.
	if(!Dialogues.TryGetValue(actorId, out var dialogue)) return Error.DoesNotExist;
	ShowGivenText(dialogue, text);
	return Error.Ok;
}
public Error SetDialogueView(string actorId, in DialogueView view)
{
	ArgumentNullException.ThrowIfNull(view.Text, "view.Text");
	if(!Dialogues.TryGetValue(actorId, out var dialogue)) return Error.DoesNotExist;
	// Every check runs before any change, so a rejected view leaves the dialogue exactly as it
	// was.
	if(!view.Box.Position.IsFinite()||!view.Box.Size.IsFinite()||view.Box.Size.X<0||view.Box.Size.Y<0) return Error.InvalidParameter;
	ShowGivenText(dialogue, view.Text);
	dialogue.Panel.Position=view.Box.Position;dialogue.Panel.Size=view.Box.Size;
	dialogue.Label.Modulate=view.Tint;
	// A negative highlight line clears the highlight with a null tint; any other line uses the
	// given tint, or white when none is given.
	dialogue.SelectChoice(view.HighlightLine, view.HighlightLine<0 ? null : view.HighlightTint??Colors.White);
	if(view.Marker is Vector2 marker)
	{
		// The marker is created on first use and then reused; a view without a marker only hides
		// it.
		dialogue.ContinueMarker??=CreateContinueMarker(dialogue.Panel);
		dialogue.ContinueMarker.Position=marker;dialogue.ContinueMarker.Visible=true;
	}
	else if(dialogue.ContinueMarker is not null)dialogue.ContinueMarker.Visible=false;
	return Error.Ok;
}
static Polygon2D CreateContinueMarker(Panel panel)
{
	// A triangle 6 wide and 4 tall, pointing down, created hidden. As a child of the panel, its
	// position is relative to the panel.
	var marker=new Polygon2D{Polygon=[new Vector2(0,0),new Vector2(6,0),new Vector2(3,4)],Color=Colors.White,Visible=false};
	panel.AddChild(marker);return marker;
}
void ShowGivenText(DialogueState dialogue, string text)
{
	var lines=text.Split('\n');var offsets=new int[lines.Length];var rows=new int[lines.Length];int count=0;
	for(int line=0;line<lines.Length;line++){
		offsets[line]=count;rows[line]=line;
		foreach(var _ in lines[line].EnumerateRunes())count++;
		if(line+1<lines.Length)count++;
	}
	// Font order: the dialogue's own font, then the scene's dialogue font, then the theme
	// fallback.
	var font=dialogue.Font??DialogueFont??ThemeDB.FallbackFont;
	var page=new DialoguePage{Text=text,ScalarCount=count,LineRows=rows,
		LineOffsets=offsets,LineTexts=lines,LineHeight=font.GetHeight(11)+1f};
	// The text becomes a single page that is fully visible at once. Paging, pause, auto-close and
	// confirm state are reset so that a half-run page cannot carry over.
	dialogue.Pages=[page];dialogue.Page=dialogue.Pause=dialogue.NextControl=dialogue.AutoClose=0;
	dialogue.AwaitingConfirm=false;dialogue.ConfirmRemaining=-1;dialogue.Label.Text=text;dialogue.Label.VisibleCharacters=count;dialogue.UpdateChoice();
}
public void SetDialogueTransition(int ticks)
{
	// Zero or negative tick counts become 1.
	DialogueTransitionTicks=Math.Max(1,ticks);
}
public void SetDialogueShade(string actorId, Color shade, bool front=false)
{
	_dialogueShapes.TryGetValue(actorId,out var shape);
	if(shape is not null)
	{
		shape.Modulate=shade;
		// Moving a node to index -1 makes it the last child, so it draws over its siblings; the
		// panel is moved after the shape and so ends above it.
		if(front)DialogueLayer.MoveChild(shape,-1);
	}
	if(!Dialogues.TryGetValue(actorId, out var dialogue)) return;
	dialogue.Panel.Modulate=shade;if(front)DialogueLayer.MoveChild(dialogue.Panel,-1);
}
public void RetimeDialogueShape(string actorId,int ticks)
{
	if(_dialogueShapes.TryGetValue(actorId,out var shape))shape.Retime(ticks);
}
void AdvanceDialogueShapes()
{
	foreach(var(actor,shape) in _dialogueShapes){
		shape.Step();
		// A panel is shown only once its shape is open and not closing, so it never appears over a
		// half-drawn frame.
		if(!shape.Closing && shape.Open && Dialogues.TryGetValue(actor,out var dialogue))
			dialogue.Panel.Visible=true;	// Reveal the readable frame only after its aperture opens.
		if(shape.Closed){_dialogueShapes.Remove(actor);shape.QueueFree();}
	}
}
public void AdvanceDialogue()
{
	_advancingDialogues=true;
	try{foreach(var (actorId, dialogue) in Dialogues)
	{
		var label=dialogue.Label;
		// Steps run in priority order, and each dialogue takes at most one action per call. A
		// settling confirmation or an acknowledged pause consumes the call.
		if(dialogue.ConfirmSettling || dialogue.AcknowledgePause()) continue;
		if(dialogue.ConfirmPauseDue){dialogue.RevealTo(label.VisibleCharacters);continue;}
		// Unrevealed text is revealed in full before any page turn or close, and the pause is
		// cleared.
		if(label.VisibleCharacters<dialogue.Current.ScalarCount){dialogue.RevealTo(dialogue.Current.ScalarCount);dialogue.Pause=0;continue;}
		if(dialogue.Page+1<dialogue.Pages.Length){dialogue.NextPage();continue;}
		if(dialogue.Current.ConfirmWindow is DialogueConfirmWindow confirmation)
		{
			// On the last page with a confirm window, the selection is frozen into ChoiceOverride.
			// The dialogue then waits ConfirmedTicks through AutoClose instead of closing now.
			dialogue.ChoiceOverride=DialogueChoices.GetValueOrDefault(actorId)?.Selected??0;
			dialogue.ConfirmSettling=true;dialogue.AutoClose=confirmation.ConfirmedTicks;
		}
		else if(dialogue.DismissOnConfirm)CloseDialogue(actorId);
	}}finally{_advancingDialogues=false;}
	NotifyDialogueCompletions();
}
public void SelectDialogue(int direction)
{
	foreach(var (actor, choice) in DialogueChoices)
	{
		// Every active choice moves, even one whose panel is gone. With wrap, First 2, Last 4
		// (count 3), Selected 4 and direction +1 give 2 + PosMod(3, 3) = 2; without wrap the clamp
		// keeps it at 4.
		int count=choice.Last-choice.First+1;
		int selected=choice.Wrap
			? choice.First+Mathf.PosMod(choice.Selected-choice.First+direction,count)
			: Math.Clamp(choice.Selected+direction,choice.First,choice.Last);
		choice.Selected=selected;
		if(Dialogues.TryGetValue(actor,out var dialogue))dialogue.SelectChoice(selected,choice.Highlight);
	}
}
public void PrepareDialogueWaits(string actorId,int capacity=4)
{
	// The capacity for one actor is bounded above by ScreenPolygonSurfaces.
	if(string.IsNullOrEmpty(actorId) || capacity<1 || capacity>ScreenPolygonSurfaces)
		throw new ArgumentException("Invalid dialogue wait capacity or channel.");
	// Storage may only grow while no wait is registered and no notification is running.
	if(_notifyingDialogues || _dialogueWaitAddresses.Count!=0)
		throw new InvalidOperationException("Prepare dialogue waits before starting scene events.");
	if(!_dialogueWaits.TryGetValue(actorId,out var waits))
	{
		waits=new List<DialogueWait>();_dialogueWaits.Add(actorId,waits);
	}
	// Capacity only grows. The real List growth may exceed the request, so the running total adds
	// the actual Capacity difference.
	if(waits.Capacity>=capacity)return;
	var oldCapacity=waits.Capacity;
	waits.EnsureCapacity(capacity);
	_dialogueWaitCapacity+=waits.Capacity-oldCapacity;
	_dialogueWaitAddresses.EnsureCapacity(_dialogueWaitCapacity);
	// The completion queue is sized to the total reservation plus one, the same limit
	// QueueDialogueCompletion enforces.
	_completedDialogues.EnsureCapacity(_dialogueWaitCapacity+1);
}
public Error WaitForDialogue(
	string actorId,in PresentationReceipt receipt,DialogueCompletion completed)
{
	ArgumentNullException.ThrowIfNull(completed,nameof(completed));
	// Rejects receipts that are not awaited, actors that were never prepared, and receipts that
	// are already registered.
	if(!receipt.Awaited || !_dialogueWaits.TryGetValue(actorId,out var waits) ||
		_dialogueWaitAddresses.ContainsKey(receipt))
		return Error.InvalidParameter;
	if(waits.Count==waits.Capacity)return Error.OutOfMemory;	// Channel receipt storage is exhausted.
	// The checked serial throws on overflow. It also orders the completion queue, so completions
	// fire in registration order.
	var wait=new DialogueWait(receipt,completed,checked(++_dialogueWaitSerial));
	if(!Dialogues.ContainsKey(actorId))
	{
		// The dialogue may already be closed; complete at once with its last answer.
		var replayed=new DialogueAnswer(DialogueAnswers.GetValueOrDefault(actorId),false,false);
		// An unknown actor has an answer of 0 here. The wait never takes a list slot.
		QueueDialogueCompletion(wait,replayed);NotifyDialogueCompletions();return Error.Ok;
	}
	// The stored index lets CancelDialogueWait find the wait without searching.
	_dialogueWaitAddresses.Add(receipt,(actorId,waits.Count));waits.Add(wait);
	return Error.Ok;
}
public bool CancelDialogueWait(in PresentationReceipt receipt)
{
	if(!_dialogueWaitAddresses.Remove(receipt,out var address))return false;
	var waits=_dialogueWaits[address.Actor];
	var removed=waits[address.Index];var last=waits[^1];
	// Swap-remove: the last wait fills the vacated slot and its address is rewritten. For example,
	// cancelling A in [A, B, C] leaves [C, B], and C's index becomes 0.
	if(address.Index!=waits.Count-1){waits[address.Index]=last;_dialogueWaitAddresses[last.Receipt]=(address.Actor,address.Index);}
	waits.RemoveAt(waits.Count-1);
	// A cancelled wait still completes, with the cancelled flag set and the actor's last recorded
	// answer.
	var answer=new DialogueAnswer(DialogueAnswers.GetValueOrDefault(address.Actor),true,false);
	QueueDialogueCompletion(removed,answer);NotifyDialogueCompletions();return true;
}
void QueueDialogueCompletion(in DialogueWait wait,in DialogueAnswer answer)
{
	// Queue space is never grown here; going past the reserved total plus one throws.
	if(_completedDialogues.Count>=_dialogueWaitCapacity+1)
		throw new InvalidOperationException("Dialogue completion queue capacity exceeded.");
	_completedDialogues.Enqueue(new CompletedDialogue(wait,answer),wait.Order);
}
void NotifyDialogueCompletions()
{
	// While callbacks run, any close or cancel they trigger only enqueues, and the running loop
	// drains it. Advancing defers delivery entirely.
	if(_notifyingDialogues || _advancingDialogues)return;
	_notifyingDialogues=true;
	try
	{
		while(_completedDialogues.TryDequeue(out var completed,out _))
			completed.Wait.Completed(completed.Wait.Receipt,completed.Answer);
	}
	finally{_notifyingDialogues=false;}
}
public int ScreenDistortionWaitCount => _distortionWaitAddresses.Count;
/// <summary>Reserves all completion storage before a screen distortion event begins.</summary>
public void PrepareScreenDistortionWaits(int capacity)
{
	// Accepts 1 to 16384 slots.
	if(capacity is < 1 or > 16384)
		throw new ArgumentOutOfRangeException(nameof(capacity));
	// Storage never shrinks, and a large enough reservation returns even while waits are pending.
	if(_distortionWaits.Length>=capacity)return;
	// Replacing the arrays would orphan pending slot addresses, so reallocating is refused while
	// anything is pending or being notified.
	if(_distortionWaitAddresses.Count!=0||_distortionCompletions.Count!=0||
		_notifyingDistortion)
		throw new InvalidOperationException(
			"Prepare distortion receipts before starting events.");
	_distortionWaits=new DistortionWait[capacity];
	_freeDistortionWaits=new int[capacity];
	_freeDistortionWaitCount=capacity;
	// The free stack is filled in reverse so slot 0 is popped first; capacity 3 gives [2, 1, 0].
	for(int index=0;index<capacity;index++)_freeDistortionWaits[index]=capacity-index-1;
	_distortionWaitAddresses.EnsureCapacity(capacity);
	_distortionCompletions.EnsureCapacity(capacity);
}
public Error PrepareScreenDistortion(Vector2I grid)
{
	// Each axis may have 1 to 128 cells, and meshes are cached per grid size.
	if(grid.X is < 1 or > 128 || grid.Y is < 1 or > 128) return Error.InvalidParameter;
	if(ScreenLayer is null) CreateScreenLayer();
	if(_distortionMeshes.ContainsKey(grid)) return Error.Ok;
	// Vertices span the unit square, and UV equals position. A 2×1 grid has 3×2 = 6 vertices and
	// 2×1×6 = 12 indices.
	var vertices=new Vector3[(grid.X+1)*(grid.Y+1)];
	var uvs=new Vector2[vertices.Length];
	var triangles=new int[grid.X*grid.Y*6];
	for(int y=0;y<=grid.Y;y++)for(int x=0;x<=grid.X;x++)
	{
		int i=y*(grid.X+1)+x;var uv=new Vector2((float)x/grid.X,(float)y/grid.Y);
		vertices[i]=new Vector3(uv.X,uv.Y,0f);uvs[i]=uv;
	}
	for(int y=0;y<grid.Y;y++)for(int x=0;x<grid.X;x++)
	{
		int i=y*(grid.X+1)+x;int cell=(y*grid.X+x)*6;
		// Each cell makes two triangles, where W is grid.X: (i, i+1, i+W+1) and (i+1, i+W+2,
		// i+W+1). For a 2×1 grid, cell 0 gives 0,1,3 and 1,4,3.
		triangles[cell]=i;triangles[cell+1]=i+1;triangles[cell+2]=i+grid.X+1;
		triangles[cell+3]=i+1;triangles[cell+4]=i+grid.X+2;triangles[cell+5]=i+grid.X+1;
	}
	// The array is sized to ArrayType.Max, and only the vertex, UV and index slots are filled.
	using var arrays=new Godot.Collections.Array();arrays.Resize((int)Mesh.ArrayType.Max);
	arrays[(int)Mesh.ArrayType.Vertex]=vertices;
	arrays[(int)Mesh.ArrayType.TexUV]=uvs;
	arrays[(int)Mesh.ArrayType.Index]=triangles;
	var mesh=new ArrayMesh();mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles,arrays);
	_distortionMeshes.Add(grid,mesh);return Error.Ok;
}
public Error SetScreenDistortion(Vector2I grid, Vector2 amplitude, Vector2 frequency,
	Vector2 speed, int ticks)
{
	if(!amplitude.IsFinite()||!frequency.IsFinite()||!speed.IsFinite()||ticks<0)
		return Error.InvalidParameter;
	if(!_distortionMeshes.TryGetValue(grid,out var mesh))return Error.Unconfigured;
	ScreenWarp.Mesh=mesh;ScreenWarp.Visible=true;
	// Tweens from the current warp values to the targets, starting at the current presentation
	// tick; ticks of 0 become 1.
	WarpJob=new WarpTransition{Active=true,AmplitudeStart=WarpAmplitude,FrequencyStart=WarpFrequency,
		SpeedStart=WarpSpeed,AmplitudeEnd=amplitude,FrequencyEnd=frequency,SpeedEnd=speed,
		Tick=PresentationTick,Ticks=Math.Max(1,ticks)};
	return Error.Ok;
}
public Error SetScreenDistortionOffset(Vector2 offset)
{
	if(!offset.IsFinite()) return Error.InvalidParameter;
	if(ScreenLayer is null) CreateScreenLayer();
	((ShaderMaterial)ScreenWarp.Material).SetShaderParameter(WarpOffsetParameter,offset);
	return Error.Ok;
}
public Error SetScreenDistortionQuantum(Vector2 quantum,bool pinned)
{
	// Negative quantum components are rejected.
	if(!quantum.IsFinite()||quantum.X<0||quantum.Y<0) return Error.InvalidParameter;
	if(ScreenLayer is null) CreateScreenLayer();
	var material=(ShaderMaterial)ScreenWarp.Material;
	material.SetShaderParameter(WarpQuantumParameter,quantum);
	material.SetShaderParameter(WarpPinnedParameter,pinned);
	return Error.Ok;
}
public (Vector2 Quantum,bool Pinned) ScreenDistortionQuantum
{
	get
	{
		// Reads zero and false when no screen-warp material exists.
		if(ScreenWarp?.Material is not ShaderMaterial material) return (Vector2.Zero,false);
		return (material.GetShaderParameter(WarpQuantumParameter).AsVector2(),
			material.GetShaderParameter(WarpPinnedParameter).AsBool());
	}
}
public Vector2 ScreenDistortionOffset => ScreenWarp?.Material is ShaderMaterial material
	? material.GetShaderParameter(WarpOffsetParameter).AsVector2() : Vector2.Zero;
public Error SetScreenDistortionPhase(Vector2 phase)
{
	if(!phase.IsFinite()) return Error.InvalidParameter;
	// Each component is wrapped into [0, 2π); 7 becomes about 0.717, and -1 becomes about 5.283.
	WarpPhase=new Vector2(Mathf.PosMod(phase.X,2f*Mathf.Pi),Mathf.PosMod(phase.Y,2f*Mathf.Pi));
	return Error.Ok;
}
public Error SetScreenDistortionWave(Vector2I grid,Vector2 amplitude,Vector2 frequency,Vector2 phase)
{
	if(!amplitude.IsFinite()||!frequency.IsFinite()||!phase.IsFinite())return Error.InvalidParameter;
	if(!_distortionMeshes.TryGetValue(grid,out var mesh))return Error.Unconfigured;
	// Applies the wave at once and drops any running transition. Zero speed leaves the wave still.
	ScreenWarp.Mesh=mesh;ScreenWarp.Visible=true;WarpJob=default;
	WarpAmplitude=amplitude;WarpFrequency=frequency;WarpSpeed=Vector2.Zero;
	WarpPhase=new Vector2(Mathf.PosMod(phase.X,2f*Mathf.Pi),Mathf.PosMod(phase.Y,2f*Mathf.Pi));
	return Error.Ok;
}
public Error StopScreenDistortion(int ticks=0,bool release=false)
{
	// Release is valid only with an immediate stop, because a fading stop still needs the mesh.
	if(ticks<0||release&&ticks>0)return Error.InvalidParameter;
	if(ScreenWarp is null)return Error.Ok;
	if(ticks==0)
	{
		// An immediate stop hides the pass and then completes every pending distortion wait.
		ScreenWarp.Visible=false;WarpJob=default;
		if(release)ScreenWarp.Mesh=null;
		FinishScreenDistortionWaits();
	}
	else WarpJob=new WarpTransition{Active=true,AmplitudeStart=WarpAmplitude,FrequencyStart=WarpFrequency,
		SpeedStart=WarpSpeed,Tick=PresentationTick,Ticks=ticks,Stop=true};
	return Error.Ok;
}
public Error WaitForScreenDistortion(in PresentationReceipt receipt,ScreenDistortionCompletion completed)
{
	if(!receipt.Awaited||completed is null||_distortionWaitAddresses.ContainsKey(receipt))
		return Error.InvalidParameter;
	// Pending waits plus undelivered completions may not exceed the reserved slot count.
	if(_distortionWaitAddresses.Count+_distortionCompletions.Count>=_distortionWaits.Length)
		return Error.OutOfMemory;
	if(ScreenWarp is null || !ScreenWarp.Visible)
	{
		// A scripted stop can already have removed the pass.  Complete without
		// allocating a wait slot.
		completed(receipt);return Error.Ok;
	}
	// Pops a free slot and appends it at the tail, so waits finish in registration order.
	var address=_freeDistortionWaits[--_freeDistortionWaitCount];
	_distortionWaits[address]=new DistortionWait{Receipt=receipt,Completed=completed,
		Previous=_distortionWaitTail,Next=-1};
	if(_distortionWaitTail>=0)_distortionWaits[_distortionWaitTail].Next=address;
	else _distortionWaitHead=address;
	_distortionWaitTail=address;_distortionWaitAddresses.Add(receipt,address);
	return Error.Ok;
}
public bool CancelScreenDistortionWait(in PresentationReceipt receipt)
{
	if(!_distortionWaitAddresses.Remove(receipt,out var address))return false;
	ref var wait=ref _distortionWaits[address];
	if(wait.Previous>=0)_distortionWaits[wait.Previous].Next=wait.Next;
	else _distortionWaitHead=wait.Next;
	if(wait.Next>=0)_distortionWaits[wait.Next].Previous=wait.Previous;
	else _distortionWaitTail=wait.Previous;
	// Clearing the slot drops the callback reference. Unlike dialogue cancellation, no completion
	// is sent.
	wait=default;_freeDistortionWaits[_freeDistortionWaitCount++]=address;
	return true;
}
void FinishScreenDistortionWaits()
{
	if(_distortionWaitHead>=0||_distortionCompletions.Count!=0)
	{
		while(_distortionWaitHead>=0)
		{
			var wait=_distortionWaits[_distortionWaitHead];
			// Unlinking first returns the slot before any callback runs, so a callback can
			// register again.
			CancelScreenDistortionWait(wait.Receipt);
			_distortionCompletions.Enqueue((wait.Receipt,wait.Completed));
		}
		// A nested stop from inside a callback only enqueues; the outer loop delivers it.
		if(_notifyingDistortion)return;
		_notifyingDistortion=true;
		try
		{
			while(_distortionCompletions.TryDequeue(out var item))item.Completed(item.Receipt);
		}
		finally{_notifyingDistortion=false;}
	}
}
Error LoadDome(Godot.Collections.Dictionary document)
{
	// A missing or non-dictionary sky_dome means no dome, which is not an error. The reference is
	// cleared either way.
	_dome=null;if(document.GetValueOrDefault("sky_dome").VariantType!=Variant.Type.Dictionary)return Error.Ok;
	var dome=document["sky_dome"].AsGodotDictionary();var colours=dome["colours"].AsGodotArray();
	// Exactly five colours are required, one for each band in the shader.
	if(colours.Count!=5) return Error.InvalidData;
	// The quad is pinned to the far clip plane. Each fragment rebuilds a view direction from its
	// screen position and blends the bands by that direction's world up component: 0→1 above ring,
	// 1→2 from ring down to 0, 2→3 from 0 down to -ring, and 3→4 below.
	var shader=new Shader{Code="shader_type spatial; render_mode unshaded,depth_draw_never,cull_disabled,fog_disabled; uniform vec3 bands[5]; uniform float ring; uniform float radius; uniform float lines; void vertex(){POSITION=vec4(VERTEX.xy,CLIP_SPACE_FAR,1.0);} void fragment(){vec2 p=(SCREEN_UV-0.5)*vec2(lines*VIEWPORT_SIZE.x/VIEWPORT_SIZE.y,lines)/radius; vec3 view=vec3(p.x,-p.y,-sqrt(max(0.0,1.0-dot(p,p)))); float up=normalize(mat3(INV_VIEW_MATRIX)*view).y; vec3 c; if(up>ring){c=mix(bands[1],bands[0],(up-ring)/(1.0-ring));} else if(up>0.0){c=mix(bands[2],bands[1],up/ring);} else if(up>-ring){c=mix(bands[2],bands[3],-up/ring);} else {c=mix(bands[3],bands[4],(-up-ring)/(1.0-ring));} ALBEDO=c;}"};
	// A render priority of -128 draws the dome before other transparent materials.
	var material=new ShaderMaterial{Shader=shader,RenderPriority=-128};
	// Channels are integers divided by 255, so [255, 128, 0] becomes about (1, 0.502, 0).
	for(int i=0;i<5;i++){var channels=colours[i].AsGodotArray();_domeBands[i]=new Vector3(channels[0].AsInt32(),channels[1].AsInt32(),channels[2].AsInt32())/255f;}
	material.SetShaderParameter("ring",dome.GetValueOrDefault("ring",0.5f).AsSingle());
	material.SetShaderParameter("radius",dome.GetValueOrDefault("radius",409).AsSingle());
	material.SetShaderParameter("lines",dome.GetValueOrDefault("lines",224).AsSingle());
	_dome=new MeshInstance3D{Name="Dome",Mesh=new QuadMesh{Size=new Vector2(2f,2f)},
		MaterialOverride=material,CustomAabb=new Aabb(new Vector3(-100000f,-100000f,-100000f),new Vector3(200000f,200000f,200000f))};
	// The initial transform uploads the first band values, since the material only has its ring,
	// radius and line settings until then.
	AddChild(_dome);SetDomeTransform(new ColourTransform(1f,0f,Vector3.Zero,Vector3.Zero,false));return Error.Ok;
}
}
