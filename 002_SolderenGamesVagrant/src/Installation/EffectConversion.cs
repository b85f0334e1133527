/*
 * Turns one numbered effect package into a JSON definition, plus Godot images keyed by the given
 * name. Export rebuilds a local VRAM and CLUT copy from the shared and per-effect FBT/FBC files,
 * then splits the package into typed, length-prefixed sections. Textured records are cut from that
 * VRAM, colour-converted by Put and shelf-packed into one atlas. Renderer routines of the effect's
 * plugin are named by hashing them against Templates. Grid-rendered emitters also get whole VRAM
 * pages.
 */
using Godot;
using System;
using Solderen.Games.Vagrant.Runtime;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Collections.Generic;

namespace Solderen.Games.Vagrant.Installation;

/// <summary>
/// Converts effect packages into JSON definitions, texture atlases and VRAM pages.
/// </summary>
public static partial class EffectConversion
{
	/// <summary>
	/// Both wrappers return the payload (header excluded) of the first section with their type, or
	/// an empty array.
	/// </summary>
	public static byte[] SoundBank(byte[] p) => Block(p, 12);
	public static byte[] SoundSequence(byte[] p) => Block(p, 13);
	static byte[] Block(byte[] p, int wanted)
	{
		int a=0;
		// Each section starts with a u16 total length and a u16 type; a zero type or a length
		// under 4 ends the walk, and the payload is clipped to the array end.
		while(a+4<=p.Length){int l=BitConverter.ToUInt16(p,a),t=BitConverter.ToUInt16(p,a+2);if(t==0||l<4)break;if(t==wanted)return p[(a+4)..Math.Min(p.Length,a+l)];a+=l;}
		return Array.Empty<byte>();
	}
	/// <summary>
	/// Addresses from the purge table are turned into file offsets by subtracting Overlay, for both
	/// purge and the plugin image.
	/// </summary>
	private const uint Overlay=0x800F9800,RendererIndices=0x800FCE3C,RendererEntries=0x800FD15C;
	// Fingerprints each renderer routine of the effect's plugin to name its template.
	public static JsonArray Renderers(int id, byte[] purge, byte[] plg)
	{
		JsonArray list=new();
		// The u16 index table holds one start per id, and entry id+1 is that id's end, so two
		// slots must fit.
		if(plg==null||plg.Length==0||At(RendererIndices)+(id+2)*2>purge.Length)return list;
		int At(uint address)=>(int)(address-Overlay);
		ushort first=BitConverter.ToUInt16(purge,At(RendererIndices)+id*2),last=BitConverter.ToUInt16(purge,At(RendererIndices)+(id+1)*2);
		for(int e=first;e<last;e++)
		{
			uint entry=BitConverter.ToUInt32(purge,At(RendererEntries)+e*4);
			// A null entry or one outside the plugin still adds an empty name, so list positions
			// keep matching renderer indices.
			int start=entry==0?-1:At(entry);
			if(start<0||start+4>plg.Length)
			{
				list.Add("");
				continue;
			}
			List<byte> bytes=new();
			// Jump targets and immediates are masked so copies loaded at other
			// addresses hash alike.
			static uint Mask(uint word)=>(word >> 26)is 2 or 3 ? word & 0xfc000000 : (word >> 26)==0 || (word >> 26)==18 ? word : word & 0xffff0000;
			// Jumps keep only their opcode, opcodes 0 and 18 stay whole, and every other word
			// keeps its upper 16 bits.
			for(int offset=start;offset+4<=plg.Length;offset+=4)
			{
				uint word=BitConverter.ToUInt32(plg,offset);
				bytes.AddRange(BitConverter.GetBytes(Mask(word)));
				if(word==0x3e00008)
				{
					// The delay slot after the return still belongs to the routine.
					if(offset+8>plg.Length)break;
					bytes.AddRange(BitConverter.GetBytes(Mask(BitConverter.ToUInt32(plg,offset+4))));
					break;
				}
			}
			// Only the first 8 hex digits of the MD5 form the key; an unknown hash yields an empty
			// name.
			string key=Convert.ToHexStringLower(MD5.HashData(bytes.ToArray()))[..8];
			list.Add(Templates.GetValueOrDefault(key,""));
		}
		return list;
	}
	/// <summary>
	/// Alpha is 0 for colour 0, 255 when bit 15 is set and 254 otherwise, so a black pixel with bit
	/// 15 stays opaque.
	/// </summary>
	private static void Put(byte[] data,int at,ushort colour)
	{
		Color color=TitleConversion.ToColor(colour,false).ToGodot();
		data[at]=(byte)color.R8;data[at+1]=(byte)color.G8;data[at+2]=(byte)color.B8;
		data[at+3]=colour==0?(byte)0:(colour&0x8000)!=0?(byte)255:(byte)254;
	}

