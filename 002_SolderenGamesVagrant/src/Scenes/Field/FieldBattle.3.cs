using Godot;
using System;
using System.Linq;
using System.Collections.Generic;
using Solderen.Games.Vagrant.Runtime;
using Solderen.Games.Vagrant.Installation;
using Combatant = Solderen.Games.Vagrant.Battle.FieldBattleController<Solderen.Games.Vagrant.Scenes.Field.EventActor>.Combatant;
using Resolution = Solderen.Games.Vagrant.Battle.BattleResolution;
using Outcome = Solderen.Games.Vagrant.Battle.BattleOutcome;
using Shape = Solderen.Games.Vagrant.Battle.BattleShape;
using Gear = Solderen.Games.Vagrant.Battle.BattleGear;
using Limb = Solderen.Games.Vagrant.Battle.BattleLimb;
using BattleSession = Solderen.Games.Vagrant.Battle.BattleSession;

namespace Solderen.Games.Vagrant.Scenes.Field
{
    public sealed partial class FieldBattle
    {
        static void HealLimbs(Outcome t,int amount)
        {
            var limbs=t.Who.Limbs;int lost=0;
            foreach(var limb in limbs)lost+=limb.MaxHp-limb.Hp;
            if(lost<=0)return;
            // Each limb gets its share of the heal in proportion to the life it has lost, and that
            // share is doubled. For example, with amount 30 and a total loss of 60, a limb missing
            // 20 gets 30*20/60 = 10, doubled to 20. A body that has lost nothing gets nothing.
            // Only the first six limbs are counted.
            for(int i=0;i<6&&i<limbs.Count;i++)
                t.LimbHp[i]+=(short)(amount*(limbs[i].MaxHp-limbs[i].Hp)/lost)*2;
        }

        // a non-magic action wears the caster's blade and feeds its points; a drawn
        // shield takes the same; each limb's armour takes the share the caller worked out.
        static void Wear(ActionRecord record,Combatant caster,Combatant target,int damage,int[] shares)
        {
            if(record.CostKind!=(int)ActionCost.Magic&&caster!=null)
            {
                caster.Blade.Wear(damage);
                caster.Blade.Gain(damage/10*(caster.Blade.Has(9)?105:100)/100);
            }
            if(target.Drawn){target.Shield.Wear(damage);
                target.Shield.Gain(damage/10*(target.Shield.Has(9)?95:100)/100);}
            for(int i=0;i<6&&i<target.Limbs.Count;i++)target.Limbs[i].Armour.Wear(shares[i]);
        }
        int Amount(Resolution r,ActionEffect effect,int index,Outcome t,bool live)
        {
            var caster=r.Caster;var target=t.Who;
            var factor=effect.Factor;
            var linkBonus=_links-1;

            var record=_view.Content.Field.Action(_blowAction);
            int Reckon()=>effect.Reckoning switch
            {
                0=>4400,
                1=>_previous,
                2=>Physical(r,effect,t,index,live,false),
                3=>Magic(r,effect,t,index,live),
                4 or 6 or 18=>_lastDamage*factor/10+linkBonus,
                5=>caster is not null?(caster.MaxHp-caster.Hp)*factor/10+linkBonus:0,
                7=>target.Hp*factor/100+linkBonus,
                8=>(caster?.Blade.Pp??0)+linkBonus,
                9 or 19=>record.CostKind==(int)ActionCost.Magic&&_landed?_lastDamage*factor/10:0,
                10 or 20=>record.CostKind!=(int)ActionCost.Magic&&_landed?_lastDamage*factor/10:0,
                11=>caster is not null?(caster.MaxMp-caster.Mp)*factor/10+linkBonus:0,
                12=>Trapped(effect,(Combatant)target,t.Limb,live,true),
                13=>Mending(r,effect,t,index,live),
                14=>Trapped(effect,(Combatant)target,t.Limb,live,false),
                15=>Math.Max(0,factor*5+(live?Bell(Silence)-5:0)),
                16=>target.MaxHp-target.Hp,
                17=>target.MaxMp-target.Mp,
                21=>record.CostKind==(int)ActionCost.Magic?record.Cost*factor/10:0,
                22=>_landed?_lastDamage*factor/10:0,
                23=>caster?.Shield.Pp??0,
                24=>(int)((uint)(_previous*factor)/10u),
                25=>Physical(r,effect,t,index,live,true),
                26=>target.Risk,
                _=>0
            };
            // an object that is actually struck always takes 999
            int f=!t.Void&&target.Object?999:Reckon();
            // The result is kept as a short in _previous because reckoning 1 and 24 read it back
            // on the next effect. A value past the short range wraps before it is stored and
            // before it is returned.
            _previous=(short)f;
            return _previous;
        }

