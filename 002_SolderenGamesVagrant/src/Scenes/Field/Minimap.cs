using Godot;
using System;
using System.Collections.Generic;

namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>The rotating outline of the current zone's rooms. It slides into view inside a frame
/// that pulses red while the field is drawn.</summary>
public sealed partial class Minimap:RetailScreen
{
	const float Cos=42128f/256/256,
			Sin=50208f/256/256;
	const float Depth=256,H=512;
	static readonly Rect2 Area=new(216,156,96,64);
	readonly List<(Godot.Collections.Dictionary poly, bool layers)> _rooms=new();
	Func<int,bool> _open=_=>true;
	int _entered=-1;//the marker the cursor stands on, drawn blinking
	/// <summary>The sheet that holds the closed-link marker at (216,152,8,8).</summary>
	Texture2D _cursor;
	Control _area,_frame;
	float _yaw;
	bool _shown,_drawn;
	int _slide,_pulse,_blink,_ticks;

	public void Configure(Texture2D cursor)
	{
		_cursor=cursor;
		_frame=new()
				{
						Name="Frame",MouseFilter=MouseFilterEnum.Ignore,
						AnchorRight=1,AnchorBottom=1,Material=new CanvasItemMaterial {BlendMode=CanvasItemMaterial.BlendModeEnum.Add}
				};
		_frame.Draw+=DrawFrame;
		AddChild(_frame);
		_area=new Control {Name="Area",MouseFilter=MouseFilterEnum.Ignore,ClipContents=true,TextureFilter=TextureFilterEnum.Nearest};
		_area.Draw+=DrawArea;
		AddChild(_area);
		Resized+=Place;
		Place();
	}
	Vector2 Unit=>FieldView.Pin(Size,2).Unit;
	/// <param name="rooms">The rooms of the current zone; the first is always drawn, with its layers.</param>
	/// <param name="visited">The (zone,map) pairs of the rooms that have been seen; only these of the
	/// other rooms are drawn.</param>
	/// <param name="open">Whether a marker's link (offset by 831) is open; closed ones show the cursor sprite.</param>
	/// <param name="entered">The marker the cursor stands on; -1 if there is none.</param>
	public void SetRooms(Godot.Collections.Array rooms,ICollection<(int,int)> visited,Func<int,bool> open,int entered)
	{
		_rooms.Clear();
		_open=open;
		_entered=entered;
		if(rooms!=null)for(int i=0;i<rooms.Count;i++)
			{
				Godot.Collections.Dictionary r=rooms[i].AsGodotDictionary();
				if(i!=0)
				{
					if(!visited.Contains((r["zone"].AsInt32(),r["map"].AsInt32()))) continue;
				}
				// Index 0 is kept whether or not it was visited, and it is the only room drawn
				// with lines, fills and markers.
				_rooms.Add((r,i==0));
			}
		_area.QueueRedraw();
	}
	public void Set(bool shown,float yaw,bool drawn)
	{
		// The current state is compared before it is overwritten, so a redraw is queued only on a
		// real change.
		if(yaw!=_yaw) _area.QueueRedraw();
		if(drawn!=_drawn) _frame.QueueRedraw();
		(_shown,_yaw,_drawn)=(shown,yaw,drawn);
	}

	public override void _PhysicsProcess(double delta)
	{
		// Runs on every other physics tick only, so sliding, pulsing and blinking all advance at
		// half the physics rate.
		if((++_ticks&1)!=0) return;
		int slide=_slide;
		// Slide stays within 0..8. It opens one step per update and closes two, so closing takes 4
		// updates against 8 for opening.
		_slide=_shown?Math.Min(8,_slide+1):Math.Max(0,_slide-2);
		_pulse=_drawn?_pulse+1:0;
		// Compares bit 16 before and after the increment, so the blink state flips once every 16
		// updates and only those flips force a redraw.
		bool blink=(_blink++&16)!=0;
		if(slide!=_slide||blink!=((_blink&16)!=0)) _area.QueueRedraw();
		if(slide!=_slide||_drawn) _frame.QueueRedraw();
	}