	/// <summary>
	/// The local VRAM copy covers only the 512x256 halfword region starting at (512,256), and CLUT
	/// coordinates are made relative to (768,240).
	/// </summary>
	private const int VramX = 512, VramY = 256, VramWidth = 512, VramHeight = 256;
	private const int ClutX = VramX + 256, ClutY = VramY - 16, TrailStyles = 9;
	private static readonly Dictionary<string, string> Templates= new()
	{
		["ebb11563"] = "grid",
		["8e1960da"] = "closed_ring",
		["6d1c5cc7"] = "closed_ring:4",
		["1f897c1f"] = "closed_ring:4",
		["a7fa7525"] = "closed_ring:tiled",
		["494c0eb8"] = "closed_ring:transposed",
		["1ffea28a"] = "ring",
		["64dca2ae"] = "ring:transposed",
		["8c70356f"] = "surface",
		["4e132a9f"] = "surface:4",
		["41ea6d8d"] = "mirrored_surface",
		["44f320d5"] = "mirrored_surface:4",
		["50ed887d"] = "rotating_surface",
		["838ca626"] = "rotating_surface:4",
		["21e59bb5"] = "mesh",
		["c8f16fde"] = "trail:" + TrailStyles,
		["3842947f"] = "trail:5",
		["839c4166"] = "strands",
		["d46b7540"] = "strands:lines",
	};

