/*
 * Part of the field view that converts script data into engine calls and drives the camera and
 * palette state of the scene. EngineCommand turns a command name and its argument dictionary into
 * a CalnoDex field command. Balloon builds a dialogue balloon outline from content data, which is
 * loaded once and then kept in _balloonShapes and _paper. ReturnCamera moves or snaps the camera
 * back to the player's gameplay view. LightCrate and TransformPalette both change per-target
 * palettes held in _palettes, and both show the result through ShowPalette.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using Solderen.Games.Vagrant.Runtime;
using CalnoDex;
using CalnoDex.Flow;
using CalnoDex.World;
using CalnoDex.Data;
using Palette = Solderen.Games.Vagrant.Field.PaletteState;

namespace Solderen.Games.Vagrant.Scenes.Field;
/// <summary>The presented field: retail rooms, actors, and every blocking command this scene draws.</summary>
public partial class FieldView:Node3D,IScenePresentation,IFlowPresentation<EventCommand>{
 /// <summary>
 /// Builds a command from the names and values in args. Keys read with PartOr or PartFlag, or
 /// guarded by ContainsKey, are optional; optional fields stay null when their key is absent. Keys
 /// read with the indexer (destination, position, clip, eye_axes and others) must be present. An
 /// unknown type throws ArgumentException.
 /// </summary>
 static CalnoDex.Data.FieldCommand EngineCommand(string type,Godot.Collections.Dictionary args,string actor,Node3D anchor){
   // Reads the first three array elements as floats, so [1,2,3] gives (1,2,3); shorter arrays
   // fail.
   Vector3 V3(Variant value){Godot.Collections.Array f=value.AsGodotArray();return new Vector3(f[0].AsSingle(),f[1].AsSingle(),f[2].AsSingle());}
   Vector2 V2(Variant value){Godot.Collections.Array f=value.AsGodotArray();return new Vector2(f[0].AsSingle(),f[1].AsSingle());}
   // Only the exact value "eye" selects the eye; a missing key or any other text means the target.
   CameraPart part=args.GetValueOrDefault("part","target").AsString()=="eye"?CameraPart.Eye:CameraPart.Target;
   // Enum-valued integers are masked with &3 so they stay within four cases. For screen.fade,
   // "out" is true unless the key is present and false. For camera.guide, frames defaults to 1 and
   // distance_scale to 1, and an unrecognised path name falls back to Line.
   return type switch{
     "actor.turn"=>new ActorTurn(actor,PartOr(args,"heading",0f),PartOr(args,"direction",0),args.ContainsKey("frames")?PartOr(args,"frames",0f):null,PartOr(args,"frames_per_turn",0f)),
     "actor.glide"=>new ActorGlide(actor,V3(args["destination"]),PartFlag(args,"relative"),PartOr(args,"frames_per_unit",0f)),
     "actor.walk"=>new ActorWalkTo(actor,V3(args["destination"]),PartFlag(args,"relative"),args.ContainsKey("heading")?PartOr(args,"heading",0f):null,PartOr(args,"frames_per_unit",0f),PartOr(args,"frames_per_turn",0f)),
     "actor.play" or "actor.queue"=>new ActorClip(actor,args["clip"].AsString(),type=="actor.queue",args.ContainsKey("loop")?PartFlag(args,"loop"):null,PartOr(args,"blend_seconds",0f),PartOr(args,"start_seconds",0f)),
     "actor.shape"=>new ActorReshape(actor,args.ContainsKey("angles")?V3(args["angles"]):null,PartFlag(args,"relative"),PartOr(args,"frames_per_turn",0f),args.ContainsKey("scale")?V3(args["scale"]):null,PartOr(args,"frames",0f)),
     "actor.sway"=>new ActorSway(actor,PartOr(args,"period",0)),
     "actor.rim"=>new ActorRimCommand(actor,args.ContainsKey("offset")?V3(args["offset"]):Vector3.Zero,PartOr(args,"push",0f),args.ContainsKey("tint")?new Color(V3(args["tint"]).X,V3(args["tint"]).Y,V3(args["tint"]).Z):null),
     "actor.wait"=>new ActorWait(actor,(ActorActivity)(byte)PartOr(args,"activity",0)),
     "camera.stage"=>new CameraStage(part,V3(args["position"])),
     "camera.snap"=>new CameraSnap(part),
     "camera.guide"=>new CameraGuide(part,args.GetValueOrDefault("path","line").AsString() switch{"radius"=>CameraPathKind.Radius,"orbit"=>CameraPathKind.Orbit,"turn"=>CameraPathKind.Turn,"follow"=>CameraPathKind.Follow,"actor"=>CameraPathKind.Actor,_=>CameraPathKind.Line},PartOr(args,"ease",0),PartOr(args,"frames",1f)){HeadingEase=PartOr(args,"heading_ease",0),DistanceEase=PartOr(args,"distance_ease",0),HeightEase=PartOr(args,"height_ease",0),Direction=PartOr(args,"direction",0),Turn=PartOr(args,"turn",0f),DistanceScale=PartOr(args,"distance_scale",1f),EndHeight=PartOr(args,"end_height",0f),Actor=actor,Anchor=anchor,Offset=args.ContainsKey("offset")?V3(args["offset"]):Vector3.Zero},
     "camera.wait"=>new CameraStillWait(PartOr(args,"mask",0)),
     "camera.roll"=>new CameraRollTo(PartOr(args,"angle",0f),PartOr(args,"direction",0),PartOr(args,"ease",0),PartOr(args,"frames",0f)),
     "camera.projection"=>new CameraProjectionTo(PartOr(args,"value",0f),PartOr(args,"ease",0),PartOr(args,"frames",0f)),
     "camera.shake"=>new CameraShake(PartOr(args,"cycles",0),PartOr(args,"amplitude",0f),V3(args["eye_axes"]),V3(args["target_axes"]),(CameraShakeEnvelope)(PartOr(args,"envelope",0)&3),PartOr(args,"frames",0f)),
     "camera.anchor"=>new CameraAnchorTo(actor),
     "camera.momentum"=>new CameraMomentumOf(PartFlag(args,"eye"),PartFlag(args,"target")),
     "camera.stop"=>new CameraStop(),
     "camera.curve"=>new CameraCurveSet(PartOr(args,"slot",0),(CameraEaseShape)(PartOr(args,"shape",0)&3),PartOr(args,"power",0)),
     "screen.fade"=>new ScreenFade(args.GetValueOrDefault("mode","mix").AsString() switch{"subtract"=>ScreenFadeMode.Subtract,"add"=>ScreenFadeMode.Add,_=>ScreenFadeMode.Mix},!args.ContainsKey("out")||PartFlag(args,"out"),PartOr(args,"rate",0f)),
     "screen.blank"=>new ScreenBlank(PartFlag(args,"blank")),
     "screen.wait"=>new ScreenFadeWait(),
     "screen.echo"=>new ScreenEchoCommand{Reset=PartFlag(args,"reset"),Preset=PartFlag(args,"preset"),Enabled=args.ContainsKey("enabled")?PartFlag(args,"enabled"):null,StopFrames=PartOr(args,"stop_frames",0f),Blend=args.ContainsKey("blend")?args["blend"].AsString() switch{"add"=>ScreenEchoBlend.Add,"subtract"=>ScreenEchoBlend.Subtract,"quarter_add"=>ScreenEchoBlend.QuarterAdd,_=>ScreenEchoBlend.Half}:null,Scale=args.ContainsKey("scale")?V2(args["scale"]):null,Tint=args.ContainsKey("tint")?V3(args["tint"]):null,Offset=args.ContainsKey("offset")?V2(args["offset"]):null,Trail=args.ContainsKey("trail")?PartFlag(args,"trail"):null,Depth=args.ContainsKey("depth")?PartOr(args,"depth",0f):null,Turn=args.ContainsKey("turn")?PartOr(args,"turn",0f):null,Ease=PartOr(args,"ease",0),Frames=PartOr(args,"frames",0f)},
     "screen.warp"=>new ScreenWarp(PartOr(args,"scale",0f),PartOr(args,"falloff",0f),PartOr(args,"ease",0),PartOr(args,"frames",0f),PartFlag(args,"unless_busy")),
     "screen.scanlines"=>new ScreenScanlines(PartOr(args,"amount",0f),PartOr(args,"period_frames",0f)),
     "screen.glow"=>new ScreenGlowTo(PartOr(args,"depth",0f)),
     "screen.filters_off"=>new ScreenFiltersOff(),
     "picture.set"=>new PictureSet(PartOr(args,"layer",0),args.GetValueOrDefault("blend","over").AsString() switch{"add_until_full"=>ScreenPictureBlend.AddUntilFull,"quarter_add"=>ScreenPictureBlend.QuarterAdd,"wipe"=>ScreenPictureBlend.Wipe,_=>ScreenPictureBlend.Over},V2(args["position"]),PartOr(args,"scale",0f),PartOr(args,"brightness",0f),PartFlag(args,"behind"),args.ContainsKey("rows")?args["rows"].AsInt32Array():[]),
     "picture.ease"=>new PictureEase(PartOr(args,"layer",0),V2(args["position"]),PartOr(args,"scale",0f),PartOr(args,"brightness",0f),PartOr(args,"ease",0),PartOr(args,"frames",0f)),
     "picture.wait"=>new PictureWait(),
     "picture.clear"=>new PictureClear(),
     _=>throw new ArgumentException($"No engine command for {type}.")
    };
 }
 (DialogueShape Shape,int OpenFrames) Balloon(Godot.Collections.Dictionary geometry,int flags){
   // Reads a triangle or a quad: the fourth index is kept only when it is not 255.
   int[] Indices(Godot.Collections.Array polygon){List<int> values=new(){polygon[0].AsInt32(),polygon[1].AsInt32(),polygon[2].AsInt32()};if(polygon[3].AsInt32()!=255)values.Add(polygon[3].AsInt32());return values.ToArray();}
   // The balloon table and paper texture load on first use and are reused after that. Missing
   // content, or an IO or data error reported through Fail, yields (null,0).
   try{if(!_content.Has("dialogue_balloons"))return (null,0);_balloonShapes??=_content.Data("dialogue_balloons");_paper??=_content.ScreenTexture(_balloonShapes["paper"].AsString(),false);}catch(Exception error) when(error is IOException or InvalidDataException){Fail(error.Message);return (null,0);}
   // The low nibble is the size. Size 1 always uses shape 0 and size 5 uses shape 2; any other
   // size takes the shape from bits 8–11. For example, 0x0302 has size 2 and so uses index 3.
   int size=flags&15;int index=size==1?0:size==5?2:flags>>8&15;Godot.Collections.Array shapes=_balloonShapes["shapes"].AsGodotArray();
   // Indices past the content list fall back to script-defined balloons keyed by the index as
   // decimal text. A missing or empty entry means no balloon.
   Godot.Collections.Dictionary shape=index<shapes.Count?shapes[index].AsGodotDictionary():_scriptBalloons.GetValueOrDefault(index.ToString()).AsGodotDictionary();if(shape==null||shape.Count==0)return (null,0);
   // Without an explicit open_frames, bits 4–5 pick one of four 4-bit fields packed in ScriptSpeed
   // (shift 0, 4, 8 or 12), and that field is doubled. Bits 6–7 hold the mirroring flags.
   const int ScriptSpeed=0x45A5;int openFrames=geometry.ContainsKey("open_frames")?geometry["open_frames"].AsInt32():(ScriptSpeed>>((flags>>4&3)*4)&15)*2;float width=geometry["width"].AsSingle(),height=geometry["height"].AsSingle();int flip=flags>>6&3;
   // Coordinates are in 0–255 space. Flip bit 1 mirrors x and bit 0 mirrors y, so 10 becomes 245.
   // Bits 12–15 select an optional extra part.
   Vector2I Flip(int horizontal,int vertical)=>new((flip&2)!=0?255-horizontal:horizontal,(flip&1)!=0?255-vertical:vertical);int select=flags>>12&15;
   // The third value of part 0 gives how many leading vertices are absolute; all vertices after
   // those are relative.
   Godot.Collections.Array parts=shape["parts"].AsGodotArray(),vertices=shape["vertices"].AsGodotArray(),polygons=shape["polygons"].AsGodotArray();int total=vertices.Count,fixed_=parts[0].AsGodotArray()[2].AsInt32();
   // Absolute vertices are scaled from 256 units to the balloon size; x=128 with width 200 gives
   // 100.
   List<Vector2> corners=new();for(int i=0;i<fixed_;i++){Godot.Collections.Array v=vertices[i].AsGodotArray();Vector2I p=Flip(v[0].AsInt32(),v[1].AsInt32());corners.Add(new Vector2(p.X*width/256f,p.Y*height/256f));}
   // A part counts as selected only for indices 1 up to parts.Count-1; 0 means none. Its first
   // value names the base vertex that relative vertices are offset from.
   bool selected=select>=1&&select<parts.Count;int baseVertex=selected?parts[select].AsGodotArray()[0].AsInt32():-1;Godot.Collections.Array baseValues=baseVertex>=0?vertices[baseVertex].AsGodotArray():null;
   // Every relative vertex is flipped first and then read as a signed byte, so 250 becomes -6. The
   // flipped base vertex is then added; with no selection, no offset is applied.
   for(int i=fixed_;i<total;i++){Godot.Collections.Array v=vertices[i].AsGodotArray();Vector2I p=Flip(v[0].AsInt32(),v[1].AsInt32());sbyte x=(sbyte)(byte)p.X,y=(sbyte)(byte)p.Y;Vector2I correction=baseValues==null?Vector2I.Zero:Flip(baseValues[0].AsInt32(),baseValues[1].AsInt32());corners.Add(new Vector2((x+correction.X)*width/256f,(y+correction.Y)*height/256f));}
   // Part 0's polygons are always drawn, and the selected part's polygons are added after them.
   List<int[]> polygonsOut=new();foreach(Variant polygon in polygons[0].AsGodotArray())polygonsOut.Add(Indices(polygon.AsGodotArray()));if(selected)foreach(Variant polygon in polygons[select].AsGodotArray())polygonsOut.Add(Indices(polygon.AsGodotArray()));
   // Relative vertices are stored part by part after the fixed ones, so the selected part's block
   // starts at fixed_ plus the counts of parts 1 through select-1. Its second and third values
   // give the vertex where the outline rejoins and the detour length.
   List<(int,int)> lines=new();int lineSource=fixed_;for(int part=1;part<select&&selected;part++)lineSource+=parts[part].AsGodotArray()[2].AsInt32();int eyeVertex=selected?parts[select].AsGodotArray()[1].AsInt32():-1,eyeCount=selected?parts[select].AsGodotArray()[2].AsInt32():0;
   // Walks the fixed ring edge by edge, detouring at the base vertex. With fixed_=6, base 2,
   // rejoin 3, count 2 and block start 6, this gives 0-1, 1-2, 2-6, 6-7, 7-3, 3-4, 4-5, 5-0. When
   // the rejoin vertex is 0, the ring is already closed and the walk stops.
   for(int polygon=0;polygon<fixed_;polygon++){int source=polygon;if(polygon==baseVertex){for(int i=0;i<eyeCount;i++){lines.Add((source,lineSource+i));source=lineSource+i;}lines.Add((source,eyeVertex));polygon=eyeVertex;if(polygon==0)break;source=polygon;}lines.Add((source,(polygon+1)%fixed_));}
   return (new DialogueShape(corners.ToArray(),polygonsOut.ToArray(),lines.ToArray(),_paper,64,Color.Color8(48,48,48),new Vector2(2,2)),openFrames);
 }
 /// <summary>
 /// Does nothing without a player. The glide length is the combined eye and target travel divided
 /// by 40, truncated; for example, 100 plus 30 gives 3 frames. The anchor is always cleared. When
 /// forced or outside event camera mode, both points snap; otherwise a zero-frame result leaves the
 /// camera where it is. A non-zero result glides the target on a line and the eye on an orbit.
 /// </summary>
 void ReturnCamera(bool immediate=false){EventActor actor=Player;if(actor==null)return;Gameplay.Place(actor.Position);Vector3 lookAt=Gameplay.LookAt,eye=Gameplay.Eye;int frames=(int)(((eye-EventEye).Length()+(lookAt-EventLookAt).Length())/40);Field.SetCameraAnchor("");if(immediate||!_eventCamera){Field.SetCameraPoint(CameraPart.Target,true,RetailActorPresentation.World(lookAt));Field.SetCameraPoint(CameraPart.Eye,true,RetailActorPresentation.World(eye));Field.SnapCamera(CameraPart.Target,RetailActorPresentation.World(lookAt));Field.SnapCamera(CameraPart.Eye,RetailActorPresentation.World(eye));return;}if(frames==0)return;CameraEase ease=Ease(2);Field.SetCameraPoint(CameraPart.Target,true,RetailActorPresentation.World(lookAt));Field.SetCameraPoint(CameraPart.Eye,true,RetailActorPresentation.World(eye));Field.GuideCamera(CameraPart.Target,RetailActorPresentation.World(lookAt),EventTicks(frames),ease,new CameraPath(CameraPathKind.Line));Field.GuideCamera(CameraPart.Eye,RetailActorPresentation.World(eye),EventTicks(frames),ease,new CameraPath(CameraPathKind.Orbit,default,ease,ease,ease));}
 /// <summary>
 /// Requires a "channel" key. Any value other than "eye" means the target.
 /// </summary>
 static CameraPart Part(Godot.Collections.Dictionary args)=>args["channel"].AsString()=="eye"?CameraPart.Eye:CameraPart.Target;
 /// <summary>
 /// A crate that loses the highlight gets its stored palette back, or a default one. Passing null
 /// only clears the highlight. The shared _crateLight offset scales with pulse; 0.5 gives (0, .085,
 /// .065).
 /// </summary>
 public void LightCrate(string id,float pulse){if(_litCrate!=null&&_litCrate!=id)ShowPalette(_litCrate,_palettes.GetValueOrDefault(_litCrate)??new Palette());_litCrate=id;if(id==null)return;_crateLight.Offset=(new Vector3(0,.17f,.13f)*pulse).ToNumerics();ShowPalette(id,_crateLight);}
 /// <summary>
 /// The fade uses its low byte: 0 gives 0 frames, 1 gives 2, 2–3 give 4, 4–7 give 8, and 8 or more
 /// give 16 per step of eight (20 gives 32). Brightness weights the offset channels 2:3:1. Unlisted
 /// ops add delta to the current offset. Op 11 keeps the current values and ignores delta. A
 /// zero-frame change is applied at once, and any change restarts from the current values.
 /// </summary>
 void TransformPalette(string target,int op,Vector3 delta,int fade){fade&=255;int frames=fade==0?0:fade>=8?16*(fade>>3):fade>=4?8:fade>=2?4:2;if(!_palettes.TryGetValue(target,out Palette palette))_palettes[target]=palette=new Palette();float scale=palette.Scale,grey=palette.Grey;Vector3 offset=palette.Offset.ToGodot();float bright=(2*offset.X+3*offset.Y+offset.Z)/6;var to=op switch{1=>(scale/2,grey/2,offset/2+delta),2=>(0,scale+grey,new Vector3(bright,bright,bright)+delta),3=>(0,(scale+grey)/2,new Vector3(bright,bright,bright)/2+delta),4 or 9=>(1,0,delta),5=>(.5f,0,delta),6=>(0,1,delta),7=>(0,.5f,delta),8 or 15=>(1,0,Vector3.Zero),12=>(-scale,-grey,Vector3.One-offset+delta),13=>(.75f,0,delta),_=>(scale,grey,offset+delta)};if(op==11)to=(scale,grey,offset);palette.From=(scale,grey,offset.ToNumerics());palette.To=(to.Item1,to.Item2,to.Item3.ToNumerics());palette.Frames=op==11?0:frames;palette.Elapsed=0;if(palette.Frames==0)(palette.Scale,palette.Grey,palette.Offset)=palette.To;ShowPalette(target,palette);}
}
