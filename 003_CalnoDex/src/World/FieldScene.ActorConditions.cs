/*
 * Runs the per-actor side of the field scene: model swaps, full actor teardown, rig bank loading
 * and switching, rig clip sequencing, and threshold waits on actor motion or distance. Every
 * actor's state is spread across many dictionaries keyed by actor id, so RemoveActor must clear
 * each one and cascade to dependents such as attachments, followers, camera bindings and condition
 * waits. Condition waits live in a fixed-capacity array pool that PrepareActorConditions sizes
 * before events start. AdvanceActorConditions evaluates the waits each presentation tick and
 * queues completions, and NotifyActorConditions delivers them later so callbacks never run while
 * the list is being walked.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using CalnoDex.Flow;

namespace CalnoDex.World;

public partial class FieldScene:Node3D{
public Error SetModel(string id,int model){
// Rejects an unknown actor or a model index outside ModelMeshes, leaving the scene unchanged.
if(!Actors.TryGetValue(id,out var holder)||model<0||model>=ModelMeshes.Count)return Error.InvalidData;
PrepareActorPresentation(id);_presentation?.RestorePresentationPoses();_presentationDirty=true;
// Walks backwards so RemoveAt does not shift entries still to visit; only views flagged as models
// are freed, so other views of the actor stay.
for(int index=_modelViews.Count-1;index>=0;index--){var view=_modelViews[index];if(view.Actor==id&&view.Model){view.Node.GetParent().RemoveChild(view.Node);view.Node.QueueFree();_modelViews.RemoveAt(index);}}
// A rounded mesh prepared for this index takes precedence over the raw entry in ModelMeshes.
var mesh=new ModelInstance{Name="Model",Mesh=_roundedModels.TryGetValue(model,out var rounded)?rounded.Mesh:ModelMeshes[model]};holder.AddChild(mesh);
// The entry is a tuple value, so it is edited as a copy and written back to keep the stored
// transform and node in step with the new mesh.
if(ModelScreenScales.TryGetValue(id,out var screenScale)){screenScale.Item7=mesh.Transform;screenScale.Item8=mesh;ModelScreenScales[id]=screenScale;}
_modelViews.Add((id,mesh,mesh.Basis,true));_presentation?.PreparePresentationPose(mesh,true);
if(_actorDeformations.TryGetValue(id,out var deformation))deformation.Bind(mesh);
// Resetting interpolation keeps the holder from being interpolated from its previous pose on the
// next physics frame.
_presentationSnaps.Add(id);holder.ResetPhysicsInterpolation();return Error.Ok;}
public Error RemoveActor(string id){
// Poses are restored before the existence check, so even a call with an unknown id marks the
// presentation dirty.
_presentation?.RestorePresentationPoses();_presentationDirty=true;
if(!Actors.TryGetValue(id,out var a))return Error.DoesNotExist;
DetachActor(id);_pointLights.Remove(id);
Actors.Remove(id);
// Removing the id first stops the recursion from reaching this actor again; the ContainsKey check
// skips actors that an earlier nested call already removed.
foreach(var descendant in Actors)if(Actors.ContainsKey(descendant.Key)&&a.IsAncestorOf(descendant.Value))RemoveActor(descendant.Key);
if(ActorJobs.TryGetValue(id,out var walk))FinishActorTravel(walk,ActorTravelEnd.Removed,true);
// Any actor travelling to follow the removed actor ends with Removed, as does the actor's own
// travel job.
foreach(var follower in Actors)if(ActorJobs.TryGetValue(follower.Key,out var travel)&&travel.Follow==id)FinishActorTravel(travel,ActorTravelEnd.Removed,true);
FinishRigWaits(id,null,RigAnimationEnd.Removed);
// Queues Removed completions for waits that watch this actor; they are delivered by
// NotifyActorConditions at the end of this method.
RemoveActorConditions(id);
FinishActorAnimation(id,ActorAnimationEnd.Removed);
_animationWaits.Remove(id);NotifyAnimationCompletions();
if(ActorRotations.TryGetValue(id,out var turn))FinishActorRotation(id,turn,ActorRotationEnd.Removed);
CloseDialogue(id,true);DialogueAnswers.Remove(id);_dialogueWaits.Remove(id);_dialogueChoiceStates.Remove(id);
if(_dialogueViews.Remove(id,out var dialogueView))dialogueView.Panel.QueueFree();
// Materials taken from this actor's rig banks are unregistered from the shared Materials list as
// each bank is dropped.
foreach(var bank in _rigBanks)if(bank.Key.Actor==id){foreach(var material in bank.Value.Materials)Materials.Remove(material);_rigBanks.Remove(bank.Key);}
Rigs.Remove(id);RigSequences.Remove(id);RigRootMotion.Remove(id);RigPoseTransitions.Remove(id);
ActorTransformTracks.Remove(id);_actorTransformStates.Remove(id);ModelScreenScales.Remove(id);_stoppedVisualActors.Remove(id);ActorCollisionSurfaces.Remove(id);ActorCarrySurfaces.Remove(id);
if(PlayerSupport==id)PlayerSupport="";
foreach(var material in _spriteMaterials)if(material.Key.Actor==id)_spriteMaterials.Remove(material.Key);
CharacterDrawingScales.Remove(id);
// Besides this actor's own owner entry, every carried actor whose presentation owner is the
// removed actor is released.
SpriteTints.Remove(id);SpriteStates.Remove(id);ActorSpriteMirrors.Remove(id);ActorInteractionAngles.Remove(id);_actorTravelStates.Remove(id);_assignedCharacterAssets.Remove(id);CurrentCharacterFrames.Remove(id);CharacterDefinitions.Remove(id);CharacterRates.Remove(id);CharacterSprites.Remove(id);AnimationStates.Remove(id);ActorForcedAnimations.Remove(id);CharacterClips.Remove(id);_cameraSpaceActors.Remove(id);ActorBounds.Remove(id);ActorHeadings.Remove(id);ActorSpeeds.Remove(id);ActorTimeScales.Remove(id);ActorTurnRates.Remove(id);ActorWalkmeshes.Remove(id);ActorPhysics.Remove(id);ActorCollisionLayers.Remove(id);ActorSteering.Remove(id);ActorInteractionOffsets.Remove(id);ActorInteractions.Remove(id);ActorPresentationOwners.Remove(id);ActorProtectionUntil.Remove(id);foreach(var carried in ActorPresentationOwners)if(carried.Value==id)ActorPresentationOwners.Remove(carried.Key);_spriteClips.Remove(id);_spriteDepthSources.Remove(id);
_actorShadows.Remove(id);_actorDeformations.Remove(id);ActorZones.Remove(id);ActorRotations.Remove(id);
_closedDoorHeadings.Remove(id);ActorMotion.Remove(id);_actorMotionStates.Remove(id);ActorHeadingJobs.Remove(id);_actorHeadingStates.Remove(id);
// Command clip keys are copied to an array because entries are removed while the keys are walked.
ActorBodies.Remove(id);_walks.Remove(id);_routes.Remove(id);_shapes.Remove(id);foreach(var clip in _commandClips.Keys.ToArray())if(clip.Actor==id)_commandClips.Remove(clip);_attachmentStates.Remove(id);
InteractionTargets.Remove(id);
// Detaches every actor that is attached to, or positioned by, the removed actor; walking backwards
// keeps the remaining indices valid if a detach shortens the list.
for (int attachment=_orderedAttachments.Count-1;attachment>=0;attachment--)
if(_orderedAttachments[attachment].Target==id||_orderedAttachments[attachment].PositionActor==id)
DetachActor(_orderedAttachments[attachment].Actor);
foreach(var job in ActorHeadingJobs)if(job.Value.Target==id)ActorHeadingJobs.Remove(job.Key);
// Bindings are edited by reference, so resetting one to default clears it in the array itself.
for(int binding=0;binding<CameraFrame.Bindings.Length;binding++){ref var bind=ref CameraFrame.Bindings[binding];
if(bind.Active&&(bind.Actor==id||bind.Other==id))bind=default;}
StopParticles(id,true);
for(int index=_modelViews.Count-1;index>=0;index--)if(_modelViews[index].Actor==id)_modelViews.RemoveAt(index);
_presentationSnaps.Remove(id);
// Losing the player also turns off control and clears its triangle, pending input and support, so
// no input is applied to a missing node.
if(CameraFollowId==id)CameraFollowId="";if(PlayerId==id){PlayerId="";ControlEnabled=false;PlayerTriangle=-1;_controlPending=_controlJump=false;PlayerSupport="";}
// Notifications come last so callbacks see the actor fully removed.
a.QueueFree();NotifyActorConditions();NotifyRigCompletions();return Error.Ok;}
public Error PrepareRigBank(string actor,string bank,Node3D scene,IReadOnlyDictionary<string,RigAnimation> programs=null){
// The scene must be unparented because it is reparented under the new rig; a bank name may be
// prepared once per actor.
if(!Actors.TryGetValue(actor,out var holder)||string.IsNullOrEmpty(bank)||scene==null||scene.GetParent()!=null||_rigBanks.ContainsKey((actor,bank)))return Error.InvalidData;
// Exactly one AnimationPlayer is required, since the rig drives all clips through it.
var players=scene.FindChildren("*","AnimationPlayer",recursive:true,owned:false);if(players.Count!=1)return Error.InvalidData;
var rig=new RigInstance{Actor=actor,Bank=bank,Name="Rig",Visible=false,Player=(AnimationPlayer)players[0]};if(programs!=null)rig.Programs=programs;
// Manual process mode means the player only moves when Advance or Seek is called, which is why
// later code calls Advance(0) to apply a pose at once.
holder.AddChild(rig);rig.AddChild(scene);rig.Player.CallbackModeProcess=AnimationMixer.AnimationCallbackModeProcess.Manual;
rig.Model=scene;rig.ModelRest=scene.Transform;
// With a known body basis, the scene is placed as that basis applied on top of its own rest
// transform.
if(ActorBodies.TryGetValue(actor,out var actorBody))scene.Transform=new Transform3D(actorBody,Vector3.Zero)*rig.ModelRest;
// Anchor names already known from this actor's other banks are looked up in the new scene, so
// attachments can move to whichever bank is activated.
foreach(var primary in _rigBanks)if(primary.Key.Actor==actor)foreach(var name in primary.Value.Anchors.Keys)if(!rig.Anchors.ContainsKey(name))if(rig.FindChild(name,recursive:true,owned:false) is Node3D anchored)rig.Anchors.Add(name,anchored);
// TryAdd makes the first prepared bank the actor's current rig; later banks stay hidden until
// ActivateRig.
_rigBanks.Add((actor,bank),rig);Rigs.TryAdd(actor,rig);PrepareRigWaits(32);
RigSequences.EnsureCapacity(Actors.Count);RigRootMotion.EnsureCapacity(Actors.Count);RigPoseTransitions.EnsureCapacity(Actors.Count);_presentationSnaps.EnsureCapacity(Actors.Count);
foreach(MeshInstance3D child in scene.FindChildren("*","MeshInstance3D",recursive:true,owned:false))
for(int surface=0;surface<child.Mesh.GetSurfaceCount();surface++)
if(child.Mesh.SurfaceGetMaterial(surface)is StandardMaterial3D material){material.TextureFilter=TextureFilter;Materials.Add(material);rig.Materials.Add(material);}
// The first program that fails to prepare stops the method and its error is returned.
foreach(var program in rig.Programs.Values){var error=PrepareRigAnimation(actor,program,bank);if(error!=Error.Ok)return error;}
// Cues are rebound for every assigned character asset, not only this actor's, and any failure is
// returned.
foreach(var asset in _assignedCharacterAssets)
{var error=asset.Value.BindRigCues(this,asset.Key);if(error!=Error.Ok)return error;}
_presentation?.PreparePresentationPose(rig,true);
WarmUpDrawingsUnder(scene);
rig.ResetPhysicsInterpolation();return Error.Ok;}
public Error ActivateRig(RigInstance rig){
// The rig must be the exact instance registered for its actor and bank, and the actor must still
// exist.
if(!GodotObject.IsInstanceValid(rig)||!_rigBanks.TryGetValue((rig.Actor,rig.Bank),out var prepared)||!ReferenceEquals(prepared,rig)||!Actors.ContainsKey(rig.Actor))return Error.DoesNotExist;
// Checked before any change: every named anchor used by an attachment on this actor must exist in
// the new rig, otherwise nothing is switched.
foreach(var a in _orderedAttachments)if(a.Target==rig.Actor&&a.AnchorName!=""&&!rig.Anchors.ContainsKey(a.AnchorName))return Error.FileMissingDependencies;
_presentation?.RestorePresentationPoses();_presentationDirty=true;
_selectingRig=true;
try{
// StopRig is played while Rigs still holds the old rig, so it is the old one that stops; if that
// fails the switch is abandoned and the finally block still clears the flag.
if(Rigs.TryGetValue(rig.Actor,out var old)&&!ReferenceEquals(old,rig)){var error=PlayRigAnimation(rig.Actor,StopRig);if(error!=Error.Ok)return error;old.Visible=false;}
Rigs[rig.Actor]=rig;rig.Visible=true;
// Attachments are repointed to the same-named anchors in the new rig, which the earlier check
// guarantees exist.
foreach(var a in _orderedAttachments)if(a.Target==rig.Actor&&a.AnchorName!="")a.Anchor=rig.Anchors[a.AnchorName];
// The rig takes the actor's stored heading about Y, defaulting to 0 when none is stored.
var r=rig.Rotation;r.Y=ActorHeadings.GetValueOrDefault(rig.Actor);rig.Rotation=r;_presentationSnaps.Add(rig.Actor);
}finally{_selectingRig=false;}
// Skipped on the early error return inside the try block.
NotifyRigCompletions();
return Error.Ok;}
private void AdvanceRigSequence(string id){
if(!RigSequences.TryGetValue(id,out var sequence))return;
// When every clip has been started, the sequence ends, Sequence-mode waits finish, and any queued
// animation starts.
if(sequence.Next==sequence.Clips.Length){
RigSequences.Remove(id);
FinishRigWaits(id,RigWaitMode.Sequence,RigAnimationEnd.Finished);
if(Rigs[id].Queued is {} queued)PlayRigAnimation(id,queued);
}else{
int index=sequence.Next;var clip=sequence.Clips[sequence.Next++];var rig=Rigs[id];var player=rig.Player;
var definition=sequence.Definition;
// Only the last clip of a looping sequence loops; all earlier clips play once.
rig.Clips[clip].LoopMode=sequence.Next==sequence.Clips.Length&&sequence.Loop?Animation.LoopModeEnum.Linear:Animation.LoopModeEnum.None;
bool stepped=definition.PoseSteps.Length!=0;
// Without explicit pose steps, a step is built from the clip: its blend ticks apply only to the
// first clip and only when PoseTransition is set, and BlendTicks also becomes the limit.
var step=stepped?definition.PoseSteps[index]:new RigPoseStep(definition.Clips[index],index==0&&definition.PoseTransition?definition.BlendTicks:0,definition.BlendTicks,definition.PoseRelative,definition.RotationOrder);
// A step with ticks sets up a manual pose transition instead of the player's own cross-fade.
if(step.Ticks>0){
var blend=rig.Pose;blend.Nodes=rig.PoseNodes[step.Target];blend.Duration=step.Ticks;
blend.Limit=step.Limit;blend.Elapsed=0;blend.Order=step.Order;
blend.Relative=step.Relative;blend.ResumeClip=!stepped&&!blend.Relative;
for(int surface=0;surface<blend.Nodes.Length;surface++){
// Captures each node's starting transform and Euler angles in the step's rotation order.
blend.Start[surface]=blend.Nodes[surface].Transform;blend.Angles[surface]=blend.Nodes[surface].Basis.Orthonormalized().GetEuler(blend.Order);}
// Plays the target at time 0 with no blend, applies that frame through Advance(0), then pauses so
// the target pose can be read.
player.Play(stepped?definition.PoseTargets[index]:clip,0,1,false);player.Advance(0);player.Pause();
for(int surface=0;surface<blend.Nodes.Length;surface++){
var node=blend.Nodes[surface];var rotation=node.Basis.Orthonormalized().GetEuler(blend.Order);
// For a relative step, the clip's angles are added to the starting angles and the basis is rebuilt
// keeping the node's scale and position.
if(blend.Relative){rotation+=blend.Angles[surface];var orientation=Basis.FromEuler(rotation,blend.Order);
orientation.X*=node.Basis.Scale.X;orientation.Y*=node.Basis.Scale.Y;orientation.Z*=node.Basis.Scale.Z;
node.Transform=new Transform3D(orientation,node.Position);}
// Stores the target and restores the start transform, so the node stays at its start until the
// transition advances.
blend.Target[surface]=node.Transform;blend.Destination[surface]=rotation;node.Transform=blend.Start[surface];}
sequence.BlendTicks=0;sequence.BlendRemaining=blend.Limit;RigPoseTransitions[id]=blend;
}else{player.Play(clip,sequence.BlendTicks/PresentationHz);sequence.BlendTicks=0;
// On the first clip, a positive StartSeconds seeks there, clamped to the clip length; otherwise
// Advance(0) applies the first frame at once, since the player runs manually.
if(index==0&&definition.StartSeconds>0)player.Seek(Math.Min(player.CurrentAnimationLength,definition.StartSeconds),true);else player.Advance(0);}}}
public int ActorConditionCount=>_actorConditionCount;
public void PrepareActorConditions(int capacity){
// Sizing is allowed only while no waits are active, no completions are queued and no notification
// is running; the capacity must be 1 to 16384.
if(capacity<1||capacity>16384||_actorConditionCount!=0||_actorConditionCompletions.Count!=0||_notifyingActorConditions)throw new InvalidOperationException("Prepare actor conditions before starting field events.");
// The pool only grows; a smaller or equal request keeps the current arrays.
if(capacity<=_actorConditions.Length)return;
_actorConditions=new ActorConditionWait[capacity];_freeActorConditions=new int[capacity];_freeActorConditionCount=capacity;
// The free list is a stack filled in reverse, so slot 0 is popped first: capacity 4 gives
// [3,2,1,0], and the first pop reads index 3, which holds 0.
for(int index=0;index<capacity;index++){_freeActorConditions[index]=capacity-index-1;}
_actorConditionAddresses.EnsureCapacity(capacity);_actorConditionCompletions.EnsureCapacity(capacity);}
public Error WaitForActorMotion(string actor,MotionMeasure measure,ThresholdCondition threshold,in PresentationReceipt receipt,ActorConditionCompletion completed,int layer=-1,int period=1,bool outsideSurfaceContact=false){
// Each receipt may back only one wait; the measure must fit 0 to 7, the comparison 0 to 3, and the
// threshold must be finite.
ArgumentNullException.ThrowIfNull(completed);if(period<1||!receipt.Awaited||_actorConditionAddresses.ContainsKey(receipt)||(byte)measure>7||(byte)threshold.Comparison>3||!float.IsFinite(threshold.Threshold))return Error.InvalidData;
if(!Actors.TryGetValue(actor,out var source))return Error.DoesNotExist;
// A layer of -1 means the actor's own walkmesh layer, or 0 if none is stored; the uint cast also
// rejects other negative layers for ground clearance.
if(layer==-1)layer=ActorWalkmeshes.GetValueOrDefault(actor);if(measure==MotionMeasure.GroundClearance&&(uint)layer>=WalkmeshLayers.Length)return Error.InvalidData;
// Active waits plus queued completions must stay below the pool size, so undelivered completions
// still hold capacity.
if(_actorConditionCount+_actorConditionCompletions.Count>=_actorConditions.Length)return Error.OutOfMemory;
int address=_freeActorConditions[--_freeActorConditionCount];_actorConditionAddresses.Add(receipt,address);
_actorConditions[address]=new(){Actor=actor,Target="",Source=source,Receipt=receipt,Completed=completed,Measure=measure,Threshold=threshold,Layer=layer,Period=period,OutsideSurfaceContact=outsideSurfaceContact,Previous=_actorConditionTail,Next=-1};
// New waits are appended at the tail, so they are evaluated in registration order.
if(_actorConditionTail>=0)_actorConditions[_actorConditionTail].Next=address;else _actorConditionHead=address;_actorConditionTail=address;_actorConditionCount++;
return Error.Ok;}
public Error WaitForActorDistance(string actor,in ActorDistanceCondition condition,in PresentationReceipt receipt,ActorConditionCompletion completed){
ArgumentNullException.ThrowIfNull(completed);
// Axes is a three-bit mask that must select at least one axis; the quantum and any fixed position
// must be finite, and the quantum and threshold non-negative.
if(!receipt.Awaited||_actorConditionAddresses.ContainsKey(receipt)||(byte)condition.Threshold.Comparison>3||!float.IsFinite(condition.Threshold.Threshold)||condition.Threshold.Threshold<0||condition.Period<1||(byte)condition.Axes is 0 or >7||!float.IsFinite(condition.Quantum)||condition.Quantum<0||(condition.Position is {} @fixed&&!@fixed.IsFinite()))return Error.InvalidData;
if(!Actors.TryGetValue(actor,out var source))return Error.DoesNotExist;
Node3D destination=null;var target=condition.Target??"";
if(target!=""&&!Actors.TryGetValue(target,out destination))return Error.DoesNotExist;
// MotionDestination uses the actor's current motion destination as a fixed point and drops any
// target; without it, a target or a position is required.
var position=condition.Position.GetValueOrDefault();if(condition.MotionDestination){if(!ActorMotion.TryGetValue(actor,out var motion)||!motion.Destination.HasValue)return Error.InvalidData;position=motion.Destination.Value;target="";destination=null;}
else if(target==""&&condition.Position is null)return Error.InvalidData;
if(_actorConditionCount+_actorConditionCompletions.Count>=_actorConditions.Length)return Error.OutOfMemory;
int address=_freeActorConditions[--_freeActorConditionCount];_actorConditionAddresses.Add(receipt,address);
// PreviousDistance starts at infinity, so OrIncreasing cannot fire on the first evaluation.
_actorConditions[address]=new(){Actor=actor,Target=target,Source=source,Destination=destination,Distance=true,Position=position,Receipt=receipt,Completed=completed,Threshold=condition.Threshold,Period=condition.Period,Axes=condition.Axes,Quantum=condition.Quantum,OrIncreasing=condition.OrIncreasing,PreviousDistance=float.PositiveInfinity,Previous=_actorConditionTail,Next=-1};
if(_actorConditionTail>=0)_actorConditions[_actorConditionTail].Next=address;else _actorConditionHead=address;_actorConditionTail=address;_actorConditionCount++;
return Error.Ok;}
public bool CancelActorCondition(in PresentationReceipt receipt){
if(!_actorConditionAddresses.Remove(receipt,out int address))return false;
ref var wait=ref _actorConditions[address];
if(wait.Previous>=0)_actorConditions[wait.Previous].Next=wait.Next;else _actorConditionHead=wait.Next;
if(wait.Next>=0)_actorConditions[wait.Next].Previous=wait.Previous;else _actorConditionTail=wait.Previous;
// Unlinks the slot, clears it and pushes it back on the free stack; an unknown receipt returns
// false.
wait=default;_freeActorConditions[_freeActorConditionCount++]=address;_actorConditionCount--;return true;}
private void AdvanceActorConditions(){
// The next link is read before the slot can be cancelled and cleared.
for(int address=_actorConditionHead;address>=0;){ref var wait=ref _actorConditions[address];int next=wait.Next;
// A wait is evaluated only on ticks divisible by its period: with period 3, ticks 0, 3, 6 and so
// on.
if(ActorPresentationTick%wait.Period!=0){address=next;continue;}
float value;bool satisfied;
if(wait.Distance){
// Measures toward the live target node if there is one, otherwise toward the fixed position.
var to=wait.Destination?.Position??wait.Position;var from=wait.Source.Position;
// Axes left out of the mask are zeroed on both points, so a mask of only X and Z gives a
// horizontal distance.
for(int axis=0;axis<3;axis++)if(((byte)wait.Axes&(1<<axis))==0){from[axis]=0;to[axis]=0;}
// Coordinates snap down to the quantum grid, and so does the distance: with quantum 0.5, x 1.3 and
// 2.9 become 1.0 and 2.5, giving 1.5.
if(wait.Quantum>0)for(int axis=0;axis<3;axis++){from[axis]=Mathf.Floor(from[axis]/wait.Quantum)*wait.Quantum;
to[axis]=Mathf.Floor(to[axis]/wait.Quantum)*wait.Quantum;}
value=from.DistanceTo(to);if(wait.Quantum>0)value=Mathf.Floor(value/wait.Quantum)*wait.Quantum;
satisfied=wait.Threshold.Matches(value)||(wait.OrIncreasing&&value>wait.PreviousDistance);
// Updated on every evaluated tick, so OrIncreasing compares against the last evaluated distance.
wait.PreviousDistance=value;
}else if(wait.Measure==MotionMeasure.TurnPending){
// Reads 1 while the actor has an unsettled heading job and 0 otherwise.
value=ActorHeadingJobs.TryGetValue(wait.Actor,out var heading)&&!heading.Settled?1:0;
satisfied=wait.Threshold.Matches(value);
}else if(wait.Measure==MotionMeasure.GroundClearance){
var actualActor=wait.Source.Position;var sampled=SurfacePosition(actualActor,-1,WalkmeshLayers[wait.Layer]);
// With no surface below and OutsideSurfaceContact off, the wait is skipped for this tick; with it
// on, the clearance counts as 0.
if(!sampled.Ok&&!wait.OutsideSurfaceContact){address=next;continue;}
value=sampled.Ok?actualActor.Y-sampled.Position.Y:0;
satisfied=wait.Threshold.Matches(value);
}else{
// Measures below 3 read a position axis and the rest read a velocity axis, chosen by the measure
// modulo 3; a missing motion entry reads zero velocity.
var actual=(byte)wait.Measure<3?wait.Source.Position:ActorMotion.TryGetValue(wait.Actor,out var motion)?motion.Velocity:Vector3.Zero;
value=actual[(byte)wait.Measure%3];
satisfied=wait.Threshold.Matches(value);}
if(!satisfied){address=next;continue;}
// The wait is cancelled before its completion is queued, freeing its slot while the walk continues
// from the saved next link.
var satisfiedReceipt=wait.Receipt;var completion=wait.Completed;CancelActorCondition(in satisfiedReceipt);
_actorConditionCompletions.Enqueue((satisfiedReceipt,completion,new(value,ActorPresentationTick,ActorConditionEnd.Satisfied)));
address=next;
}NotifyActorConditions();}
private void RemoveActorConditions(string actor){
// Waits that watch the actor as source or as target are ended with Removed and value 0; delivery
// is left to the caller.
for(int address=_actorConditionHead;address>=0;){ref var wait=ref _actorConditions[address];int next=wait.Next;
if(wait.Actor!=actor&&wait.Target!=actor){address=next;continue;}
var receipt=wait.Receipt;var completion=wait.Completed;CancelActorCondition(in receipt);
_actorConditionCompletions.Enqueue((receipt,completion,new(0,ActorPresentationTick,ActorConditionEnd.Removed)));
address=next;}}
private void NotifyActorConditions(){
// The guard stops re-entry from a callback; completions queued during a callback are drained by
// the outer loop.
if(_notifyingActorConditions)return;_notifyingActorConditions=true;
try{while(_actorConditionCompletions.TryDequeue(out var item))item.Completion(item.Receipt,item.Result);}
finally{_notifyingActorConditions=false;}}
public Error PrepareActorAim(string actorId)
{
if(!Actors.ContainsKey(actorId))return Error.DoesNotExist;
// Adds a default heading state only if missing, so existing state is kept.
if(!_actorHeadingStates.ContainsKey(actorId))_actorHeadingStates.Add(actorId,new());
ActorHeadingJobs.EnsureCapacity(Actors.Count);
ActorHeadings.EnsureCapacity(Actors.Count);
return Error.Ok;
}
public Error PrepareActorMovement(string actorId)
{
if(!Actors.ContainsKey(actorId))return Error.DoesNotExist;
// Adds default physics and steering entries only when absent, so repeated calls keep existing
// state.
if(!ActorPhysics.ContainsKey(actorId))ActorPhysics.Add(actorId,new());
if(!ActorSteering.ContainsKey(actorId))ActorSteering.Add(actorId,new());
ActorSpeeds.EnsureCapacity(Actors.Count);
ActorTurnRates.EnsureCapacity(Actors.Count);
ActorHeadings.EnsureCapacity(Actors.Count);
ActorInteractionOffsets.EnsureCapacity(Actors.Count);
ActorZones.EnsureCapacity(Actors.Count);
return Error.Ok;
}
}