        // a matching gem on the caster's blade adds a twentieth; one on the taker's
        // shield takes a twentieth off.
        static int GemScale(ActionRecord record,int value,Combatant caster,Combatant target)
        {
            bool magic=record.CostKind==(int)ActionCost.Magic;
            int charm=0;
            if(caster!=null&&caster.Blade.Has(magic?4:3))charm+=5;
            if(target.Shield.Has(magic?8:7))charm-=5;
            return(short)((short)value*(100+charm)/100);
        }

        int Physical(Resolution r,ActionEffect effect,Outcome target,int index,bool live,bool arts)
        {
            var caster=r.Caster;var t=target.Who;
            if(caster==null)return 0;
            int type=effect.Type!=0?effect.Type:caster.DamageType;
            int affinity=effect.Affinity!=0?effect.Affinity-1:caster.Affinity;
            int klass=caster.Class&7;
            int victimClass=t.Class&7;
            int atk=caster.EffectiveStrength+caster.Accessory.Strength;
            int aAffOut=0;
            if(caster.Drawn)
            {
                var b=caster.Blade;
                atk+=b.Strength;
                aAffOut=(b.Types[(int)caster.DamageType]+b.Affinities[(int)affinity]
                         +b.Classes[(int)victimClass]-b.Worn)
                    +(b.MaxPp==0?0:b.Pp*_view.Content.Field.PhantomShare(caster.Category)/b.MaxPp);
            }
            aAffOut+=caster.Accessory.Types[(int)type]+caster.Accessory.Classes[(int)victimClass]
                     +caster.Accessory.Affinities[(int)affinity];
            // Both the attack and the bonus are cut to shorts before multiplying. A bonus of 40
            // gives 40/4+100 = 110, so 200 strength becomes 220.
            int total=(short)atk*(short)(aAffOut/4+100)/100;

            // the action's factor adds ten hundredths per unit
            total=total*((int)effect.Factor*10+100)/100;
            var limb=target.Limb>=0&&target.Limb<t.Limbs.Count?t.Limbs[target.Limb]:new Limb();
            var armour=limb.Armour;
            int defOn=100+limb.Types[(int)type]+limb.Affinities[(int)affinity]
                      +t.Accessory.Types[(int)type]+t.Accessory.Classes[klass]+t.Accessory.Affinities[(int)affinity];
            int defPi=100+armour.Types[(int)type]+armour.Classes[klass]+armour.Affinities[(int)affinity]-armour.Worn/4;
            int shS=0;int shOut=100;
            if(t.Drawn)
            {var sh=t.Shield;shS=sh.Strength;
             shOut=100+(sh.Types[(int)type]&0xff)
                   +sh.Affinities[(int)affinity]+sh.Classes[klass]
                    -sh.Worn/4+(sh.MaxPp==0?0:sh.Pp*100/sh.MaxPp/4);}
            // The guard is split into three parts: body strength above 20 scaled by its nature
            // guard, shield strength scaled by its own guard, and armour strength scaled by the
            // piece guard. The sum is divided down by risk. At risk 100 the divisor is 150, so a
            // guard of 300 reads as 200.
            int defence=(((short)(t.EffectiveStrength+t.Accessory.Strength)-20)*defOn+shS*shOut+armour.Strength*defPi)/(t.Risk/2+100);
            int dealt=GemScale(r.Record,(short)(total-defence),(Combatant)caster,(Combatant)t);
            if(dealt<0)dealt=0;
            if(live)dealt+=1+Random(5);
            // Arts lose half when status bit 1 is set on the caster. This halving happens before
            // the critical doubling.
            if(arts&&(caster.Status&2u)!=0)dealt=(short)dealt/2;
            // Only actions with an id below 6 can crit. The chance is a tenth of the caster's risk
            // plus ten percent, so at risk 50 it is 15 in 100.
            if(live&&(int)r.Record.Id<6&&Random(100)<caster.Risk/10+10)
            {dealt=(dealt&0xffff)*2;_critical=true;}                      // the critical hit's doubling, low word only
            // Gear drifts only on the live pass and only for the first effect, so a single blow
            // never drifts gear twice. A miss never drifts anything.
            if(live&&index==0&&!target.Void)
            {
                int span=0,affBest=0;
                // Only a strictly higher total replaces the best, so ties keep the lower index,
                // and a guard with no positive affinity leaves span at 0.
                for(int i=0;i<7;i++)
                {
                    int ch=limb.Affinities[i]+armour.Affinities[i]+(t.Drawn?t.Shield.Affinities[i]:0);
                    if(ch>affBest){affBest=ch;span=i;}
                }
                WeaponDrift(r.Record,(Combatant)caster,victimClass+1,span+1);
                GuardDrift(r.Record,(Combatant)t,klass+1,affinity+1,target.Limb);
            }
            return(short)dealt;
        }

