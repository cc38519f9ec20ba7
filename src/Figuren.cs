/*
 * Plain data records with public fields and no methods; every field starts at zero, false, null or
 * IntPtr.Zero, except Jeep.Dir, the lists that the code fills without making them, Pile.Left,
 * DinoFood.Left and Wreck.Grav. Capital.Dir is read from Side.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

class Heart
{
    public float X;
    public float Y;
    public float Life;
    public float Phase;
}

class Print
{
    public IntPtr H;
    public float Dx;
    public float Life;
    public float K;
    public int Dir;
}

/// <summary>
/// Links two Dino instances in one record, alongside integer Stage and Hits counters.
/// </summary>
class DinoFight
{
    public Dino A;
    public Dino B;
    public int Stage;
    public int Hits;
    public float T;
}

class Firefly
{
    public float X;
    public float Y;
    public float Vx;
    public float Vy;
    public float Phase;
}

class DropItem
{
    public float X;
    public float Y;
    public float Vy;
    public float Rot;
    public float Scale;
    public int Kind;
    /// <summary>
    /// This bool flag is separate from the Egg class further down, which has its own fields.
    /// </summary>
    public bool Egg;
}

class Meteor
{
    public float X;
    public float Y;
    public float Vx;
    public float Vy;
    public float TY;
}

class LavaBomb
{
    public float X;
    public float Y;
    public float Vx;
    public float Vy;
    public float R;
    public float Delay;
    public bool Sky;
}

class Smoke
{
    public float X;
    public float Y;
    public float Vx;
    public float Vy;
    public float R;
    public float Life;
    public float MaxLife;
    public bool Ash;
}

class Egg
{
    public IntPtr H;
    public float Dx;
    public float T;
    public bool Lava;
}

class Jeep
{
    public IntPtr H;
    public float Dx;
    public float Speed;
    public float Phase;
    public float Panic;
    public float Away;
    /// <summary>
    /// Starting at 1 means a new Jeep differs from Print and Hauler, whose Dir starts at 0.
    /// </summary>
    public int Dir = 1;
}

class Hauler
{
    public IntPtr H;
    public float Dx;
    public float Phase;
    public int Dir;
    public int Kind;
}

class Win
{
    public bool Capped;
    public float Dx;
    public float Dy;
    public IntPtr H;
    public bool Maximized;
    public bool Moving;
    public Rectangle R;
    public WinState S;
    public bool Taskbar;
}

class WinState
{
    public double Born;
    public bool Hat;
    public double LastSeen;
    public float P1;
    public float P2;
    public float P3;
    public double PopStart;
    public double RespawnAt;
    public float[] Scoop;
    public bool Snowman;
    public float SnowmanFrac;
}

class HitTarget
{
    public WinState Auto;
    public RectangleF B;
    public float BaseY;
    public float Cx;
    public Dino DinoT;
    public Campfire Fire;
    public Fish FishT;
    public bool Hat;
    public float K;
    public int Order;
    public Pile Pile;
    public Ptero PteroT;
    public Ball Root;
    public Capital ShipT;
}

class Flake
{
    public int Alpha;
    public bool Lands;
    public float Phase;
    public float R;
    public float Sway;
    public float SwaySpeed;
    public float Vy;
    public float X;
    public float Y;
}

class Chunk
{
    public float Life;
    public float R;
    public float Vx;
    public float Vy;
    public float X;
    public float Y;
}

class Ball
{
    public float AnchorDx;
    public IntPtr AnchorH;
    public bool Ground;
    public bool Hat;
    public Ball Parent;
    public float ParentDx;
    public float R;
    public bool Resting;
    public float Vx;
    public float Vy;
    public float X;
    public float Y;
}

class Debris
{
    public float K;
    public int Kind;
    public float Life;
    public float MaxLife;
    public float Rot;
    public float VRot;
    public float Vx;
    public float Vy;
    public float X;
    public float Y;
}

class Puff
{
    public float Life;
    public float MaxLife;
    public float R;
    public float X;
    public float Y;
}

class Spark
{
    public int Color;
    public int Kind;
    public float Life;
    public float MaxLife;
    public float Phase;
    public float R;
    public IntPtr Src;
    public float Vx;
    public float Vy;
    public float X;
    public float Y;
}

class Campfire
{
    public float AnchorDx;
    public IntPtr AnchorH;
    public bool Ground;
    public int Level;
    public float Phase;
    public bool Resting;
    public float SparkAcc;
    public float Vy;
    public float X;
    public float Y;
}

class FallItem
{
    public float AnchorDx;
    public IntPtr AnchorH;
    public float BaseV;
    public bool Bounced;
    public int Bucket;
    public float Freq;
    public int Kind;
    public float LFlip;
    public float LRot;
    public bool Landed;
    public float LandedAt;
    public float Phase;
    public float RestOff;
    public float Rot;
    public float Size;
    public float Sway;
    public float Thick;
    public int Var;
    public float Vx;
    public float Vy;
    public float X;
    public float Y;
}

class Pile
{
    public float AnchorDx;
    public IntPtr AnchorH;
    public bool Ground;
    /// <summary>
    /// The fraction of the pile still there; taking items wears it down to 0.
    /// </summary>
    public float Left = 1f;
    public int Level;
    public bool Resting;
    public int Seed;
    public float Vy;
    public float X;
    public float Y;
}

class Thief
{
    public float AnchorDx;
    public IntPtr AnchorH;
    public bool Carry;
    public float CoinT;
    public CopCar Cop;
    public int Dir;
    public bool Falling;
    public float FlyX;
    public float FlyY;
    public bool Grabbed;
    public float GroundY;
    public int Mode;
    public bool OnGround;
    public float Phase;
    public float RopeTop;
    public int SackLevel;
    public float ScrL;
    public float ScrR;
    public float Speed;
    public int State;
    public float StopX;
    public float T;
    public Pile Target;
    public float Vy;
    public float X;
    public float Y;
}

class CopCar
{
    public int Dir;
    public bool HasThief;
    public bool Leaving;
    public float ScrL;
    public float ScrR;
    public float SeenT;
    public float Speed;
    public bool Stopped;
    public float T;
    public float X;
    public float Y;
}

class Drop
{
    public bool Far;
    public float Len;
    public float Vy;
    public float X;
    public float Y;
}

class Splash
{
    public float Life;
    public float R;
    public float Vx;
    public float Vy;
    public float X;
    public float Y;
}

class Ripple
{
    public float Life;
    public float MaxLife;
    public float R;
    public float X;
    public float Y;
}

class Bolt
{
    public float Life;
    public float MaxLife;
    public List<PointF[]> Paths = new List<PointF[]>();
}

class Fish
{
    public float BubbleAcc;
    public float Facing;
    public bool Far;
    public float OffX;
    public float OffY;
    public float Phase;
    public double Retarget;
    public float Scared;
    public int School;
    public float Size;
    public float TX;
    public float TY;
    public int Type;
    public float Vx;
    public float Vy;
    public float Wiggle;
    public float X;
    public float Y;
}

class Food
{
    public float Life;
    public float Phase;
    public bool Resting;
    public float Vy;
    public float X;
    public float Y;
}

class Bubble
{
    public float Phase;
    public float R;
    public float Vy;
    public float X;
    public float Y;
}

class FloorInfo
{
    public float FloorY;
    public Rectangle Screen;
    public List<Weed> Weeds = new List<Weed>();
}

class Weed
{
    public float X;
    public int Kind;
    public float H;
    public float Phase;
    public Color C;
}

class Capital
{
    public float Age;
    /// <summary>
    /// The shooters a ship has been hit by; it fires back at them.
    /// </summary>
    public HashSet<object> Aggro = new HashSet<object>();
    public float BurnT;
    /// <summary>
    /// Side 0 flies and faces to the right, any other side to the left; a turn flips Side.
    /// </summary>
    public int Dir { get { return Side == 0 ? 1 : -1; } }
    public float DoomT;
    public float FireCd;
    public float HeavyCd;
    public int Hits;
    public float IceT;
    public float JetA;
    public bool JetOn;
    public float Life;
    public Capital Partner;
    public float Rot;
    public float Scale;
    public int Side;
    public float SmokeT;
    public int State;
    public float T;
    public float TurnCd;
    public float TurnP;
    public float TurnV;
    public int V;
    public float VRot;
    public float Vx;
    public float Vy;
    public float X;
    public float Y;
}

class Fighter
{
    public float BaseY;
    public float FireCd;
    public float Phase;
    public int Side;
    public float Vx;
    public float X;
    public float Y;
}

class LaserShot
{
    public float Life;
    public int Side;
    public object Src;
    public float Vx;
    public float Vy;
    public float X;
    public float Y;
}

class Shuttle
{
    public float Dx;
    public IntPtr H;
    public float Park;
    public int State;
    public float T;
    public float X;
    public float Y;
}

class StarDot
{
    public float Phase;
    public float R;
    public float X;
    public float Y;
}

class Wreck
{
    public Bitmap B;
    /// <summary>
    /// A broken hull rises, then falls off the bottom of the surface under this pull.
    /// </summary>
    public float Grav = 120f;
    public bool Quiet;
    public float Rot;
    public float Scale;
    public float VRot;
    public float Vx;
    public float Vy;
    public float X;
    public float Y;
}

class HeavyShell
{
    public float Life;
    public Capital Owner;
    public float Vx;
    public float Vy;
    public float X;
    public float Y;
}

class PaintShot
{
    public Color C;
    public int Duel;
    public int Kind;
    public float Life;
    public float Rot;
    public float VRot;
    public float Vx;
    public float Vy;
    public float X;
    public float Y;
}

class Oddity
{
    public int Kind;
    public float Rot;
    public float Spawn;
    public float T;
    public float Vx;
    public float X;
    public float Y;
}

class IceComet
{
    public float Rot;
    public Capital Target;
    public float X;
    public float Y;
}

class DuelPainting
{
    public Bitmap B;
    public float Cd;
    public bool Dead;
    public float DeathT;
    public bool Gogh;
    public int Hp;
    public bool Leaving;
    public float TX;
    public float X;
    public float Y;
}

class BlackHole
{
    public int Eaten;
    public float Next;
    public float T;
    public float X;
    public float Y;
}

class Ufo
{
    public bool Cow;
    public bool CowFlip;
    public int CowState;
    public float CowT;
    public float CowX;
    public float CowY;
    public bool Exit;
    public float FloorY;
    public float Hold;
    public int Legs;
    public float Speed;
    public float TX;
    public float TY;
    public float X;
    public float Y;
}

class SignLight
{
    public Color C;
    public float P;
    public RectangleF R;
}

class HoverCar
{
    public bool Falling;
    public float Rot;
    public int V;
    public float Vx;
    public float Vy;
    public float X;
    public float Y;
}

class NDrop
{
    public float L;
    public bool M;
    public float V;
    public float X;
    public float Y;
}

class Emp
{
    public float T;
    public float X;
    public float Y;
}

class Dino
{
    public float Away;
    public bool Baby;
    public Jeep Chase;
    public float ChaseT;
    public int Dir;
    public float Dx;
    public DinoFight Fight;
    public int FightDir;
    public float FightSp;
    public float FireT;
    public IntPtr H;
    public float HeartT;
    public float JumpV;
    public float JumpY;
    public int Kind;
    public float LookT;
    public DinoFood Meal;
    public bool Munch;
    public bool Pack;
    public float Panic;
    public float PetT;
    public float Phase;
    public float RoarT;
    public float Scale;
    public float SleepT;
    public bool Sleeping;
    public float Speed;
    public float StepAcc;
    public bool Tame;
    public float TurnT;
    public float WakeT;
    public float X;
    public float Y;
}

class Ptero
{
    public float BaseY;
    public int Carry;
    public int CarryKind;
    public float CarryScale;
    public int Kind;
    public float Phase;
    public float Scale;
    public bool Snatch;
    public Dino Target;
    public float Vx;
    public float Vy;
    public float X;
    public float Y;
}

class DinoFood
{
    public float Drop;
    public float Dx;
    public Dino Eater;
    public IntPtr H;
    public bool Landed;
    /// <summary>
    /// The share of the food not yet eaten, from 1 down to 0.
    /// </summary>
    public float Left = 1f;
    public bool Meat;
    public float Vy;
    public float Wait;
}