	void DrawFrame()
	{
		static Color Red(int r)=>Color.Color8((byte)Math.Clamp(r,0,255),0,0);
		if(_slide<=0) return;
		Vector2 pixel=Unit;
		//the frame pulses red while drawn and stays green otherwise, dimmed to a quarter
		Color[] or;
		if(_drawn)
		{
			// 256/4096 of a turn per pulse step gives one full cycle every 16 steps. The sine term
			// spans ±64, so alpha runs from 64 to 192. With +63 the middle segment reaches 255 and
			// is clamped there.
			int alpha=128-(int)(Math.Sin(_pulse*256*(2*Math.PI)/4096)*4096)/64;
			or=[Red(alpha),Red(alpha+32),Red(alpha+63),Red(alpha+32),Red(alpha)];
		}
		else or=[Color.Color8(0,128,0),Color.Color8(0,192,0),Color.Color8(0,255,0),Color.Color8(0,192,0),Color.Color8(0,128,0)];
		// The quarter dimming also applies to the pulsing red, so it peaks near 63 before additive
		// blending.
		for(int i=0;i<or.Length;i++) or[i]=new Color(or[i].R/4,or[i].G/4,or[i].B/4);
		Vector2[] points=
		[
			new(215,155),new(313,155),new(313,220),new(215,220),new(215,155)
		];
		Vector2 Origin=FieldView.Pin(Size,2).Edge;
		// The half-pixel offset centres each one-pixel-wide line on its pixel instead of on a
		// pixel edge.
		for(int i=0;i<points.Length;i++) points[i]=Origin+(points[i]+new Vector2(0.5f,0.5f))*pixel;
		_frame.DrawPolylineColors(points,or,pixel.Y);
	}