        // the caster's blade drifts toward the struck class and the guard's strongest
        // affinity; magic actions and empty hands leave it as it is.
        void WeaponDrift(ActionRecord record,Combatant c,int classArg,int affinityArg)
        {
            if(record.CostKind==(int)ActionCost.Magic||c.Blade.Id==0)return;
            if(classArg!=0)ClassDrift(c.Blade,classArg-1,Told(c,240));
            // the effect's own affinity wins over the one passed in
            int aff=record.Effects[0].Affinity!=0?record.Effects[0].Affinity-1:affinityArg-1;
            // Zero in either argument means there is no affinity. Values outside 0 to 6 are out of
            // range for the seven-entry pull table.
            if(affinityArg==0||aff<0||aff>6)return;
            int[]pull=[0,3,4,1,2,6,5];
            // The blade rises toward the pulled affinity. Affinity 0 weighs against all six
            // others, and any other affinity weighs only against 0 and itself.
            c.Blade.Drift(true,pull[aff],aff==0?[1,2,3,4,5,6]:[0,aff],Random,Told(c,240));
        }

        // the guard side of it: one piece is picked by the target kind, the shield
        // and the struck limb's armour, or the shield and every limb's armour.
        void GuardDrift(ActionRecord record,Combatant c,int classArg,int affinityArg,int limb)
        {
            var candidates=new List<Gear>();
            bool shielded=c.Drawn&&c.Shield.Id!=0;
            switch(record.TargetKind)
            {
            case 1:case 2:case 3:case 4:
                if(shielded)candidates.Add(c.Shield);
                // Limbs are tried by index 0 to 5 without checking the count, so Piece must reject
                // missing limbs.
                for(int i=0;i<6;i++)if(Piece(c,i))candidates.Add(c.Limbs[i].Armour);
                break;
            case 5:case 7:case 14:
                if(shielded)candidates.Add(c.Shield);
                if(Piece(c,limb))candidates.Add(c.Limbs[limb].Armour);
                break;
            case 6:case 8:case 11:case 12:
                if(Piece(c,limb))candidates.Add(c.Limbs[limb].Armour);
                break;
            }
            if(candidates.Count==0)return;
            // Exactly one piece drifts per hit, picked evenly from the candidates.
            var piece=candidates[Random(candidates.Count)];
            // the shield reports as 241, a piece of armour as the part it covers
            int guarded=piece==c.Shield?241:c.Limbs.Find(l=>l.Armour==piece)?.Part??0;
            var told=Told(c,guarded);
            if(classArg!=0)ClassDrift(piece,classArg-1,told);
            int aff=record.Effects[0].Affinity!=0?record.Effects[0].Affinity-1:affinityArg-1;
            if(affinityArg==0||aff<0||aff>6)return;
            int[]pull=[0,3,4,1,2,6,5];
            // The guard turns the other way round from the blade: the piece rises in the affinity
            // itself and weighs against 0 and its pulled partner.
            piece.Drift(true,aff,aff==0?[1,2,3,4,5,6]:[0,pull[aff]],Random,told);
        }

        // the class drift: the given class rises against the next two round the six.
        void ClassDrift(Gear gear,int c,Action<int,bool>?told)
        {
            if(c<0||c>5)return;
            // For example, class 4 rises against classes 5 and 0.
            gear.Drift(false,c,[(c+1)%6,(c+2)%6],Random,told);
        }

