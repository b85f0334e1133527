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
        int Amount(Resolution r,ActionEffect effect,int index,Outcome t,bool live)=>_resolver.Amount(r,effect,index,t,live);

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

        // trap damage: a tenth of the target's full life per factor unit plus ten per
        // trap level, against the same guards as physical damage; when capped it
        // never kills.
        public int Trapped(ActionEffect effect,Combatant target,int limbIndex,bool live,bool cap)=>_resolver.Trapped(effect,target,limbIndex,live,cap);

        // the status a body's limbs imply once the outcome is counted in: the slowing
        // pair, and Ashley's crippled limbs.
        void Settle(Outcome t)
        {
            var c=t.Who;
            // The after value is the limb's life after the outcome: a heal adds to it, hurt modes
            // subtract, and anything outside the first six limbs reads 0.
            int After(int limb)=>limb>=0&&limb<c.Limbs.Count&&limb<6
                ?c.Limbs[limb].Hp+(t.HpMode==2?t.LimbHp[limb]:t.HpMode==1||t.HpMode==3?-t.LimbHp[limb]:0):0;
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
            =>Solderen.Games.Vagrant.Battle.BattleTargeting.Scan(caster,shape,_view.Content.Field.TargetKind(record.TargetKind),Combatants.Values,
                c=>c.Actor.Visible,c=>Middle(c).ToNumerics(),(c,i)=>Aim(c,i).ToNumerics());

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