	struct Projection {public float c,s;public Vector2 centre,unit;public Minimap owner;}
	struct Outline {public Vector2[] points;}
	void DrawArea()
	{
		const int VERTICAL=4,BLINK=16,ANY=31;
		if(_slide<=0||_rooms.Count==0) return;
		Projection a;
		a.owner=this;
		a.unit=Unit;
		// Yaw uses 4096 units per turn, offset by half a turn. For example, yaw 1024 gives theta =
		// 1024·2π/4096 = π/2.
		float theta=(2048-_yaw)*(2*Mathf.Pi)/4096;
		a.s=Mathf.Sin(theta);
		a.c=Mathf.Cos(theta);
		// Centre x goes from 392 when hidden to 392−8·16 = 264 when fully shown, which slides the
		// map in from the right.
		a.centre=new Vector2(392-_slide*16,196);
		Color opaque=new(0,0.49803922f,0.24705882f,0.5f);

		// entered last so the floor the player stands on draws over the rest
		for(int i=_rooms.Count-1;i>=0;i--)
		{
			Outline m;
			(Godot.Collections.Dictionary poly,bool layers)=_rooms[i];
			Godot.Collections.Array verts=poly["vertices"].AsGodotArray();
			m.points=new Vector2[verts.Count];
			for(int j=0;j<m.points.Length;j++) m.points[j]=Project(verts[j].AsGodotArray(),ref a);
			if(layers) Lines(poly["lines"].AsGodotArray(),new Color(0,0.37254903f,0.18431373f,0.5f),ref a,ref m);
			Lines(poly["edges"].AsGodotArray(),new Color(0,0.49803922f,1,0.5f),ref a,ref m);
			if(!layers) continue;
			foreach(Godot.Variant q in poly["quads"].AsGodotArray())
			{
				var c=q.AsGodotArray();
				int x0=c[0].AsInt32(),x1=c[1].AsInt32(),x2=c[2].AsInt32(),x3=c[3].AsInt32();
				// Quads that reference a vertex past the room's vertex list are skipped, not drawn
				// partly.
				if(Math.Max(Math.Max(x0,x1),Math.Max(x2,x3))>=m.points.Length) continue;
				_area.DrawPrimitive([m.points[x0],m.points[x1],m.points[x2]],[opaque,opaque,opaque],[],null);
				_area.DrawPrimitive([m.points[x0],m.points[x2],m.points[x3]],[opaque,opaque,opaque],[],null);
			}
			foreach(Godot.Variant t in poly["triangles"].AsGodotArray())
			{
				Godot.Collections.Array c=t.AsGodotArray();
				if(c[0].AsInt32()<m.points.Length&&c[1].AsInt32()<m.points.Length&&c[2].AsInt32()<m.points.Length)
					_area.DrawPrimitive(
					[m.points[c[0].AsInt32()],m.points[c[1].AsInt32()],m.points[c[2].AsInt32()]],[opaque,opaque,opaque],[],null);
			}
			Godot.Collections.Array marks=poly["markers"].AsGodotArray();
			for(int i2=0;i2<marks.Count;i2++)
			{
				Godot.Collections.Array mark=marks[i2].AsGodotArray();
				if(mark[0].AsInt32()>=m.points.Length) continue;
				int flags=mark[2].AsInt32()|(i2==_entered?BLINK:0);
				int link=mark[3].AsInt32();
				// Marker position in screen pixels, rounded so the cross lands on whole pixels.
				Vector2 at=(m.points[mark[0].AsInt32()]/a.unit-new Vector2(0.5f,0.5f)).Round();
				Color colour;
				// Link 0 means the marker has no link. A closed link shows only the sprite, and
				// its flags are ignored.
				if(link!=0&&!_open(831+link))
				{
					if(_cursor!=null)
						_area.DrawTextureRectRegion(_cursor,new Rect2((at-new Vector2(3,4))*a.unit,new Vector2(8,8)*a.unit),
								new Rect2(216,152,8,8));
					continue;
				}
				if((flags&BLINK)!=0)
				{
					// The entered marker is hidden for half of each blink period.
					if((_blink&16)==0) continue;
					colour=Color.Color8(255,0,127);
				}
				else if((flags&VERTICAL)!=0) colour=Color.Color8(0,127,255);
				else if((flags&ANY)!=0) continue;
				else colour=Color.Color8(127,127,127);
				_area.DrawRect(new Rect2((at+new Vector2(0,-1))*a.unit,new Vector2(1,3)*a.unit),colour);
				_area.DrawRect(new Rect2((at+new Vector2(-1,0))*a.unit,new Vector2(3,1)*a.unit),colour);
			}
		}
	}
	/// <summary>The area's clip rectangle follows the pinned frame as the window changes shape.</summary>
	void Place()
	{
		_area.Position=FieldView.Pin(Size,2).Edge+Area.Position*Unit;
		_area.Size=Area.Size*Unit;
	}
	/// <summary>A room vertex turned by the yaw, tilted by the fixed pitch and put in perspective
	/// (depth offset 256, projection distance 512), floored to a pixel of the area and centred on it.</summary>
	static Vector2 Project(Godot.Collections.Array v,ref Projection a)
	{
		float x=v[0].AsSingle(),y=v[1].AsSingle(),z=v[2].AsSingle();
		float rx=a.c*x+a.s*z;
		float ry=a.s*Sin*x+Cos*y-a.c*Sin*z;
		float rz=-a.s*Cos*x+Sin*y+a.c*Cos*z+Depth;
		Vector2 p=a.centre+new Vector2(rx,ry)*H/Math.Max(1f,rz);
		return (p.Floor()-Area.Position+new Vector2(0.5f,0.5f))*a.unit;
	}
	void Lines(Godot.Collections.Array list,Color colour,ref Projection a,ref Outline m)
	{
		foreach(Godot.Variant t in list)
		{
			var c=t.AsGodotArray();
			if(c[0].AsInt32()>=m.points.Length||c[1].AsInt32()>=m.points.Length) continue;
			_area.DrawLine(m.points[c[0].AsInt32()],m.points[c[1].AsInt32()],colour,a.unit.Y);
		}
	}
}