        // the notice shown when Ashley's gear drifts, if the options ask for it.
        System.Action<int,bool>? Told(Combatant owner,int piece)
        {
            // A null result means no notice is shown. The blade is checked against the FlinchFront
            // option and every other piece against bit 0x80.
            if(owner!=Ashley||_hud==null||((int)_view.Options&(piece==240?FlinchFront:0x80))==0)return null;
            int sprite=piece switch{ 240=>0, 241=>1, 1=>4, 4=>6, 6=>5, _=>piece };
            return(index,raised)=>
            {
                var (a,c,w,h)=_view.Content.Field.NoticeSprite(false,sprite);
                var (a2,c2,w2,h2)=_view.Content.Field.NoticeSprite(true,index);
                var (r,g,b)=_view.Content.Field.NoticeColour(raised);
                // Colour channels are read as 128 for full, so values above 128 overbright.
                _hud.AddNotice(new Rect2(a,c,w,h),new Rect2(a2,c2,w2,h2),raised,new Color(r/128f,g/128f,b/128f));
            };
        }

        int Magic(Resolution r,ActionEffect effect,Outcome target,int index,bool live)
        {
            var caster=r.Caster;var t=target.Who;
            if(caster==null)return 0;
            int type=effect.Type;
            int affinity=effect.Affinity!=0?effect.Affinity-1:caster.Affinity;
            int intel=caster.EffectiveIntelligence+caster.Accessory.Intelligence;
            int sideOut=0;
            if(caster.Drawn)
            {
                var b=caster.Blade;
                intel+=b.Intelligence;
                sideOut=b.Affinities[(int)affinity]-b.Worn
                    +(b.MaxPp==0?0:b.Pp*100/b.MaxPp);
            }
            sideOut+=caster.Accessory.Types[(int)type]+caster.Accessory.Affinities[(int)affinity];
            int total=(short)intel*(short)(sideOut/4+100)/100;
            total=total*((int)effect.Factor*10+100)/100;

            // affinity>=0 is passed as the affine flag, so a caster affinity of 0 still counts
            // here, unlike in mending.
            int dealt=GemScale(r.Record,(short)(total-MindDefence((Combatant)t,target.Limb,(int)type,(int)affinity,affinity>=0)),(Combatant)caster,(Combatant)t);
            if(dealt<0)dealt=0;
            if(live)dealt+=1+Random(5);
            if(live&&index==0&&affinity!=0&&!target.Void)
                GuardDrift(r.Record,(Combatant)t,0,affinity+1,target.Limb);
            return(short)dealt;
        }

        int Mending(Resolution r,ActionEffect effect,Outcome target,int index,bool live)
        {
            var caster=r.Caster;var t=target.Who;
            if(caster==null)return 0;
            int type=effect.Type;
            int affinity=effect.Affinity-1;
            // For mending, affinity 0 counts as no affinity, and a zero effect affinity gives -1,
            // so both read no affinity table.
            bool affine=affinity!=0;
            int Of(int[]values)=>affine&&affinity>=0?values[affinity]:0;
            int intel=caster.EffectiveIntelligence+caster.Accessory.Intelligence;
            int sideOut=0;
            if(caster.Drawn)
            {
                var b=caster.Blade;
                intel+=b.Intelligence;
                sideOut=Of(b.Affinities)-b.Worn
                    +(b.MaxPp==0?0:b.Pp*100/b.MaxPp);
            }
            // Unlike magic, this does not truncate intel or the bonus to shorts before
            // multiplying.
            sideOut+=caster.Accessory.Types[type]+(affinity>=0?caster.Accessory.Affinities[affinity]:0);
            int total=intel*(sideOut/4+100)/100;
            total=total*((int)effect.Factor*10+100)/100;

            int dealt=GemScale(r.Record,total-MindDefence((Combatant)t,target.Limb,type,affinity,affine),(Combatant)caster,(Combatant)t);
            if(dealt<0)dealt=0;
            // The live roll is centred on five, so a bell that reads five adds nothing, and the
            // result is never negative.
            if(live)dealt=Math.Max(0,dealt+Bell(Silence)-5);
            if(live&&index==0&&affine&&!target.Void)
                GuardDrift(r.Record,(Combatant)t,0,affinity+1,target.Limb);
            return(short)dealt;
        }

