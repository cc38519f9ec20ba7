/*
 * Plain data records with public fields and no methods; every field starts at zero, false or
 * IntPtr.Zero, except Jeep.Dir.
 */
using System;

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
