/*
 * Simulates a rope of twelve knots fired from a moving point along an aim direction, which grows
 * in reach over time, bends toward targets reported by an IWorld and stops where a world probe
 * hits something. Enter resets the chain, and Update is then called each frame to carry the knots
 * with the body, ease the aim and lengthen the reach. Update then calls Constrain, FindTarget and
 * Release and rebuilds Path. The per-knot arrays held, grabbed, weights and centres carry target
 * locks and blend weights from one Update to the next.
 */
using System;
namespace JakSurvivor {
 internal sealed class JakArcRope {
  /// <summary>
  /// FullReach equals (Knots-1)*KnotLength, 11*6 = 66, so at full reach every knot is extended. The
  /// timing values are static and mutable, so a change affects every rope.
  /// </summary>
  internal const int Knots = 12; internal const float KnotLength = 6f, TargetRadius = 4f, TargetDot = .6f, KeepRadius = 8f, SweepRadius = 1f, MaxTurnDegreesPerSecond = 720f, CarryDegreesPerSecond = 360f, FullReach = 66f; internal static float FollowSeconds = .025f, AimSeconds = .07f, GrabSeconds = .08f, ReachSpeed = 250f;
  /// <summary>
  /// Rotate uses Rodrigues' formula and expects a unit axis. Unit returns the zero vector for zero
  /// length. Frame falls back to the x axis when forward is parallel to up.
  /// </summary>
  internal struct V { internal float x,y,z; internal V(float x,float y,float z){this.x=x;this.y=y;this.z=z;} internal float Length=>(float)Math.Sqrt(Dot(this,this)); internal V Unit=>Length>0f?this/Length:default; public static V operator+(V a,V b)=>new V(a.x+b.x,a.y+b.y,a.z+b.z); public static V operator-(V a,V b)=>new V(a.x-b.x,a.y-b.y,a.z-b.z); public static V operator*(V a,float b)=>new V(a.x*b,a.y*b,a.z*b); public static V operator/(V a,float b)=>a*(1/b); internal static float Dot(V a,V b)=>a.x*b.x+a.y*b.y+a.z*b.z; internal static V Cross(V a,V b)=>new V(a.y*b.z-a.z*b.y,a.z*b.x-a.x*b.z,a.x*b.y-a.y*b.x); internal static V Lerp(V a,V b,float t)=>a+(b-a)*t; internal static V Rotate(V v,V axis,float radians){float c=(float)Math.Cos(radians);return v*c+Cross(axis,v)*(float)Math.Sin(radians)+axis*(Dot(axis,v)*(1-c));} internal static void Frame(V forward,V up,out V right,out V vertical){right=Cross(up,forward).Unit;if(right.Length==0)right=Cross(new V(1,0,0),forward).Unit;vertical=Cross(forward,right).Unit;}}
  internal struct Knot { internal V Point, Direction; internal float Length; } internal readonly Knot[] Constraints=new Knot[Knots];
  /// <summary>
  /// RepeatDistance needs Count of at least 1. With the first and last points 30 apart it gives 34,
  /// and it never exceeds 64.
  /// </summary>
  internal sealed class ArcPath { internal readonly V[] Points=new V[Knots]; internal readonly int[] TargetIds=new int[Knots]; internal readonly Span[] Spans=new Span[Knots]; internal int Count,SpanCount; internal bool Terminal; internal float RepeatDistance=>Math.Min(64,(Points[Count-1]-Points[0]).Length+4); }
  /// <summary>
  /// held stores last frame's target id per knot. grabbed, weights and centres blend each knot
  /// toward a grabbed target's centre. keep is a one-entry list handed to FindTarget.
  /// </summary>
  internal readonly ArcPath Path=new ArcPath(); int[] found=new int[Knots],held=new int[Knots],grabbed=new int[Knots],keep=new int[1],occluded=new int[Knots]; float[] weights=new float[Knots]; V[] centres=new V[Knots],offsets=new V[Knots]; V previousBody,aim,requested;
  /// <summary>
  /// The angles advance 65536 per second while active; 65536 units make a full turn when used
  /// below.
  /// </summary>
  internal float Reach {get;private set;} internal float RevolveAngle {get;private set;} internal float SwayAngle {get;private set;}
  /// <summary>
  /// StartId is the target grabbed by the span's starting knot, but only once that knot's weight
  /// has reached 1, otherwise 0.
  /// </summary>
  internal readonly struct Span { internal readonly V Start,End; internal readonly int StartId; internal Span(V start,V end,int startId){Start=start;End=end;StartId=startId;} }
  /// <summary>
  /// Update treats a Probe result of 0 or more as the hit fraction along the segment and a negative
  /// result as no hit. Target returns 0 when it reports no target.
  /// </summary>
  internal interface IWorld { float Probe(V start,V end,float radius); int Targets{get;} int Target(int index,V point,out V centre,out float distance); bool Visible(V from,V to); }
  internal void Enter(V fire,V direction,V body){previousBody=body;direction=direction.Unit;aim=requested=direction;Reach=0;Array.Clear(held,0,Knots);Array.Clear(grabbed,0,Knots);Array.Clear(weights,0,Knots);for(int i=0;i<Knots;i++)Constraints[i]=new Knot {Point=fire+direction*(KnotLength*i),Direction=direction,Length=KnotLength};}
  /// <summary>
  /// Turns from toward to by the fraction 1-exp(-delta/seconds) of the angle between them. With
  /// delta equal to seconds that is about 63%. When the vectors are parallel it returns from, and
  /// when they are opposite it snaps to to.
  /// </summary>
  internal static V Follow(V from,V to,float delta,float seconds){float d=V.Dot(from,to);V axis=V.Cross(from,to);float c=axis.Length;if(c==0)return d<0?to:from;float fraction=1-(float)Math.Exp(-delta/seconds);return V.Rotate(from,axis/c,(float)Math.Atan2(c,d)*fraction).Unit;}
  /// <summary>
  /// The first pass turns each unheld child toward its parent's direction, capped at 720°/s, which
  /// is 12° at delta 1/60, and keeps the current segment length. The second pass resets each gap to
  /// the parent's Length. Coincident knots collapse onto their parent.
  /// </summary>
  internal void Constrain(float delta){for(int i=0;i<Knots-1;i++){V offset=Constraints[i+1].Point-Constraints[i].Point;float length=offset.Length;V direction=offset.Unit,parent=Constraints[i].Direction.Unit;float dot=V.Dot(direction,parent);V axis=V.Cross(direction,parent);float r=axis.Length;if(r>0&&held[i+1]==0){direction=V.Rotate(direction,axis/r,Math.Min((float)Math.Atan2(r,dot)*(1-(float)Math.Exp(-delta/FollowSeconds)),MaxTurnDegreesPerSecond*delta*(float)Math.PI/180)).Unit;Constraints[i+1].Direction=direction;Constraints[i+1].Point=Constraints[i].Point+direction*length;}}for(int i=0;i<Knots-1;i++){ref Knot next=ref Constraints[i+1];next.Point=Constraints[i].Point+(Constraints[i+1].Point-Constraints[i].Point).Unit*Constraints[i].Length;}}
  /// <summary>
  /// Per-frame order: carry the knots by the body's motion, ease the aim, grow Reach, relax the
  /// chain and lay the unreached knots straight. A hit in the short probe behind fire ends the path
  /// at one point and releases everything. Otherwise knots are walked while reached; at Reach 15
  /// the progress values are 1, 1 and 0.5, so the walk stops with Count 4. Each knot may lock a
  /// target, blends toward its centre and is cut by a probe. Unlocked knots then spiral by up to
  /// 0.5, 6144 units apart.
  /// </summary>
  internal void Update(V fire,V direction,V body,float delta,bool active,IWorld world,float age=-1){if(active){RevolveAngle+=65536*delta;SwayAngle+=65536*delta;}V carried=body-previousBody;previousBody=body;for(int i=0;i<Knots;i++)Constraints[i].Point+=carried;direction=direction.Unit;V axis=V.Cross(requested,direction);float remaining=axis.Length;float angle=(float)Math.Atan2(remaining,V.Dot(requested,direction));if(remaining>0&&angle<=CarryDegreesPerSecond*delta*(float)Math.PI/180)aim=(V.Rotate(aim,axis/remaining,angle)).Unit;requested=direction;aim=Follow(aim,direction,delta,AimSeconds);direction=aim;Constraints[0].Point=fire;Constraints[0].Direction=direction;Reach=Math.Min(FullReach,age>=0?ReachSpeed*age:Reach+ReachSpeed*delta);Constrain(delta);for(int i=Knots-1;i>0&&i*KnotLength>Reach;i--){Constraints[i].Direction=direction;Constraints[i].Point=fire+direction*(i*KnotLength);}Array.Clear(Path.TargetIds,0,Knots);Path.Count=1;Path.SpanCount=0;Path.Terminal=false;for(int i=0;i<Knots;i++)Path.Points[i]=Constraints[i].Point;V segmentStart=fire-direction*1.8f,segmentEnd=segmentStart+direction*(KnotLength*.36f);float limit=world.Probe(segmentStart,segmentEnd,.1f),grab=delta/GrabSeconds;if(limit>=0){Path.Points[0]=V.Lerp(segmentStart,segmentEnd,limit);Path.Terminal=true;Release(1,grab);Array.Clear(held,0,Knots);return;}Path.Spans[Path.SpanCount++]=new Span(segmentStart,segmentEnd,0);int foundCount=0,lastTargetKnot=-1,acquired=1;float progress=1;for(int i=1;i<Knots;i++){float knotProgress=Clamp((Reach-(i-1)*KnotLength)/KnotLength);if(knotProgress<=0)break;acquired=i+1;progress=knotProgress;V centre=Path.Points[i];keep[0]=held[i];bool anchored=keep[0]!=0;V keepDirection=anchored?Constraints[i-1].Direction:Constraints[i].Direction;V keepFrom=anchored?Constraints[i-1].Point+keepDirection*(KnotLength*progress):V.Lerp(Constraints[i-1].Point,centre,progress);int target=FindTarget(world,Path.Points[i-1],Constraints[i-1].Point,keepFrom,keepDirection,fire,direction,foundCount,keep,anchored?1:0,out V targetCentre);if(target!=0){found[foundCount++]=target;Path.TargetIds[i]=target;lastTargetKnot=i;V childDirection=Constraints[i].Direction.Unit,parentDirection=targetCentre-Constraints[i-1].Point;V desired=Follow(childDirection,parentDirection.Unit,delta,GrabSeconds);Constraints[i].Direction=desired;Constraints[i].Point=Constraints[i-1].Point+desired*Constraints[i-1].Length;}else{ref Knot knot=ref Constraints[i];knot.Direction=(Constraints[i].Point-Constraints[i-1].Point).Unit;}if(target!=0&&(weights[i]==0f||grabbed[i]==target)){grabbed[i]=target;centres[i]=targetCentre;weights[i]=Math.Min(1,weights[i]+grab);}else Release(i,i+1,grab);centre=V.Lerp(centre,centres[i],weights[i]);V previous=Path.Points[i-1];if(progress<1)centre=V.Lerp(previous,centre,progress);float cut=world.Probe(previous,centre,.21f);if(cut>=0){centre=V.Lerp(previous,centre,cut);Path.Terminal=true;}Path.Points[i]=centre;Path.Count++;Path.Spans[Path.SpanCount++]=new Span(previous,centre,weights[i-1]>=1?grabbed[i-1]:0);if(cut>=0||progress<1)break;}Release(acquired,grab);Array.Copy(Path.TargetIds,held,Knots);if(lastTargetKnot==Path.Count-2)Path.Terminal=false;for(int i=1;i<Path.Count;i++){V right,vertical;V.Frame(Constraints[i].Direction,new V(0,1,0),out right,out vertical);short knotAngle=(short)(int)(RevolveAngle+i*6144f);offsets[i]=V.Rotate(vertical,Constraints[i].Direction,knotAngle*(float)(Math.PI*2/65536.0)).Unit*(.5f*(1-weights[i]));}for(int i=1;i<Path.Count;i++){V offset=offsets[i];if(i>=Path.Count-1&&progress<1)offset=V.Lerp(i>1?offsets[i-1]:default,offsets[i],progress);Path.Points[i]+=offset;}}
  void Release(int from,float grab)=>Release(from,Knots,grab);
  /// <summary>
  /// Lowers each weight by grab, and forgets a knot's target once its weight reaches zero.
  /// </summary>
  void Release(int from,int to,float grab){for(int i=from;i<to;i++){weights[i]=Math.Max(0,weights[i]-grab);if(weights[i]==0)grabbed[i]=0;}}
  /// <summary>
  /// Ids already locked this frame are never reused. A held id stays eligible within KeepRadius 8
  /// while still ahead. A new id needs distance under 4 and a direction cosine above 0.6, about
  /// 53°.
  /// </summary>
  internal static bool Candidate(V previous,V direction,V centre,float distance,int id,int[] excluded,int count,int[] held,int heldCount,float nearest){if(id==0||distance>=nearest||Has(excluded,count,id))return false;bool attached=Has(held,heldCount,id);float alignment=V.Dot((centre-previous).Unit,direction);return attached?distance<KeepRadius&&alignment>0:distance<TargetRadius&&alignment>TargetDot;}
  /// <summary>
  /// The held target wins with distance 0 when it lies on the aim line. Otherwise the nearest
  /// candidate under KeepRadius is chosen. If it is not visible from the previous path point, it is
  /// added to occluded, which doubles when full, and the search repeats; 0 means none.
  /// </summary>
  int FindTarget(IWorld world,V from,V previous,V point,V direction,V fire,V aim,int count,int[] held,int heldCount,out V centre){int occludedCount=0;while(true){int target=0;float nearest=KeepRadius;centre=default(V);for(int i=0,n=world.Targets;i<n;i++){V visual;float distance;int id=world.Target(i,point,out visual,out distance);if(heldCount>0&&id==held[0]&&!Has(found,count,id)&&OnAim(fire,aim,visual))distance=0;else if(!Candidate(previous,direction,visual,distance,id,found,count,held,heldCount,nearest))continue;if(!Has(occluded,occludedCount,id)){nearest=distance;target=id;centre=visual;}}if(target==0||world.Visible(from,centre))return target;if(occludedCount==occluded.Length)Array.Resize(ref occluded,occludedCount*2);occluded[occludedCount++]=target;}}
  static bool Has(int[] ids,int count,int id){for(int i=0;i<count;i++)if(ids[i]==id)return true;return false;}
  /// <summary>
  /// True when centre is ahead of fire and within SweepRadius of the aim line.
  /// </summary>
  static bool OnAim(V fire,V aim,V centre){V line=centre-fire;float along=V.Dot(line,aim);return along>0f&&(line-aim*along).Length<SweepRadius;}
  internal static float Clamp(float value)=>Math.Max(0,Math.Min(1,value));
 }
}