        // the defender's share of the magic guard read against type and affinity,
        // shared by magic and mending.
        static int MindDefence(Combatant d,int limbIndex,int type,int affinity,bool affine)
        {
            int Of(int[] values) => affine && affinity >= 0 ? values[affinity] : 0;
            var limb=limbIndex>=0&&limbIndex<d.Limbs.Count?d.Limbs[limbIndex]:new Limb();
            var armour=limb.Armour;
            int tgOut=100+(type!=0?limb.Types[type]:0)+Of(limb.Affinities)
                      +d.Accessory.Types[type]+(affinity>=0?d.Accessory.Affinities[affinity]:0);
            int tgPi=100+(type!=0?armour.Types[type]:0)+Of(armour.Affinities)-armour.Worn/4;
            int tluS=0;int tluOut=100;
            if(d.Drawn)
            {var b=d.Shield;tluS=b.Intelligence;
             tluOut=100+(type!=0?b.Types[type]&0xff:0)+Of(b.Affinities)-b.Worn/4
                  +(b.MaxPp==0?0:b.Pp*100/b.MaxPp/4);}
            return(((short)(d.EffectiveIntelligence+d.Accessory.Intelligence)-20)*tgOut+tluS*tluOut+armour.Intelligence*tgPi)/(d.Risk/2+100);
        }
        // trap damage: a tenth of the target's full life per factor unit plus ten per
        // trap level, against the same guards as physical damage; when capped it
        // never kills.
        public int Trapped(ActionEffect effect,Combatant target,int limbIndex,bool live,bool cap)
        {
            // For example, 400 max life, factor 2 and trap level 1 gives 40*2+20 = 100 before
            // guards.
            int span=(short)(target.MaxHp/10)*(int)effect.Factor+(_trapLevel+1)*10;
            int type=(int)effect.Type;
            int affinity=(int)effect.Affinity-1;
            // Affinity 0 counts as none for limb, armour and shield, but the accessory below still
            // reads it.
            bool affine=affinity>0&&affinity<8;
            var limb=limbIndex>=0&&limbIndex<target.Limbs.Count?target.Limbs[limbIndex]:new Limb();
            var armour=limb.Armour;
            int defenceNature=100+(type!=0?limb.Types[type]:0)+(affine?(int)limb.Affinities[affinity]:0);
            int defencePiece=100+(type!=0?armour.Types[type]:0)+(affine?(int)armour.Affinities[affinity]:0)-armour.Worn/4;
            int shS=0;int shOut=100;
            if(target.Drawn)
            {var sh=target.Shield;shS=sh.Strength;
             shOut=100+(type!=0?sh.Types[type]&0xff:0)+(affine?sh.Affinities[affinity]:0)-sh.Worn/4
                   +(sh.MaxPp==0?0:sh.Pp*100/sh.MaxPp/4);}
            defenceNature+=target.Accessory.Types[type]+(affinity>=0&&affinity<8?target.Accessory.Affinities[affinity]:0);
            int defence=(((short)(target.EffectiveStrength+target.Accessory.Strength)-20)*defenceNature+shS*shOut+armour.Strength*defencePiece)/(target.Risk/2+100);
            int dealt=Math.Max(0,span-defence);
            if(live)dealt=Math.Max(0,dealt+Bell(Silence)-5);
            // When capped, a target at 1 life takes 0, and a target already at 0 would take -1.
            if(cap&&dealt>=target.Hp)dealt=target.Hp-1;
            return dealt;
        }

        // the status a body's limbs imply once the outcome is counted in: the slowing
        // pair, and Ashley's crippled limbs.
        void Settle(Outcome t)
        {
            var c=t.Who;
            // The after value is the limb's life after the outcome: a heal adds to it, hurt modes
            // subtract, and anything outside the first six limbs reads 0.
            int After(int limb)=>limb>=0&&limb<c.Limbs.Count&&limb<6
                ?(int)c.Limbs[limb].Hp+(t.HpMode==2?t.LimbHp[limb]:t.HpMode==1||t.HpMode==3?-t.LimbHp[limb]:0):0;
            if(t.Void||c.Object)return;
            if(c.SlowingLimbs is (int a,int b)&&(a|b)!=0)
            {
                // The slowing status holds while neither listed limb keeps 2 or more life. Limb 0
                // in the pair means that slot is unused.
                bool settle=(a!=0&&After(a)>=2)||(b!=0&&After(b)>=2);
                if((c.Status&0x10)==0&&!settle)Afflict(t,4);
                else if((c.Status&0x10)!=0&&settle)Cure(t,4);
            }
            if(c!=Ashley)return;
            for(int i=0;i<4;i++)
            {
                int bit=_view.Content.Field.CrippledBit(i);
                // Each of Ashley's first four limbs toggles its crippled bit at the same threshold
                // of 2.
                if((c.Status>>bit&1)!=0)
                {if(After(i)>=2)Cure(t,bit);}
                else if(After(i)<2)Afflict(t,bit);
            }
        }

        public bool Pay(ActionRecord record,Combatant c,bool apply)=>_resolver.Pay(record,c,apply);

