/*
 * Spawns, moves and draws a capped pool of theme particles around rectangles, and plays timed
 * effects. It also holds small easing and polyline helpers, and runs the fleet: escort and convoy
 * spawning, a full fleet reset, one-time sprite setup, procedural hull painting, and fire-ship
 * behaviour. SpawnThemeP, SpawnDot and SpawnStar add FxP entries to fxParts, and DrawWinFx moves,
 * fades and removes them every frame. SpawnMilitary and StartConvoy read shipSpr widths, so
 * InitFleet must have built the sprites first. UpdateFlameShips spawns fire ships on its own timer
 * and also advances burning ships each frame.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

internal partial class SnowApp {




    // ---- Aktive Theme-Effekte ----
    void SpawnThemeP(string th, float x, float y, float vx, float vy, float life) {
        // Spawns are dropped silently once the list holds more than 1400 particles, so these
        // spawners never grow it past 1401.
        if (fxParts.Count > 1400) return;
        // Life and MaxLife start equal, and DrawWinFx fades by their ratio.
        FxP p = new FxP { X = x, Y = y, Vx = vx, Vy = vy, Life = life, MaxLife = life };

        // The theme string chooses Kind, which picks the draw branch in DrawWinFx. Any unknown
        // theme falls to the default star. Grav is added to Vy, so a negative value makes the
        // particle rise on screen.
        switch (th) {
            case "schnee":
                p.Kind = 1; p.Size = S * (float)(1.2 + rnd.NextDouble()*1.8); p.Grav = 60f*S; break;
            case "feuer": {
                // Fire brushes are built on demand because Kind 4 drawing indexes fireBrushes by
                // age.
                InitFireBrushes();
                p.Kind = 4; p.Size = S * (float)(1 + rnd.NextDouble()*1.6); p.Grav = -80f*S;
                break; }
            // There is a 60% chance of coinSpr[0], otherwise a random note sprite. For sprite
            // kinds, Size is a scale factor on the bitmap rather than a radius. VRot is in degrees
            // per second, here within ±400.
            case "geld":  InitFallSprites(); p.Kind = 2; p.Spr = (rnd.NextDouble()<0.60 ? coinSpr[0] : noteSpr[rnd.Next(noteSpr.Length)]); p.Size = 0.8f; p.Grav = 600f*S; p.VRot = (float)(rnd.NextDouble()-0.5)*800f; break;
            case "herbst":InitFallSprites(); p.Kind = 2; p.Spr = leafSpr[rnd.Next(leafSpr.Length)]; p.Size = 0.8f; p.Grav = 160f*S; p.VRot = (float)(rnd.NextDouble()-0.5)*400f; break;
            case "kirsch":InitFallSprites(); p.Kind = 2; p.Spr = petalSpr[rnd.Next(petalSpr.Length)]; p.Size = 1.1f; p.Grav = 80f*S; p.VRot = (float)(rnd.NextDouble()-0.5)*500f; break;
            // Bubbles get negative gravity, so they speed up upward.
            case "fische":p.Kind = 3; p.Size = S * (float)(2 + rnd.NextDouble()*3); p.Grav = -160f*S; break;
            // "sturm" stars get no Grav and drift only on their starting velocity.
            case "sturm": p.Kind = 5; p.C = (rnd.NextDouble()<0.5 ? Color.FromArgb(170,200,255) : Color.White); p.Size = S*(float)(2+rnd.NextDouble()*2); break;
            default:      p.Kind = 5; p.C = (rnd.NextDouble()<0.5 ? Color.White : Color.FromArgb(140,220,255)); p.Size = S*(float)(2+rnd.NextDouble()*2.5f); break;
        }
        fxParts.Add(p);
    }

    /// <summary>
    /// Plain disc particle in its own colour, whose alpha is later multiplied by the fade. It
    /// shares the same 1400 cap.
    /// </summary>
    void SpawnDot(float x,float y,float vx,float vy,float life,Color c,float size,float grav) {
        if (fxParts.Count > 1400) return;
        FxP p=new FxP(); p.Kind=0; p.X=x; p.Y=y; p.Vx=vx; p.Vy=vy; p.Life=p.MaxLife=life; p.C=c; p.Size=size; p.Grav=grav; fxParts.Add(p);
    }
    /// <summary>
    /// Star particle without gravity, drawn by the final branch of DrawWinFx.
    /// </summary>
    void SpawnStar(float x,float y,float vx,float vy,float life,Color c,float size) {
        if (fxParts.Count > 1400) return;
        FxP p=new FxP(); p.Kind=5; p.X=x; p.Y=y; p.Vx=vx; p.Vy=vy; p.Life=p.MaxLife=life; p.C=c; p.Size=size; fxParts.Add(p);
    }

    /// <summary>
    /// Shoots theme particles outward from random points on the rectangle's outline. The count is
    /// the smaller of 160 (strong) or 110 and perim/(14*S), so small rectangles get fewer
    /// particles.
    /// </summary>
    void EdgeBurst(Rectangle r, bool strong) {
        string th = ActiveTheme; float perim = 2*(r.Width+r.Height);
        int n = (int)Math.Min(strong ? 160 : 110, perim/(14*S));
        for (int k=0;k<n;k++) {
            // d walks the outline clockwise: top edge left to right, right edge downward, bottom
            // edge right to left, left edge upward. Each edge has its own outward normal. Example:
            // Width 200, Height 100, d 250 falls on the right edge at y = Top+50 with normal
            // (1,0).
            float d=(float)rnd.NextDouble()*perim, x, y, nx, ny;
            if (d<r.Width) { x=r.Left+d; y=r.Top; nx=0; ny=-1; }
            else if (d<r.Width+r.Height) { x=r.Right; y=r.Top+d-r.Width; nx=1; ny=0; }
            else if (d<2*r.Width+r.Height) { x=r.Right-(d-r.Width-r.Height); y=r.Bottom; nx=0; ny=1; }
            else { x=r.Left; y=r.Bottom-(d-2*r.Width-r.Height); nx=-1; ny=0; }
            // Outward speed is 80–380 times S when strong and 80–280 otherwise, plus ±30·S jitter
            // per axis. Lifetime is 0.6–1.2 s.
            float speed = S*(float)(80+rnd.NextDouble()*(strong?300:200));
            SpawnThemeP(th, x, y, nx*speed+(float)(rnd.NextDouble()-0.5)*60f*S, ny*speed+(float)(rnd.NextDouble()-0.5)*60f*S, (float)(0.6+rnd.NextDouble()*0.6));
        }
    }

    /// <summary>
    /// Scatters dots over a grid of about 260 cells, each at least 22·S wide. Example: for a
    /// 520×500 rectangle, sqrt(260000/260) ≈ 31.6, which gives 16 columns and 16 rows, or 256 dots,
    /// unless the 1400 cap cuts in. Dots drift right and upward.
    /// </summary>
    void GhostDust(Rectangle r) {
        Color themeC = ThemeColor(ActiveTheme);
        float cell = Math.Max(22f*S, (float)Math.Sqrt((r.Width*r.Height)/260.0));
        for (float y=r.Top+cell/2; y<r.Bottom; y+=cell)
            for (float x=r.Left+cell/2; x<r.Right; x+=cell) {
                float px=x+(float)(rnd.NextDouble()-0.5)*cell, py=y+(float)(rnd.NextDouble()-0.5)*cell;
                // Each dot is either a translucent pale grey or the theme colour, with equal odds.
                Color c = (rnd.NextDouble()<0.5) ? Color.FromArgb(220,230,235,245) : themeC;
                SpawnDot(px, py, S*(float)(20+rnd.NextDouble()*80), -S*(float)(40+rnd.NextDouble()*120), (float)(0.7+rnd.NextDouble()*0.9), c, S*(float)(1.2+rnd.NextDouble()*1.8), -30f*S);
            }
    }

    /// <summary>
    /// Called once per frame. It draws timed Fx objects first, then integrates and draws particles,
    /// and returns at once when both lists are empty.
    /// </summary>
    void DrawWinFx(Graphics g, float dt) {
        if (fxList.Count==0 && fxParts.Count==0) return;
        for (int i=0;i<fxList.Count;i++) {
            Fx fx=fxList[i]; fx.T+=dt;
            // An exception in Draw pushes T to Dur, so the effect is removed in this same pass
            // instead of throwing every frame.
            try { fx.Draw(g,dt); } catch { fx.T=fx.Dur; }
            // Clears any transform the effect left, so it cannot shift later effects or the
            // particles.
            g.ResetTransform();
            // i-- keeps the loop on the element that slid into the removed slot.
            if (fx.T>=fx.Dur) { fx.Dispose(); fxList.RemoveAt(i); i--; }
        }
        // Walking backwards lets RemoveAt run without skipping the next particle.
        for (int i=fxParts.Count-1;i>=0;i--) {
            FxP p=fxParts[i];
            p.Life-=dt;
            if (p.Life<=0) { fxParts.RemoveAt(i); continue; }
            // Gravity is applied before drag. Drag^dt keeps damping independent of frame rate:
            // with Drag 0.5, ten frames of 0.1 s multiply speed by 0.5 overall.
            p.Vy+=p.Grav*dt;
            float dr=(float)Math.Pow(p.Drag,dt); p.Vx*=dr; p.Vy*=dr;
            p.X+=p.Vx*dt; p.Y+=p.Vy*dt; p.Rot+=p.VRot*dt;
            // Alpha stays at 255 until the remaining fraction f drops below 0.4, then falls
            // linearly. For example, f 0.2 gives 127.
            float f=p.Life/p.MaxLife; int a=(int)(255*Math.Min(1,f*2.5f));
            // Kind 0 multiplies the fade by its colour's own alpha, so a 127 fade on alpha 220
            // gives 109. Kind 4 picks one of 16 fire brushes by age: f 1 gives index 0, f 0.5
            // gives 8, clamped at 15. The star's arm length pulses with sin(14·Life).
            if (p.Kind==0) { fxBrush.Color=Color.FromArgb(a*p.C.A/255,p.C); g.FillEllipse(fxBrush,p.X-p.Size,p.Y-p.Size,p.Size*2,p.Size*2); }
            else if (p.Kind==1) { fxBrush.Color=Color.FromArgb(a,255,255,255); g.FillEllipse(fxBrush,p.X-p.Size,p.Y-p.Size,p.Size*2,p.Size*2); }
            else if (p.Kind==2) {
                // Sprites do not fade. They shrink once f drops below 1/3. Spr is only set by the
                // sprite themes in SpawnThemeP.
                float sc=p.Size*Math.Min(1f,f*3);
                float bw=p.Spr.Width*sc,bh=p.Spr.Height*sc;
                // Translating before rotating turns the sprite around its own centre, and the
                // reset stops the rotation leaking into the next particle.
                g.TranslateTransform(p.X,p.Y); g.RotateTransform(p.Rot); g.DrawImage(p.Spr,-bw/2,-bh/2,bw,bh); g.ResetTransform();
            }
            else if (p.Kind==3) { fxPen.Color=Color.FromArgb(a*2/3,210,240,255); fxPen.Width=Math.Max(1,0.9f*S); g.DrawEllipse(fxPen,p.X-p.Size,p.Y-p.Size,p.Size*2,p.Size*2); fxBrush.Color=Color.FromArgb(a/6,200,235,255); g.FillEllipse(fxBrush,p.X-p.Size,p.Y-p.Size,p.Size*2,p.Size*2); }
            else if (p.Kind==4) { int idx=Math.Min(15,(int)((1-f)*16)); g.FillEllipse(fireBrushes[idx],p.X-p.Size,p.Y-p.Size,p.Size*2,p.Size*2); }
            else { float len=p.Size*(0.6f+0.4f*(float)Math.Abs(Math.Sin(p.Life*14f))); fxBrush.Color=Color.FromArgb(a,p.C); PointF[] star={new PointF(p.X,p.Y-len),new PointF(p.X+len*0.25f,p.Y-len*0.25f),new PointF(p.X+len,p.Y),new PointF(p.X+len*0.25f,p.Y+len*0.25f),new PointF(p.X,p.Y+len),new PointF(p.X-len*0.25f,p.Y+len*0.25f),new PointF(p.X-len,p.Y),new PointF(p.X-len*0.25f,p.Y-len*0.25f)}; g.FillPolygon(fxBrush,star); }
        }
    }

    // ---- easing & generic helpers ----
    static float Clamp01(float v){return v<0?0:(v>1?1:v);}
    /// <summary>
    /// Quadratic ease that slows at the end, for example 0.5 gives 0.75.
    /// </summary>
    static float EaseOut(float f){f=Clamp01(f);return 1f-(1f-f)*(1f-f);}
    /// <summary>
    /// Quadratic ease that speeds up, for example 0.5 gives 0.25.
    /// </summary>
    static float EaseIn(float f){f=Clamp01(f);return f*f;}
    /// <summary>
    /// Near-opaque images take the plain DrawImage path. Otherwise Matrix33 scales each pixel's
    /// alpha by the clamped alpha value.
    /// </summary>
    static void DrawImageAlpha(Graphics g,Bitmap img,RectangleF dest,float alpha){
        if(alpha>=0.99f){g.DrawImage(img,dest);return;}
        ColorMatrix m=new ColorMatrix();m.Matrix33=Clamp01(alpha);
        using(ImageAttributes ia=new ImageAttributes()){ia.SetColorMatrix(m);
            // The destination is truncated to whole pixels and kept at least 1×1.
            g.DrawImage(img,new Rectangle((int)dest.X,(int)dest.Y,(int)Math.Max(1,dest.Width),(int)Math.Max(1,dest.Height)),0,0,img.Width,img.Height,GraphicsUnit.Pixel,ia);}
    }
    // Anfangsstueck einer Polylinie mit der Laenge 'len'
    static PointF[] PartialPath(PointF[] pts,float len,out PointF head){
        // Walks the segments, subtracting each length from rem, and cuts the first segment that
        // reaches rem. Example: (0,0),(10,0),(10,10) with len 15 returns up to (10,5), which is
        // also head. If len is longer than the whole line, the full line is returned and head is
        // its last point. pts must not be empty.
        List<PointF> o=new List<PointF>();o.Add(pts[0]);head=pts[0];float rem=len;
        for(int i=1;i<pts.Length;i++){float dx=pts[i].X-pts[i-1].X,dy=pts[i].Y-pts[i-1].Y;float seg=(float)Math.Sqrt(dx*dx+dy*dy);
            // Max(0.001) avoids dividing by zero on a zero-length segment.
            if(seg>=rem){head=new PointF(pts[i-1].X+dx*rem/Math.Max(0.001f,seg),pts[i-1].Y+dy*rem/Math.Max(0.001f,seg));o.Add(head);return o.ToArray();}
            rem-=seg;o.Add(pts[i]);head=pts[i];}
        return o.ToArray();
    }
    /// <summary>
    /// Sum of segment lengths; a single point gives 0.
    /// </summary>
    static float PathLen(PointF[] pts){float L=0;for(int i=1;i<pts.Length;i++){float dx=pts[i].X-pts[i-1].X,dy=pts[i].Y-pts[i-1].Y;L+=(float)Math.Sqrt(dx*dx+dy*dy);}return L;}

    // Militaereskorte: 'count' Kriegsschiffe hintereinander
    void SpawnMilitary(int side, float y, int count, float speed) {
        // Side 0 travels left to right. Each warship starts one scaled width plus 50·S further
        // behind the entry edge, and 46·S lower than the one before.
        int dir=(side==0)?1:-1; float w=shipSpr[19,0].Width*0.95f;
        for(int i=0;i<count;i++){
            Capital c=SpawnShip((dir>0?-w/2:surf.W+w/2)-dir*i*(w+50*S), y+i*46*S, 19);
            // State 0 with Life 999 marks the ship as active.
            c.V=19;c.Side=side;c.Scale=0.95f;c.Vx=dir*speed;c.State=0;c.T=0;c.Life=999;
        }
    }
    /// <summary>
    /// Three design-21 freighters enter from a random side. Odd-numbered ones sit 56·S lower, and
    /// the gaps are one scaled width plus 45·S.
    /// </summary>
    void StartConvoy() {
        int side=rnd.Next(2),dir=(side==0)?1:-1;
        float y=S*(float)(120+rnd.NextDouble()*90);
        float w=shipSpr[21,0].Width*0.8f;
        // Eskorte in Gegenrichtung: beim ersten Konvoy immer, danach manchmal
        if(convoyCount==0||rnd.NextDouble()<0.55) SpawnMilitary(side==0?1:0, y+28f*S, rnd.Next(2)==0?2:1, 175f*S);
        // Counting here makes only the very first convoy certain to get an escort.
        convoyCount++;
        for(int i=0;i<3;i++){
            float x=(dir>0?-w/2:surf.W+w/2)-dir*i*(w+45*S);
            Capital c=SpawnShip(x,y+((i%2==0)?0f:56*S),21);c.V=21;c.Side=side;c.Scale=0.8f;
            // Each freighter has a 45% chance of a DoomT between 9 and 25.
            if(rnd.NextDouble()<0.45) c.DoomT=9f+(float)rnd.NextDouble()*16f;
            c.Vx=dir*85*S;c.State=0;c.T=0;c.Life=999;
        }
    }

    /// <summary>
    /// Empties every fleet collection and restarts all spawn timers from fixed values.
    /// </summary>
    void ClearFleetState() {
        ships.Clear();fighters.Clear();shots.Clear();shuttles.Clear();
        ufo=null;ufoTimer=25;ufoCount=0;
        crashTimer=30;curioTimer=45;curioX=float.NaN;
        paints.Clear();heavies.Clear();
        // convoyCount returns to 0, so the next convoy again gets a guaranteed escort.
        convoyTimer=900;convoyCount=0;  // nach Neustart neu anfangen
        patrolTimer=40;
        hole=null;holeTimer=20;linerTimer=10;fireShipTimer=120;ice.Clear();oddities.Clear();oddTimer=8;oddCount=0;
        duelA=duelB=null;duelTimer=60;
        // Wreck bitmaps are disposed before the list is cleared, or their GDI handles would stay
        // alive.
        foreach(Wreck w in wrecks)w.B.Dispose();wrecks.Clear();
    }

    /// <summary>
    /// Runs only once: a non-null shipSpr means every sprite and brush below already exists.
    /// </summary>
    void InitFleet() {
        if (shipSpr != null) return;
        InitFireBrushes();
        shipSpr = new Bitmap[ShipDesigns, 2];
        ufoSpr = MakeUfo(); cowSpr = MakeCow(); monaSpr = MakeMona(); donutSpr = MakeDonut(); goghSpr=MakeGogh();
        paintingPool = new Bitmap[]{ monaSpr, MakeErmine(), MakeVitruv(), goghSpr, MakeSunflowers(), MakeSelfPortrait() };
        // Designs 0–21 and 47 are built up front. Other designs are built later through
        // EnsureShipSprite, as UpdateFlameShips does for FireDesign.
        for (int d = 0; d < 22; d++) EnsureShipSprite(d);
        EnsureShipSprite(47);
        fighterSpr = new Bitmap[2,2];
        // RotateFlip changes the bitmap in place, so column 1 is flipped from a Clone and column 0
        // stays unflipped.
        for (int s = 0; s < 2; s++) { fighterSpr[s,0] = MakeFighter(s); fighterSpr[s,1] = (Bitmap)fighterSpr[s,0].Clone(); fighterSpr[s,1].RotateFlip(RotateFlipType.RotateNoneFlipX); }
        shuttleSpr = MakeShuttle();
        engGlow = new SolidBrush(Color.FromArgb(90,90,170,255));
        engCore = new SolidBrush(Color.FromArgb(240,215,240,255));
        starBrush = new SolidBrush(Color.White);
        laserPens = new Pen[] {
            new Pen(Color.FromArgb(240,255,170,50), Math.Max(1.5f, 2f*S)),
            new Pen(Color.FromArgb(240,150,110,255), Math.Max(1.5f, 2f*S)),
            new Pen(Color.FromArgb(245,255,70,45), Math.Max(3f, 4f*S))
        };
    }

    // prozedurale Rumpffläche mit metallischem Farbverlauf
    static void FillHull(Graphics g, GraphicsPath p, RectangleF b, Color top, Color bot, Pen edge) {
        // The gradient rectangle reaches 1 px past the path at top and bottom, so the edge rows
        // stay inside the gradient.
        using (LinearGradientBrush gb = new LinearGradientBrush(new RectangleF(b.X, b.Y-1, b.Width, b.Height+2), top, bot, 90f))
            g.FillPath(gb, p);
        g.DrawPath(edge, p);
    }
    void HullRect(Graphics g,float x,float y,float w,float h,float r,Color top,Color bot,Pen edge) {
        using(GraphicsPath p=RoundRect(x,y,w,h,r)) FillHull(g,p,new RectangleF(x,y,w,h),top,bot,edge);
    }

    /// <summary>
    /// Paints one hull design on a 300×84 canvas scaled by S. The Random seed 41+13v makes each
    /// design repeatable, for example v 1 gives seed 54. The caller owns the returned bitmap.
    /// </summary>
    Bitmap MakeShip(int v) {
        float s = S;
        int cw = (int)(300*s); int ch = (int)(84*s);      // volle Rumpfhoehe
        float ch2 = ch/2f;
        Bitmap b = new Bitmap(cw, ch, PixelFormat.Format32bppPArgb);
        Color hull = Color.FromArgb(172,182,196);          // hellgrau
        Color hullS = Color.FromArgb(72,80,96);
        Color edge = Color.FromArgb(135,145,162);
        Color hullDark = Color.FromArgb(52,58,72);
        Random r = new Random(41 + v*13);

        using (Graphics g = Graphics.FromImage(b)) {
            using (Pen pen = new Pen(Color.FromArgb(38,42,54), Math.Max(1f,0.9f*s))) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // --- Grundform je Design ---
                // Standard-Antriebsreihe unter dem Rumpf
                if (!(v==15 || v==16 || v>=20) || v==47) foreach(float xo in new float[]{-18,0,18}) HullRect(g,8*s,ch2+(xo-6)*s,58*s,12*s,4*s,Color.FromArgb(135,145,162),Color.FromArgb(52,58,72),pen);
                // Designs 4 and above go to DrawGenHull. Only 0, 1 and 3 have their own branches,
                // so 2 falls to the cruiser branch. The engine row just above is skipped for 15,
                // 16 and 20+, except 47.
                if (v>=4) { DrawGenHull(g,v,s,ch2,hull,hullS,pen,r); }

                else if (v == 0) {                          // langes Deck mit Ring
                    HullRect(g, 50*s, ch2-7*s, 205*s, 14*s, 5*s, hull, hullS, pen);
                    using (Pen tr = new Pen(Color.FromArgb(120,130,148),7*s)) { g.DrawEllipse(tr, 124*s, ch2-35*s, 36*s, 70*s); }
                    using (Pen led = new Pen(Color.FromArgb(190,200,214),1.5f*s)) { g.DrawEllipse(led, 124*s, ch2-35*s, 36*s, 70*s); }
                    using (Pen line = new Pen(hullS,2.5f*s)) { g.DrawLine(line, 142*s, ch2-34*s, 142*s, ch2+34*s); }
                    HullRect(g, 245*s, ch2-13*s, 46*s, 26*s, 12*s, hull, hullS, pen);
                } else if (v == 1) {                        // Frachter: flaches Deck mit Containern
                    HullRect(g, 50*s, ch2-4*s, 220*s, 8*s, 2*s, edge, hullDark, pen);
                    Color[] cont = new Color[]{Color.FromArgb(160,90,60),Color.FromArgb(70,130,130),Color.FromArgb(170,145,80),Color.FromArgb(120,95,150)};
                    // Six container columns 29·S apart, one container above and one below the
                    // deck. Each gets a random colour and a half-brightness shade.
                    for (int i=0;i<6;i++) { Color c=cont[r.Next(cont.Length)]; Color d=Color.FromArgb(c.R/2,c.G/2,c.B/2);
                        float px=(72+i*29)*s; HullRect(g,px,ch2-22*s,25*s,17*s,1.5f*s,c,d,pen);
                        c=cont[r.Next(cont.Length)]; d=Color.FromArgb(c.R/2,c.G/2,c.B/2); HullRect(g,px,ch2+5*s,25*s,17*s,1.5f*s,c,d,pen); }
                    HullRect(g, 252*s, ch2-16*s, 40*s, 32*s, 7*s, hull, hullS, pen);   // Kommandobrueckenbuchse
                } else if (v == 3) {                        // Trainer: langes Deck mit Startrampe
                    // zwei Deckshaelften um einen durchgehenden Schlitz
                    HullRect(g, 48*s, ch2-19*s, 226*s, 13f*s, 6.5f*s, hull, hullS, pen);
                    HullRect(g, 48*s, ch2+6*s, 226*s, 13f*s, 6.5f*s, hull, hullS, pen);
                    using (Pen st=new Pen(hullS,3*s)) { for(int i=0;i<4;i++) g.DrawLine(st,(86+i*48)*s,ch2-8*s,(86+i*48)*s,ch2+8*s); }
                    using (LinearGradientBrush lg=new LinearGradientBrush(new RectangleF(70*s,ch2-3*s,180*s,6*s),Color.FromArgb(40,40,220,255),Color.FromArgb(255,190,250,255),0f)) { g.FillRectangle(lg,70*s,ch2-2.5f*s,180*s,5*s); }
                } else {                                    // Kreuzer: schnittige Silhouette
                    using (GraphicsPath p = new GraphicsPath()) {
                        p.AddBezier(50*s, ch2-14*s, 110*s, ch2-34*s, 220*s, ch2-28*s, 292*s, ch2);
                        p.AddBezier(292*s, ch2, 220*s, ch2+28*s, 110*s, ch2+34*s, 50*s, ch2+14*s);
                        p.CloseFigure();
                        FillHull(g, p, new RectangleF(50*s, ch2-34*s, 242*s, 68*s), hull, hullS, pen);
                    }
                    using (SolidBrush cp = new SolidBrush(Color.FromArgb(235,95,190,225))) g.FillPie(cp, 150*s, ch2-40*s, 44*s, 34*s, 180, 180);
                    using (Pen ridge = new Pen(Color.FromArgb(120,hullDark), 1.2f*s)) {
                        for (int i=0;i<5;i++) g.DrawLine(ridge, (90+i*36)*s, ch2-20*s, (90+i*36)*s, ch2+20*s);
                    }
                }

                // --- Triebwerkslinien und Fensterlichter ---
                float[] nozY = v>=4 ? new float[0] : (v==3 ? new float[]{-13,13} : (v==2 ? new float[]{-13,13} : new float[]{ v==1 ? -2 : -3 }));
                // Designs 4 and up get no nozzle lines. Designs 2 and 3 get two, design 1 one at
                // -2 and design 0 one at -3. Each line is a wide glow under a thin core.
                using (Pen glow = new Pen(Color.FromArgb(70,40,220,255), 5f*s)) using (Pen core = new Pen(Color.FromArgb(235,150,245,255), 1.3f*s)) {
                    foreach (float dy in nozY) { g.DrawLine(glow, 66*s, ch2+dy*s, 244*s, ch2+dy*s); g.DrawLine(core, 66*s, ch2+dy*s, 244*s, ch2+dy*s); }
                }
                using (SolidBrush wb = new SolidBrush(Color.FromArgb(255,255,225,140)), wg = new SolidBrush(Color.FromArgb(255,150,225,255))) {
                    // Random numbers are drawn even for skipped designs. Design 2 spreads lights
                    // over 26·S of height, others over 8·S, and design 3 places them on its two
                    // deck halves at ±12.5.
                    for (int i=0;i<34;i++) { float x=(56+(float)r.NextDouble()*190)*s; float y=ch2+((float)r.NextDouble()-0.5f)*(v==2?26:8)*s;
                        if (v==3) y = ch2 + ((r.Next(2)==0?-12.5f:12.5f) + ((float)r.NextDouble()-0.5f)*5f)*s;
                        if (v==10 || v==14) continue;
                        // Lights are drawn only for designs outside 15, 16 and 20+, so 47 gets
                        // none. Designs 4 and up squeeze them into 6·S.
                        if (!(v==15||v==16||v>=20)) { if(v>=4)y=ch2+((float)r.NextDouble()-0.5f)*6*s; g.FillRectangle(r.Next(3)==0?wg:wb,x,y,2.2f*s,1.6f*s); } } }
            }
        }
        return b;
    }

    // ---- Feuerschiffe ----
    void UpdateFlameShips(float dt) {
        // When the countdown expires, one fire ship spawns and the next is scheduled 300–600 s
        // later.
        fireShipTimer -= dt;
        if (fireShipTimer <= 0f) {
            fireShipTimer = (float)(300 + rnd.NextDouble()*300);    // alle 5-10 Minuten
            int side = rnd.Next(2), dir = side==0?1:-1;
            EnsureShipSprite(FireDesign);
            float w = shipSpr[FireDesign,0].Width*0.85f;
            // Enters just beyond the start edge, at a height of 110–280 times S.
            Capital c = SpawnShip(dir>0 ? -w/2 : surf.W+w/2, S*(float)(110+rnd.NextDouble()*170), FireDesign);
            c.Side=side; c.Scale=0.85f; c.Vx=dir*135*S;
            c.State=0; c.T=0; c.Life=999;
        }
        for (int i=0;i<ships.Count;i++) {
            // JetOn is cleared every frame, so the aura shows only in frames that set it again.
            Capital c = ships[i]; c.JetOn=false;
            // Once lit, BurnT counts up, emits about 25 sparks per second above the hull, and
            // destroys the ship after 4.5 s.
            if (c.State==0 && c.BurnT>0) {   // teilweise in Brand: sichtbare Flammenzungen am Rumpf
                c.BurnT+=dt;
                if (rnd.NextDouble()<dt*25) AddSpark(c.X + (float)(rnd.NextDouble()-0.5)*200*S*c.Scale, c.Y - 8*S, 0,-70*S, 0.7f, IntPtr.Zero);
                if (c.BurnT>4.5f) DestroyShip(c);
            }
            if (c.V==FireDesign && c.State==0) {
                // naechstes Ziel voraus (inkl. Jaeger) anpeilen, dann Feueraura
                float muzzleX=c.X + c.Dir*shipSpr[c.V,0].Width*c.Scale*0.5f, muzzleY=c.Y;
                Capital best=null; Fighter bestF=null; float bd=560*S;
                // Candidates are live ships ahead (dx has the same sign as Dir) within 560·S,
                // excluding designs 19, 20, LinerDesign and FireDesign. A nearer fighter then
                // replaces any ship target.
                foreach(Capital t in ships) if(t!=c && t.State==0 && t.V!=19 && t.V!=LinerDesign && t.V!=20 && t.V!=FireDesign) { float dx=t.X-muzzleX,d=(float)Math.Sqrt(dx*dx+(t.Y-muzzleY)*(t.Y-muzzleY)); if(Math.Sign(dx)==c.Dir && d<bd){bd=d;best=t;} }
                foreach(Fighter f in fighters) { float dx=f.X-muzzleX,d=(float)Math.Sqrt(dx*dx+(f.Y-muzzleY)*(f.Y-muzzleY)); if(Math.Sign(dx)==c.Dir && d<bd){bd=d;bestF=f;best=null;} }
                if (best!=null || bestF!=null) {
                    float tx=best!=null?best.X:bestF.X, ty=best!=null?best.Y:bestF.Y;
                    // Steers toward the target's height at twice the offset, clamped to ±45·S per
                    // second. An offset of 10 gives 20·S per second.
                    c.Y += Math.Max(-45f,Math.Min(45f,(ty-muzzleY)*2.0f))*S*dt;
                    // While c.T mod 3 is at most 1.7, the aura is on for 1.7 s of every 3 s. JetA
                    // is the angle to the target in degrees.
                    if (c.T%3f <= 1.7f) { c.JetOn=true; c.JetA=(float)(Math.Atan2(ty-muzzleY,tx-muzzleX)*180/Math.PI); // alle 3 s: Aura
                        // A ship within 500·S is lit if not already burning, and BurnT 0.01 starts
                        // its count. A fighter within 330·S is blasted and removed at once.
                        if (bd<500*S) { if(best!=null && best.BurnT<=0) best.BurnT=0.01f; if(bestF!=null && bd<330*S) {Blast(bestF.X,bestF.Y,30);fighters.Remove(bestF);} }
                    }
                }
            }
        }
    }
}