	/// <summary>
	/// Returns null when the package file is missing; images are added to output as they are built.
	/// </summary>
	public static JsonObject Export(int id, Func<string, byte[]> read, string name, IDictionary<string, Image> output)
	{
		var p = read($"EFFECT/E{id:d3}.P");
		if (p == null)
			return null;

		// FBT slot n occupies 128 bytes of each of the 256 rows (64 halfwords),
		// while FBC table n supplies CLUT line n.
		var vram=new ushort[VramWidth*VramHeight];
		// Eight CLUT lines of 256 entries.
		var clut=new ushort[2048];
		Fbt(read("EFFECT/E000_0.FBT"),0);Fbc(read("EFFECT/E000_0.FBC"),0);
		if(id!=0)for(int slot=1;slot<8;slot++)Fbt(read($"EFFECT/E{id:d3}_{slot}.FBT"),slot);
		if(id!=0)Fbc(read($"EFFECT/E{id:d3}_1.FBC"),1);
		var sections=new Dictionary<int,(int position,int size)>();
		// Unlike Block, a repeated section type overwrites the earlier one, so the last wins;
		// positions point past the 4-byte header.
		for(int offset=0;offset+4<=p.Length;){int length=BitConverter.ToUInt16(p,offset),type=BitConverter.ToUInt16(p,offset+2);if(type==0||length<4)break;sections[type]=(offset+4,length-4);offset+=length;}
		JsonObject root=new(){["id"]=id};
		JsonArray frames=new(),records=new();

		List<(byte[],int,int)> atlases=new();
		List<(int,int,int,int,int,int,int)> recordsources=new();
		if(sections.TryGetValue(1, out var sources))
		{
			// Header: signed animation count, u16 offset of the records, then one u32 offset per
			// animation, all relative to the section.
			int table=sources.position,animations=S2(table),recordStart=U2(table+2);int count=Math.Max(0,(sources.size-recordStart)/24);
			List<int> animation=new();
			for(int anim=0;anim<animations;anim++)animation.Add(U4(table+4+anim*4));
			for(int anim=0;anim<animations;anim++)
			{
				// An animation's frame pairs run to the next animation's offset, and the last
				// one's run to the records.
				var end=anim+1<animations?animation[anim+1]:recordStart;
				JsonArray entries=new();
				for(int at=animation[anim];at+4<=end && at+4<=sources.size;at+=4)entries.Add(new JsonArray{U2(table+at),U2(table+at+2)});
				frames.Add(entries);
			}
			for(int index=0;index<count;index++)
			{
				// Each 24-byte record: u16 CLUT source, u16 mode, bytes x, y, width, height, then
				// eight s16 corner values.
				int at=table+recordStart+index*24;
				recordsources.Add((U2(at),U2(at+2),p[at+4],p[at+5],p[at+6],p[at+7],at+8));
			}
		}
		if(id==0)
		{
			// E000 also carries the plugin's fixed trail records, one per style.
			JsonArray trails=new();
			// Styles are laid out three per column: style 4 gives x=104+40*1=144 and y=72+10*1=82,
			// each 32x8, with corners -1 meaning all zero.
			for(int style=0;style<TrailStyles;style++){trails.Add(recordsources.Count);recordsources.Add((0x3c40,0x38,104+40*(style/3),72+10*(style%3),32,8,-1));}
			root["trails"]=trails;
		}
		foreach(var (source,mode,x,y,width,height,corners) in recordsources)
		{
			// Mode 0x38 gives page 8, so left=0; bit 4 set gives top=0; depth 0 means 4-bit, 1
			// means 8-bit, and anything else means direct 16-bit colour.
			int left=(mode&15)*64-VramX, top=((mode>>4)&1)*VramY-VramY, bpp=(mode>>7)&3;
			// Source 0x3C70 has x field 48 (48*16=768) and y 241, so warp=0 and row=1, reading
			// clut[256+index].
			int warp=(source&63)*16-ClutX, row=((source>>6)&511)-ClutY;
			// Zero-sized records still get a 1x1 transparent image so atlas and record indices
			// stay aligned.
			int w=Math.Max(1,width), h=Math.Max(1,height);
			byte[] pixels=new byte[w*h*4];
			for(int v=0;v<height;v++)for(int u=0;u<width;u++)
			{
				// Texels outside the local VRAM stay transparent.
				int uu=x+u,vv=top+y+v;if(vv<0||vv>=VramY)continue;
				int index;
				if(bpp==1)
				{
					// Two 8-bit texels per halfword, low byte first; 4-bit packs four, low nibble
					// first.
					int xx=left+uu/2;if(xx<0||xx>=VramX)continue;
					index=(vram[vv*VramX+xx]>>((uu&1)*8))&255;
				}
				else if(bpp==0)
				{
					int xx=left+uu/4;if(xx<0||xx>=VramX)continue;
					index=(vram[vv*VramX+xx]>>((uu&3)*4))&15;
				}
				else
				{
					int xx=left+uu;if(xx<0||xx>=VramX)continue;
					Put(pixels,(v*w+u)*4,vram[vv*VramX+xx]);
					continue;
				}
				// Indices that land outside the CLUT copy leave the texel transparent.
				int c=row*256+warp+index;if(row<0||c<0||c>=clut.Length)continue;
				Put(pixels,(v*w+u)*4,clut[c]);
			}
			atlases.Add((pixels,w,h));
			// Four corner offsets (x, y pairs) per record.
			JsonArray motion=new();
			for(int entry=0;entry<8;entry++)motion.Add(corners<0?0:S2(corners+entry*2));
			// Blend comes from mode bits 5-6 and the semi flag from source bit 15.
			records.Add(new JsonObject{["blend"]=(mode>>5)&3, ["semi"]=(source&32768)!=0, ["corners"]=motion});
		}
		if(atlases.Count>0)
		{
			// Pack all records into one 1024-wide texture.
			int x=0,y=0,rowHeight=0; List<(int x,int y)> places=new();
			foreach(var image in atlases)
			{
				// Shelf packing leaves a one-pixel gap after each image and each row, and starts a
				// new row when the next image would pass 1024.
				if(x+image.Item2>1024){x=0;y+=rowHeight+1;rowHeight=0;}
				places.Add((x,y));
				x+=image.Item2+1;rowHeight=Math.Max(rowHeight,image.Item3);
			}
			int height=Math.Max(1,y+rowHeight);
			byte[] merged=new byte[1024*height*4];
			for(int index=0;index<atlases.Count;index++)
			{
				var atlas=atlases[index];byte[] pixels=atlas.Item1;int width=atlas.Item2,rows=atlas.Item3;
				for(int row=0;row<rows;row++)Array.Copy(pixels,row*width*4,merged,((places[index].y+row)*1024+places[index].x)*4,width*4);
				// Records and atlases were added in the same order, so index links each image to
				// its record.
				records[index]["rect"]=new JsonArray{places[index].x,places[index].y,width,rows};
			}
			output[$"{name}_atlas"]=Image.CreateFromData(1024,height,false,Image.Format.Rgba8,merged);
			root["atlas"]=$"{name}_atlas";root["atlas_size"]=new JsonArray{1024,height};
		}
		root["frames"]=frames;root["records"]=records;
		JsonArray programs=new();
		if(sections.TryGetValue(2,out var instructionData))
		{
			int position=instructionData.position;
			// Section 2 holds a u32 program count and u16 start offsets; counts read as negative
			// run no programs.
			for(int program=0,programCount=U4(position);program<programCount;program++)
			{
				JsonArray words=new();
				for(int word=U2(position+4+program*2);word+4<=instructionData.size;word+=4)
				{
					uint value=BitConverter.ToUInt32(p,position+word);
					words.Add((long)value);
					// A word whose top nibble is 2 or 3 ends the program and is kept as its last
					// word.
					if((value>>28)is 2 or 3)break;
				}
				programs.Add(words);
			}
		}
		root["programs"]=programs;
		JsonArray curves=new();
		if(sections.TryGetValue(4,out var curveData))
		{
			// A u16 curve count and u16 sample offset, then one length byte per curve; samples are
			// stored back to back.
			int table=curveData.position,curveCount=U2(table),samples=table+U2(table+2);
			for(int curve=0;curve<curveCount;curve++)
			{
				int length=p[table+4+curve];
				JsonArray data=new();
				for(int i=0;i<length && samples+i<table+curveData.size;i++)data.Add((int)p[samples+i]);
				// The sample pointer advances by the full stated length even when clipping at the
				// section end cut the curve short.
				curves.Add(data);samples+=length;
			}
		}
		root["curves"]=curves;
		JsonArray timelines=new();
		if(sections.TryGetValue(3,out var timelineData))
		{
			int block=timelineData.position;
			for(int track=0,tracks=U4(block);track<tracks;track++)
			{
				// Each track offset leads to a u32 entry count followed by 4-byte entries: type
				// byte, count byte and a u16 data offset from the section start.
				int list=block+U2(block+4+track*2),entries=U4(list);
				JsonArray events=new();
				for(int index=0;index<entries;index++)
				{
					int dataOffset=p[list+4+index*4],count=p[list+5+index*4],data=block+U2(list+6+index*4);
					// Bytes per event depend on the type; unlisted types get no events. Reads are
					// bounded by the package end, not the section.
					int arguments=dataOffset switch{1 or 2 or 12=>4,3=>9,5=>2,4 or 6 or 7 or 8 or 9 or 10 or 13=>8,_=>0};
					JsonArray eventData=new();
					for(int entry=0;arguments>0 && entry<count && data+(entry+1)*arguments<=p.Length;entry++)
					{
						JsonArray arg=new();
						for(int argument=0;argument<arguments;argument++)arg.Add((int)p[data+entry*arguments+argument]);
						eventData.Add(arg);
					}
					events.Add(new JsonObject{["type"]=dataOffset,["events"]=eventData});
				}
				timelines.Add(events);
			}
		}
		root["timelines"]=timelines;
		JsonArray emitters=new();
		if(sections.TryGetValue(5,out var spawnerData))
		{
			int table=spawnerData.position;
			// Emitter slots are raw 204-byte blocks after a u32 count, cut off where a whole slot
			// no longer fits.
			for(int slot=0,slots=U4(table);slot<slots && 4+(slot+1)*204<=spawnerData.size;slot++)
			{
				JsonArray slotData=new();
				for(int offset=0;offset<204;offset++)slotData.Add((int)p[table+4+slot*204+offset]);
				emitters.Add(slotData);
			}
		}
		root["emitters"]=emitters;
		JsonArray script=new();
		if(sections.TryGetValue(8,out var programData))
			for(int offset=0;offset<programData.size;offset++)script.Add((int)p[programData.position+offset]);
		root["script"]=script;
		// The header is only read when at least 26 bytes exist; bytes 16-17 are skipped.
		if(sections.TryGetValue(9,out var effectors) && effectors.size>=26)
		{
			int at=effectors.position;
			root["header"]=new JsonObject{["gravity"]=new JsonArray{S2(at),S2(at+2),S2(at+4),S2(at+6),S2(at+8),S2(at+10)},["drag"]=new JsonArray{S2(at+12),S2(at+14)},["gravity_curve"]=(int)p[at+18],["drag_curve"]=(int)p[at+19],["parts"]=(int)p[at+20],["anchors"]=(int)p[at+21],["remap"]=new JsonArray{(int)p[at+22],(int)p[at+23],(int)p[at+24],(int)p[at+25]}};
		}
		JsonArray anchorBindings=new();
		if(sections.TryGetValue(10,out var anchorData))
			for(int index=0;(index+1)*56<=anchorData.size;index++)
			{
				// 56-byte anchors; the 18 transform values fill bytes 20-55, and rotation
				// components alternate with mode, packed and shape fields.
				int at=anchorData.position+index*56;JsonArray matrix=new();for(int value=0;value<18;value++)matrix.Add(S2(at+20+value*2));
				anchorBindings.Add(new JsonObject{["flags"]=U2(at),["actor"]=(int)p[at+2],["bone"]=(int)p[at+3],["curves"]=new JsonArray{(int)p[at+4],(int)p[at+5],(int)p[at+6],(int)p[at+7]},["rotation"]=new JsonArray{S2(at+8),S2(at+12),S2(at+16)},["mode"]=U2(at+10),["packed"]=U2(at+14),["shape"]=U2(at+18),["transform"]=matrix});
			}
		root["anchors"]=anchorBindings;
		JsonArray envelopes=new();
		if(sections.TryGetValue(11,out var pathData))
		{
			int table=pathData.position;
			for(int path=0,paths=U4(table);path<paths;path++)
			{
				// The first byte at each path offset is a further skip added before reading.
				int at=U2(table+4+path*2);at+=p[table+at];JsonArray track=new();
				// Pairs are read until one whose first byte is 0, which is kept as the terminator.
				while(at+1<pathData.size){track.Add((int)p[table+at]);track.Add((int)p[table+at+1]);if(p[table+at]==0)break;at+=2;}
				envelopes.Add(track);
			}
		}
		root["envelopes"]=envelopes;
		JsonArray rumbles=new();
		if(sections.TryGetValue(11,out var rumbleData))
		{
			int table=rumbleData.position;
			for(int group=0,groups=U4(table);group<groups;group++)
			{
				int at=U2(table+4+group*2);
				// Section 11 is read a second time here, passing each group's bytes from its
				// offset to the section end to VibrationDriver.Decode.
				JsonArray track=new();foreach(byte record in VibrationDriver.Decode(p.AsSpan(table+at,rumbleData.size-at)))track.Add((int)record);rumbles.Add(track);
			}
		}
		root["rumbles"]=rumbles;
		var plg=read($"EFFECT/PLG{id:d3}.BIN");var purge=read("EFFECT/EFFPURGE.BIN");
		// Without the purge table no renderer names are produced, so no grid pages follow.
		var renderers=purge==null?new JsonArray():Renderers(id,purge,plg);root["renderers"]=renderers;
		var colours=StandardColours(plg);if(colours!=null)root["colours"]=colours;
		// Grid-rendered emitters sample whole VRAM pages; each page used is
		// exported once.
		JsonObject pages=new();
		foreach(JsonNode track in timelines)foreach(JsonNode timeline in track.AsArray()){if((int)timeline["type"]!=4)continue;foreach(JsonNode e in timeline["events"].AsArray()){
			// The first four argument bytes form a little-endian word; bits 18-20 pick the
			// renderer and bits 21-26 the emitter slot.
			int word=(int)e[0]|(int)e[1]<<8|(int)e[2]<<16|(int)e[3]<<24,rendererIndex=(word>>>18)&7,slot=(word>>>21)&63;
			if(rendererIndex>=renderers.Count||(string)renderers[rendererIndex]!="grid"||slot>=emitters.Count)continue;var data=emitters[slot].AsArray();
			// Emitter byte 202 gives the page column, byte 203 the CLUT line and bit 2 of byte 199
			// selects 8-bit, and this triple keys the page.
			int left=(int)data[202]&7,bank=(int)data[203]&7,bpp=((int)data[199]>>2)&1;string slotKey=$"{left}_{bank}_{bpp}";if(pages.ContainsKey(slotKey))continue;
			// A 64-halfword page spans 128 texels at 8 bits or 256 at 4 bits.
			int width=bpp==1?128:256;byte[] pixels=new byte[width*VramHeight*4];
			// The CLUT index is clamped to the last entry instead of being skipped.
			for(int v=0;v<VramHeight;v++)for(int u=0;u<width;u++){int index=vram[v*VramWidth+left*64+(bpp==1?u/2:u/4)];int clutIndex=bpp==1?(index>>((u&1)*8))&255:(index>>((u&3)*4))&15;Put(pixels,(v*width+u)*4,clut[Math.Min(clut.Length-1,bank*256+clutIndex)]);}
			string page=$"{name}_page_{slotKey}";output[page]=Image.CreateFromData(width,VramHeight,false,Image.Format.Rgba8,pixels);pages[slotKey]=page;
		}}
		root["pages"]=pages;
		return root;

		void Fbt(byte[]data,int slot)
		{
			// Row r of slot s takes bytes r*128 to r*128+127 and fills halfword columns s*64 to
			// s*64+63.
			if(data==null)return;for(int i=0;i+1<data.Length&&i/128<VramHeight;i+=2)
			{int row=i/128,col=slot*64+(i%128)/2;if(col<VramX)vram[row*VramX+col]=BitConverter.ToUInt16(data,i);}
		}
		void Fbc(byte[]data,int row)
		{
			// Data longer than 512 bytes runs on into the following CLUT lines until the table
			// ends.
			if(data==null)return;for(int i=0;i+1<data.Length&&row*256+i/2<clut.Length;i+=2)clut[row*256+i/2]=BitConverter.ToUInt16(data,i);
		}
		// U4 reads a signed 32-bit value, so counts with the top bit set become negative and their
		// loops run zero times.
		int S2(int at)=>BitConverter.ToInt16(p,at);int U2(int at)=>BitConverter.ToUInt16(p,at);int U4(int at)=>BitConverter.ToInt32(p,at);
	}
	// The plugin's standard colour factors (three channels, picked by an emitter's low three flag
	// bits). No file fixes where a plugin keeps that table, so none is read: the definition then
	// carries no "colours", and the emitters draw with neutral factors.
	static JsonArray StandardColours(byte[] plg)=>null;
}