        void Apply(Outcome t,int action=-1,bool flinch=true,bool front=true)
            =>BattleSession.ApplyOutcome(t,_view.Content.Field,Ashley,action,flinch,front,
                (c,hp,f,fr)=>Strike((Combatant)c,hp,f,fr),(c,text)=>Number((Combatant)c,text,null),
                c=>_view.BreakCrate(((Combatant)c).Actor.Id),(which,k)=>_view.Grow(which,k,false));

        static Godot.Vector3 Middle(Combatant c)=>c.Actor.Position+new Godot.Vector3(0,c.Centre,0);

        // the bodies, or their limbs when the kind reads whole bodies by limb, that
        // the shape holds.
        List<(Combatant,int)> Scan(ActionRecord record,Combatant caster,Shape shape)
        {
            var(_,self,whole,sides)=_view.Content.Field.TargetKind(record.TargetKind);
            var found=new List<(Combatant,int)>();
            // A kind that names none of the three sides finds nobody.
            if((sides&7)==0)return found;
            foreach(var c in Combatants.Values)
            {
                if(c==caster&&!self)continue;
                if(!Takes(c,sides))continue;
                if(!whole)
                {
                    // A body counted whole is tested at its middle and tagged with the limb it
                    // last took a hit on.
                    if(shape.Holds(Middle(c).ToNumerics()))found.Add((c,c.Struck));
                    continue;
                }
                // Limbs with no max life are never targets.
                for(int i=0;i<c.Limbs.Count;i++)
                    if(c.Limbs[i].MaxHp>0&&shape.Holds(Aim(c,i).ToNumerics()))found.Add((c,i));
            }
            return found;
        }

        // the action's area around the impact point: the area kinds keep the
        // candidates inside it, the aimed kinds scan again along the line from the
        // caster, and any other kind asks for its targets directly.
        List<(Combatant,int)> Area(ActionRecord record,Combatant caster,Combatant target,int limb,List<(Combatant,int)> candidates)
        {
            var go=_view.Content.Field;var(_,_,limbs,_)=go.TargetKind(record.TargetKind);
            Vector3 aim(Combatant c,int i)
            {
                if(c.Aim is {}p&&i==c.Limb)return p-new Vector3(0,(c.Limbs.Find(l=>l.Part==i)!=null?c.Limbs.Find(l=>l.Part==i).Centre:c.Centre)/2,0);
                var pt=Aim(c,i);return pt-new Vector3(0,(c.Limbs.Find(l=>l.Part==i)!=null?c.Limbs.Find(l=>l.Part==i).Centre:c.Centre)/2,0);
            }
            Vector3 point=aim(target,limb);
            switch(record.TargetKind)
            {
                case 2:case 4:case 6:case 8:
                    var area=Shape.Of(record.Area,0,point.ToNumerics());
                    return candidates.FindAll(c=>area.Holds(aim(c.Item1,c.Item2).ToNumerics()));
                case 11:case 12:
                    var away=point-Middle(caster);
                    // The line's rise angle is turned into 4096ths of a turn, divided by 16, and
                    // then offset by FlinchFront.
                    int aimedTilt=(int)(Mathf.Atan2(away.Y,new Vector2(away.X,away.Z).Length())*4096f/Mathf.Tau/16)+FlinchFront;
                    return Scan(record,caster,new Shape(record.Range[3]&7,record.Range[0],record.Range[1],record.Range[2],aimedTilt,caster.Actor.FacingToward(point),Middle(caster).ToNumerics()));
                default:return Request(record,target,limb);
            }
        }

        // a body on one of the sides, not held aside, alive, standing, no cube and visible.
        static bool Takes(Combatant c,int sides)
            =>Solderen.Games.Vagrant.Battle.BattleTargeting.Takes(c,sides,c.Actor.Visible);

        // the area kinds scan the caster's range, or its weapon's when the range
        // reads 255; every other kind asks for its targets directly.
        List<(Combatant,int)> Targets(ActionRecord record,Combatant caster,Combatant target,int limb)
        {
            switch(record.TargetKind)
            {
                case 2:case 4:case 6:case 8:case 11:case 12:break;
                default:return Request(record,target,limb);
            }
            // Range 255 in the first slot means the caster's weapon range is used in place of the
            // action's.
            var shape=Shape.Of(record.Range[0]==255?caster.WeaponRange:record.Range,caster.Actor.Facing,Middle(caster).ToNumerics());
            return Area(record,caster,target,limb,Scan(record,caster,shape));
        }
    }
}
