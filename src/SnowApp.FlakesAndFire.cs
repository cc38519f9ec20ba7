/*
 * Animates two desktop overlays, snow and fire, drawing each frame onto the surface held in surf.
 * Snow moves flakes and chunks; a flake hitting a capped window's top band is replaced, and one
 * hitting elsewhere on a window is not drawn. FireFrame drives fire mode in a fixed order: rebuild
 * zIndex, update window tilt and spark emission, move campfires and add the mouse trail, then
 * clear and paint windows back to front. Positions are kept in surface coordinates; adding virt
 * turns them back into screen coordinates for tests against window rectangles. Particle lists are
 * capped, and flake and ember counts scale from a 1920×1080 reference area.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

partial class SnowApp {
  // === Schnee-Brocken und Flocken ===
  void AddChunk(float x,float y,float vx,float vy) {
    // The test is "more than 600", so the list can reach 601 before adding stops; extra chunks are
    // silently dropped.
    if (chunks.Count>600) return;
    // Radius ranges from 1.2 to 3.5 times S, and each chunk lives at most 4 seconds.
    chunks.Add(new Chunk{X=x,Y=y,Vx=vx,Vy=vy,R=S*(float)(1.2+rnd.NextDouble()*2.3),Life=4f});
  }
  void UpdateAndDrawChunks(Graphics g,float dt) {
    // Iterating backwards lets RemoveAt(k) drop a chunk without skipping the one after it.
    for (int k=chunks.Count-1;k>=0;k--) { Chunk c=chunks[k];
      // Gravity adds 900·S per second; horizontal speed decays to 40% per second regardless of
      // frame rate (dt=0.5 multiplies by about 0.63).
      c.Vy+=900*S*dt; c.Vx*=(float)Math.Pow(0.4,dt);
      c.X+=c.Vx*dt; c.Y+=c.Vy*dt; c.Life-=dt;
      // A chunk is dropped when its life runs out or once it is 20 px below the surface bottom,
      // whichever comes first.
      if (c.Life<=0 || c.Y>surf.H+20) { chunks.RemoveAt(k); continue; }
      g.FillEllipse(chunkBrush,c.X-c.R,c.Y-c.R,c.R*2,c.R*2);
    }
  }
  // Flockenanzahl nach Stärke, bezogen auf 1920×1080
  void EnsureFlakes() {
    if (surf==null) return;
    // Scales the per-intensity count by surface area; a 3840×1080 surface gets twice
    // FlakeCounts[intensity], truncated to an int.
    int target=(int)(FlakeCounts[intensity]*((double)surf.W*surf.H)/(1920.0*1080));
    while (flakes.Count<target) flakes.Add(NewFlake(true));
    // Trimming from the end drops the most recently added flakes when the surface shrinks or
    // intensity drops.
    if (flakes.Count>target) flakes.RemoveRange(target,flakes.Count-target);
  }
  Flake NewFlake(bool anywhere) {
    Flake f=new Flake();
    double q=rnd.NextDouble();
    // Squaring q skews radii toward the small end of 0.9 to 3.5 times S; q=0.5 gives 1.55·S.
    f.R=S*(float)(0.9+q*q*2.6);
    // Bigger flakes fall faster: 25 + 22·(R/S) + up to 15, times S; for R=1.55·S that is about 59
    // to 74·S per second.
    f.Vy=S*(float)(25f+f.R/S*22f+rnd.NextDouble()*15);
    f.X=(float)(rnd.NextDouble()*surf.W);
    // anywhere=true fills the whole surface for the initial population; recycled flakes start 10·S
    // above the top edge.
    f.Y=anywhere?(float)(rnd.NextDouble()*surf.H):-10f*S;
    // 6.28 covers one full sine period, so sway starts at a random point of its cycle.
    f.Phase=(float)(rnd.NextDouble()*6.28);
    f.Sway=S*(float)(4+rnd.NextDouble()*12);
    f.SwaySpeed=(float)(0.5+rnd.NextDouble());
    // Alpha holds an index into flakeBrushes, not an alpha value.
    f.Alpha=rnd.Next(flakeBrushes.Length);
    // About 60% of flakes collide with windows; the rest fall over everything.
    f.Lands=rnd.NextDouble()<0.6;
    return f;
  }
  void UpdateAndDrawFlakes(Graphics g,float dt) {
    for (int i=0;i<flakes.Count;i++) { Flake f=flakes[i];
      f.Y+=f.Vy*dt; f.Phase+=f.SwaySpeed*dt;
      // Sway changes only the drawn x; the stored X never changes.
      float x=f.X+(float)Math.Sin(f.Phase)*f.Sway;
      // A flake is replaced only after its whole disc has passed the bottom edge, and the new one
      // starts above the top.
      if (f.Y-f.R>surf.H) { flakes[i]=NewFlake(false); continue; }
      if (f.Lands) {
        // The flake's lowest point, moved back to screen coordinates, is what gets tested against
        // the windows.
        int sx=(int)x+virt.X, sy=(int)(f.Y+f.R)+virt.Y;
        Win hit=null;
        // The first window in list order wins; FireFrame paints this list back to front, so index
        // 0 is the front window.
        for (int k=0;k<wins.Count;k++) if (wins[k].R.Contains(sx,sy)) { hit=wins[k]; break; }
        if (hit!=null) {
          // auf der Oberkante gelandet → neue Flocke; sonst hinter dem Fenster verdeckt
          if (hit.Capped && sy<=hit.R.Top+5*S) flakes[i]=NewFlake(false);
          continue;
        }
      }
      g.FillEllipse(flakeBrushes[f.Alpha],x-f.R,f.Y-f.R,f.R*2,f.R*2);
    }
  }

  // === Feuer-Modus: Flammen auf Fenstern, Funken, Glut, Lagerfeuer ===
  const float FlammenHoehe = 1.7f;  // Hintergrund-Schein über dem Fenster (× Flammen-Grundhöhe)
  float FireMul { get { return intensity==0 ? 0.75f : intensity==2 ? 1.35f : 1.0f; } } // schwach/normal/heftig
  // 16 Flammen-Farben: gelb → orange/rot → dunkelrot (Level = dichter/höher)
  void InitFireBrushes() {
    // Built once; later calls return immediately, so the brush arrays are never rebuilt.
    if (fireBrushes!=null) return;
    fireBrushes = new SolidBrush[16];
    for (int i=0;i<16;i++){
      // f runs 0..1 over 16 entries in three segments: pale yellow, then orange, then fading to
      // dark red at index 15.
      float f=i/15f; int r,g,b;
      if (f<0.33f){ float p=f/0.33f; r=255; g=(int)(245-45*p); b=(int)(190-110*p); }
      else if (f<0.66f){ float p=(f-0.33f)/0.33f; r=255; g=(int)(200-80*p); b=(int)(80-50*p); }
      else { float p=(f-0.66f)/0.34f; r=(int)(255-60*p); g=(int)(120-80*p); b=30; }
      // Opacity falls from 255 at index 0 to 105 at index 15, so later entries are more
      // see-through.
      int a=(int)(255-150*f);
      fireBrushes[i]=new SolidBrush(Color.FromArgb(a,r,g,b));
    }
    // Each FwColors entry gets four brushes with alpha 70, 130, 190 and 250.
    fwBrushes = new SolidBrush[FwColors.Length,4];
    for (int c=0;c<FwColors.Length;c++) for (int k=0;k<4;k++)
      fwBrushes[c,k]=new SolidBrush(Color.FromArgb(70+k*60, FwColors[c]));
  }

  // Feuer-Zonen-Rechteck eines Fensters (Oberflächen-Koordinaten); maximierte Fenster etwas tiefer
  Rectangle FireRect(Win w){
    Rectangle r=w.R; r.Offset(-virt.X,-virt.Y);
    if (w.Maximized) r.Offset(0,(int)(20*S));
    return r;
  }
  /// <summary>
  /// Flame base height is 11·S on the taskbar and 18·S elsewhere, times FireMul.
  /// </summary>
  float FireBaseH(Win w){ return S*(w.Taskbar?11f:18f)*FireMul; }
  // entzündeter Bereich: breitet sich mit der Zeit von der Schneemann-Position aus
  void IgniteRange(Win w, Rectangle r, double t, out float x0, out float x1, out float spread){
    // Ignition starts at the fraction SnowmanFrac across the zone width.
    WinState st=w.S; float ig=r.Left+r.Width*st.SnowmanFrac;
    // Spread grows linearly from Born, treating width as at least 200; an 800-wide zone spreads
    // 320 per side after 1 s. Before Born spread is 0, so x0 equals x1 and nothing burns.
    spread=(float)Math.Max(0,(t-st.Born)*Math.Max(r.Width,200)/2.5);
    x0=Math.Max(r.Left, ig-spread); x1=Math.Min(r.Right, ig+spread);
  }

  void FireFrame(float dt, double t) {
    InitFireBrushes();
    // zIndex maps each window key to its list position for HiddenBehind; it is rebuilt every frame
    // because the window order can change.
    zIndex.Clear(); for (int i=0;i<wins.Count;i++) zIndex[wins[i].H]=i;
    UpdateFireWindows(dt,t);
    UpdateCampfires(dt);
    // No mouse trail while the campfire build UI is active.
    if (!building) FireTrail();
    Graphics g=surf.G;
    g.Clear(Color.Transparent);
    targets.Clear(); occluders.Clear(); drawOrder=0;
    for (int i=wins.Count-1;i>=0;i--) {
      Win w=wins[i]; Rectangle rs=w.R; rs.Offset(-virt.X,-virt.Y);
      // occluders records each window with a rising draw number, so the front window gets the
      // highest number.
      occluders.Add(new KeyValuePair<Rectangle,int>(rs,++drawOrder));
      // Fensterfläche durchsichtig löschen, damit darunter Gezeichnetes verdeckt wird
      g.CompositingMode=CompositingMode.SourceCopy; g.SmoothingMode=SmoothingMode.None;
      // SourceCopy writes clearBrush pixels unblended, erasing anything drawn earlier for windows
      // behind; blending and antialiasing are restored before the flames are drawn.
      g.FillRectangle(clearBrush,rs); g.CompositingMode=CompositingMode.SourceOver; g.SmoothingMode=SmoothingMode.AntiAlias;
      // A window's flames sit above its top edge and are drawn after its own clear, so only
      // windows further forward can erase them.
      if (w.Capped && !w.Taskbar) { DrawFlames(g,w,t); DrawAnchoredFires(g,w.H,t); }
    }
    // Taskbar flames are drawn after every window clear, so no window hides them.
    for (int i=0;i<wins.Count;i++) if (wins[i].Taskbar) { DrawFlames(g,wins[i],t); DrawAnchoredFires(g,wins[i].H,t); }
    // Feuer am Boden und fallende Feuer
    for (int i=0;i<fires.Count;i++) if (fires[i].Ground || !fires[i].Resting) DrawCampfire(g,fires[i],t,true);
    UpdateAndDrawEmbers(g,dt,t);
    UpdateAndDrawSparks(g,dt);
    UpdateAndDrawDebris(g,dt);
    // Vollbild-Fenster zuletzt freiräumen
    if (!fsRect.IsEmpty) { Rectangle rs=fsRect; rs.Offset(-virt.X,-virt.Y);
      g.CompositingMode=CompositingMode.SourceCopy; g.FillRectangle(clearBrush,rs);
      g.CompositingMode=CompositingMode.SourceOver; }
    DrawWinFx(g,dt);
    if (building) DrawFireBuildUi(g,t);
    Present();
  }

  void UpdateFireWindows(float dt, double t) {
    for (int i=0;i<wins.Count;i++) {
      Win w=wins[i];
      if (!w.Capped) continue;
      Rectangle r=FireRect(w);
      // The target tilt leans against horizontal motion, clamped to ±1.2; Dx=9·S gives -0.5.
      float target = w.Moving ? Math.Max(-1.2f,Math.Min(1.2f,-w.Dx/(18*S))) : 0f;
      float tv; tilt.TryGetValue(w.H,out tv);
      // Tilt eases toward its target at rate 10/s while moving and 3/s at rest; the Min(1, …)
      // keeps a long frame from overshooting.
      tv += (target-tv)*Math.Min(1,dt*(w.Moving?10:3)); tilt[w.H]=tv;
      float x0,x1,spread; IgniteRange(w,r,t,out x0,out x1,out spread);
      if (x1<=x0) continue;
      // Funkenmenge wächst mit der Breite des brennenden Bereichs
      float acc; sparkAcc.TryGetValue(w.H,out acc);
      // Emits about one spark per second for each 70·S of burning width, times FireMul; 700·S
      // burning at normal intensity gives 10 per second.
      acc += dt*(x1-x0)/(70*S)*FireMul;
      while (acc>=1f) { acc-=1f;
        float x=x0+(float)rnd.NextDouble()*(x1-x0), fh=FireBaseH(w);
        // Sparks start within the lower 60% of the flame height above the top edge.
        float y=r.Top-(float)rnd.NextDouble()*fh*0.6f;
        // Sideways drift follows the tilt; taskbar sparks get IntPtr.Zero as their source, so
        // HiddenBehind never hides them.
        AddSpark(x,y,(float)(rnd.NextDouble()-0.5)*40*S+tv*40*S,-(float)(50+rnd.NextDouble()*110)*S,(float)(0.6+rnd.NextDouble()*1.0),
                 w.Taskbar ? IntPtr.Zero : w.H);
      }
      // Capping the carry-over at 5 keeps a long stall from releasing a burst of sparks.
      sparkAcc[w.H]=Math.Min(acc,5);
      if (w.Moving && !w.Taskbar) {
        float sp=(float)Math.Sqrt(w.Dx*w.Dx+w.Dy*w.Dy);
        // Up to 30 sparks per frame, one for each 2.5·S of per-frame movement.
        int n=(int)Math.Min(30,sp/(2.5f*S));
        Rectangle fw=w.R; fw.Offset(-virt.X,-virt.Y);
        for (int k=0;k<n;k++) { int kind=rnd.Next(3); float px,py;
          // One kind in three spawns along the top edge; the others spawn on a side edge.
          if (kind==0) { px=fw.Left+(float)rnd.NextDouble()*fw.Width; py=r.Top; }
          else { px=w.Dx>0?fw.Left:fw.Right; if (Math.Abs(w.Dx)<2) px=w.Dy>0 ? fw.Left+(float)rnd.NextDouble()*fw.Width : px;
                 py=fw.Top+(float)rnd.NextDouble()*fw.Height; }
          // Sparks fly opposite to the motion at nine times the per-frame displacement, plus
          // random spread.
          AddSpark(px,py,-w.Dx*9+(float)(rnd.NextDouble()-0.5)*80*S,-w.Dy*9-(float)(rnd.NextDouble()*90)*S,(float)(0.4+rnd.NextDouble()*0.7), IntPtr.Zero); }
        // Wegziehen über darunterliegende Feuer → Funken dort
        Rectangle path=fw;
        // Only windows later in the list are checked, which are the ones painted behind this
        // window.
        for (int j=i+1;j<wins.Count;j++) { Win q=wins[j];
          if (!q.Capped || q.Taskbar) continue;
          Rectangle rq=FireRect(q); float fh=FireBaseH(q);
          // The moving window must overlap the band from fh above the other window's top down to
          // 2·S below it.
          if (path.Bottom<rq.Top-fh || path.Top>rq.Top+2*S) continue;
          float fx0=Math.Max(rq.Left,path.Left), fx1=Math.Min(rq.Right,path.Right); if (fx1<=fx0) continue;
          // Up to 40 sparks, one for each 25·S of horizontal overlap.
          int n2=(int)Math.Min(40,(fx1-fx0)/(25*S));
          for (int k=0;k<n2;k++)
            AddSpark(fx0+(float)rnd.NextDouble()*(fx1-fx0),rq.Top-(float)rnd.NextDouble()*fh,
                     w.Dx*6+(float)(rnd.NextDouble()-0.5)*160*S,-(float)(80+rnd.NextDouble()*220)*S,(float)(0.5+rnd.NextDouble()*0.8), IntPtr.Zero); }
      }
    }
  }

  // Funkenspur hinter dem Mauszeiger (nicht über einem Vollbild-Fenster)
  void FireTrail() {
    Point cur=Cursor.Position; float cx=cur.X-virt.X, cy=cur.Y-virt.Y;
    // A negative trailX means the trail has no previous position yet, so the first call only
    // stores the cursor.
    if (trailX<0) { trailX=cx; trailY=cy; return; }
    float dx=cx-trailX, dy=cy-trailY, sp=(float)Math.Sqrt(dx*dx+dy*dy);
    // Sparks appear only for moves between 7·S and 600·S per frame, so larger jumps leave no
    // trail; fsRect is checked against the raw screen point.
    if (sp>7*S && sp<600*S && (fsRect.IsEmpty || !fsRect.Contains(cur))) {
      // Up to 8 sparks, one for each 9·S moved, spread along the segment.
      int n=(int)Math.Min(8, sp/(9*S));
      for (int k=0;k<n;k++) { float t=(float)rnd.NextDouble();
        AddSpark(trailX+dx*t, trailY+dy*t,-dx*1.5f+(float)(rnd.NextDouble()-0.5)*50*S,-(float)(30+rnd.NextDouble()*70)*S,(float)(0.35+rnd.NextDouble()*0.5), IntPtr.Zero); }
    }
    // The position is stored even when no sparks were made, so a large jump doesn't produce a
    // streak on the next frame.
    trailX=cx; trailY=cy;
  }

  // Flammenzunge (Bezier-Form) von cx/by mit Höhe h und Seitenausschlag sway ergänzen
  static void AddTongue(GraphicsPath p, float cx, float by, float w, float h, float sway) {
    // Tongues shorter than 1.5 or narrower than 1 are skipped.
    if (h<1.5f || w<1f) return;
    float tipX=cx+sway, tipY=by-h;
    p.StartFigure();
    // Two cubic Béziers run from the left base to the tip and back to the right base; control
    // points at 45% and 78% height give a rounded body and a pointed, swaying tip.
    p.AddBezier(cx-w/2,by, cx-w/2,by-h*0.45f, cx+sway*0.5f-w*0.18f,by-h*0.78f, tipX,tipY);
    p.AddBezier(tipX,tipY, cx+sway*0.5f+w*0.18f,by-h*0.78f, cx+w/2,by-h*0.45f, cx+w/2,by);
    p.CloseFigure();
  }

  void DrawFlames(Graphics g, Win w, double t) {
    if (w.S==null) return;
    Rectangle r=FireRect(w);
    float x0,x1,spread; IgniteRange(w,r,t,out x0,out x1,out spread);
    if (x1<=x0) return;
    WinState st=w.S;
    float baseH=FireBaseH(w), tv; tilt.TryGetValue(w.H,out tv);
    // The glow band is baseH·FlammenHoehe tall and reaches 10·S past each end of the burning
    // range.
    RectangleF area=new RectangleF(x0-10*S, r.Top-baseH*FlammenHoehe, x1-x0+20*S, baseH*FlammenHoehe);
    // A 90° gradient runs from transparent at the top to alpha 75 at the bottom; the brush
    // rectangle is 1 px larger on each side than the filled area.
    using (var fb=new LinearGradientBrush(new RectangleF(area.X,area.Y-1,area.Width,area.Height+2),
        Color.FromArgb(0,255,120,30),Color.FromArgb(75,255,120,30),90f)) g.FillRectangle(fb,area);
    // Glut auf der Oberkante im entzündeten Bereich
    RectangleF gl=new RectangleF(x0,r.Top,x1-x0,9*S);
    using (var gb=new LinearGradientBrush(new RectangleF(gl.X,gl.Y-1,gl.Width,gl.Height+2),
        Color.FromArgb(80,255,110,20),Color.FromArgb(0,255,110,20),90f)) g.FillRectangle(gb,gl);
    // Zungen-Flächen: hinten glühend-rot (dicker Bogen), mittig orange, vorn gelb/weiß (spitz)
    float fw=11*S;
    // Winding fill makes overlapping tongues in one path merge instead of cancelling each other
    // into holes.
    using (var outer=new GraphicsPath(FillMode.Winding))
    using (var mid=new GraphicsPath(FillMode.Winding))
    using (var inner=new GraphicsPath(FillMode.Winding)) {
      // Tongue slots are laid across the whole zone, not just the burning range, so tongues stay
      // in place as the fire spreads.
      int n=(int)(r.Width/fw)+1; float ph=(float)t;
      for (int i=0;i<=n;i++) {
        float cxx=r.Left + fw*0.5f + i*fw;
        if (cxx>r.Right) cxx=r.Right-fw*0.3f;     // letzte Zunge schmaler, sitzt am Rand
        if (cxx<x0 || cxx>x1) continue;
        // zum Zonenrand hin ausdünnen (Ausbreitung)
        float edge=Math.Min(1,Math.Min(cxx-x0+1,x1-cxx+1)/(35*S));
        // An end that has reached the zone edge stops fading; only the end still spreading stays
        // thin.
        if (x0<=r.Left+1) edge=Math.Max(edge,Math.Min(1,(x1-cxx+1)/(35*S)));
        if (x1>=r.Right-1) edge=Math.Max(edge,Math.Min(1,(cxx-x0+1)/(35*S)));
        if (x0<=r.Left+1 && x1>=r.Right-1) edge=1; // ganze Breite entzündet
        float seed=st.P1+i*1.73f;
        // Flicker factor stays within 0.16 to 1.0 (0.58 ± 0.24 ± 0.18); seed differs per tongue
        // and per window.
        float rv=0.58f+0.24f*(float)Math.Sin(ph*6.3f+seed)+0.18f*(float)Math.Sin(ph*11.7f+seed*2.3f);
        // Tongues within 30·S of the zone edges shrink to no less than 35% height.
        float hedge=Math.Max(0.35f,Math.Min(1,Math.Min(cxx-r.Left,r.Right-cxx)/(30*S)));
        float tongueH=baseH*rv*hedge*edge;
        float wAll=fw*1.55f;
        // Sway combines its own wobble with a lean from the tilt that grows with tongue height.
        float sway=(float)Math.Sin(ph*2.7f+seed)*wAll*0.3f + tv*tongueH*0.8f;
        float topY=r.Top+1.5f*S;
        // Three layers shrink in width, height and sway, so yellow sits inside orange, which sits
        // inside red.
        AddTongue(outer,cxx,topY,wAll,tongueH,sway);
        AddTongue(mid,cxx,topY,wAll*0.68f,tongueH*0.7f,sway*0.75f);
        AddTongue(inner,cxx,topY,wAll*0.38f,tongueH*0.42f,sway*0.5f);
      }
      using (var os=new SolidBrush(Color.FromArgb(200,240,70,20))) g.FillPath(os,outer);
      using (var ms=new SolidBrush(Color.FromArgb(225,255,150,30))) g.FillPath(ms,mid);
      using (var isb=new SolidBrush(Color.FromArgb(235,255,235,140))) g.FillPath(isb,inner);
    }
    using (var pen=new Pen(Color.FromArgb(230,255,210,120),1.6f*S)) g.DrawLine(pen,x0,r.Top+0.5f*S,x1,r.Top+0.5f*S);
  }
  // Funken hinzufügen (begrenzte Anzahl)
  void AddSpark(float x,float y,float vx,float vy,float life,IntPtr src) {
    // Same "more than" cap as chunks: up to 1501 sparks.
    if (sparks.Count>1500) return;
    sparks.Add(new Spark{X=x,Y=y,Vx=vx,Vy=vy,Life=life,MaxLife=life,R=S*(float)(0.9+rnd.NextDouble()*1.4),Phase=(float)(rnd.NextDouble()*6.28),Src=src});
  }
  // Funken verschwinden hinter höher liegenden Fenstern
  bool HiddenBehind(IntPtr src,float x,float y) {
    // Sparks with no source window are never hidden.
    if (src==IntPtr.Zero) return false;
    // A source missing from zIndex (a closed window) hides nothing.
    int o; if (!zIndex.TryGetValue(src,out o)) return false;
    int sx=(int)x+virt.X, sy=(int)y+virt.Y;
    // Only windows earlier in the list than the source, which are in front of it, can hide the
    // spark.
    for (int i=0;i<o;i++) if (wins[i].R.Contains(sx,sy)) return true;
    return false;
  }
  void UpdateAndDrawSparks(Graphics g,float dt) {
    for (int k=sparks.Count-1;k>=0;k--) { Spark s=sparks[k];
      s.Life-=dt;
      if (s.Life<=0) { sparks.RemoveAt(k); continue; }
      // Kind 0 flame sparks wobble sideways, drift upward and slow quickly; any other kind falls
      // under gravity.
      if (s.Kind==0) { s.Phase+=dt*7; s.Vx+=(float)Math.Sin(s.Phase)*60*S*dt; s.Vy-= 20*S*dt; s.Vx*=(float)Math.Pow(0.35,dt); s.Vy*=(float)Math.Pow(0.6,dt); }
      else { s.Vy+=260*S*dt; s.Vx*=(float)Math.Pow(0.3,dt); s.Vy*=(float)Math.Pow(0.5,dt); }
      s.X+=s.Vx*dt; s.Y+=s.Vy*dt;
      // Hidden sparks still move and age; only their drawing is skipped.
      if (HiddenBehind(s.Src,s.X,s.Y)) continue;   // verdeckt vom höher liegenden Fenster
      // age runs from 0 at birth to 1 at death.
      float age=1-s.Life/s.MaxLife;
      if (s.Kind==0) { // Flamme: Farbe altert, schrumpft
        // The flame color steps through all 16 brushes over the spark's life while its radius
        // shrinks to half.
        int ci=Math.Min(15,(int)(age*16));
        float dr=s.R*(1-age*0.5f);
        g.FillEllipse(fireBrushes[ci],s.X-dr,s.Y-dr,dr*2,dr*2);
      } else { // losgelöstes Feuerwerks-Partikel
        // The brush index goes from 3 at birth down to 0, so alpha drops from 250 to 70.
        int ci=Math.Min(3,(int)((1-age)*4));
        // After 60% of its life the particle blinks, skipped on alternating steps.
        bool tw=age>0.6f && (((int)(s.Phase+s.Life*30))&1)==0;
        if (!tw) { float dr=s.R;
          g.FillEllipse(fwBrushes[s.Color,ci],s.X-dr,s.Y-dr,dr*2,dr*2);
          // A smaller faint dot is drawn just behind along the velocity, giving a short tail.
          g.FillEllipse(fwBrushes[s.Color,0],s.X-s.Vx*0.03f-dr*0.7f,s.Y-s.Vy*0.03f-dr*0.7f,dr*1.4f,dr*1.4f);
        }
      }
    }
  }

  // aufsteigende Glutpartikel; ein Teil davon liegt hinter den Fenstern
  void UpdateAndDrawEmbers(Graphics g,float dt,double t) {
    // One third of the flake count for the same area.
    int target=(int)(FlakeCounts[intensity]/3.0*((double)surf.W*surf.H)/(1920.0*1080)); // moderater
    while (embers.Count<target) embers.Add(NewEmber(true));
    if (embers.Count>target) embers.RemoveRange(target,embers.Count-target);
    for (int i=0;i<embers.Count;i++) { Spark s=embers[i];
      s.Phase+=dt; s.Y+= s.Vy*dt;
      // Embers never lose Life; it only offsets the sway phase, and the sway amplitude is 14·S.
      float x=s.X+(float)Math.Sin(s.Phase*0.8f+s.Life)*14*S;
      // Embers that rise above the top are respawned 5 px below the bottom.
      if (s.Y<-10) { embers[i]=NewEmber(false); continue; }
      // Kind 1 embers (about 55%) are hidden behind any window; the rest show on top.
      if (s.Kind==1) {
        int sx=(int)x+virt.X, sy=(int)s.Y+virt.Y; bool hidden=false;
        for (int k=0;k<wins.Count;k++) if (wins[k].R.Contains(sx,sy)) { hidden=true; break; }
        if (hidden) continue;
      }
      // sanft schimmern (kein Verdunkeln)
      float fl=0.5f+0.5f*(float)Math.Sin(s.Phase*5+s.Life*10);
      // The shimmer picks brushes 6 through 14; fl=1 gives 6 and fl=0 gives 14.
      int ci=Math.Max(0,Math.Min(15, 6+(int)((1-fl)*8)));
      g.FillEllipse(fireBrushes[ci],x-s.R,s.Y-s.R,s.R*2,s.R*2);
    }
  }
  Spark NewEmber(bool anywhere) { return new Spark { X=(float)(rnd.NextDouble()*surf.W), Y=anywhere?(float)(rnd.NextDouble()*surf.H):surf.H+5,
      Vy=-S*(float)(18+rnd.NextDouble()*35), R=S*(float)(0.8+rnd.NextDouble()*1.4), Life=(float)(rnd.NextDouble()*10),
      Kind=rnd.NextDouble()<0.55?1:0 }; }

  // Lagerfeuer bauen: Linksklick auf ein Feuer schürt es (max. Stufe 5), sonst neues Feuer; Rechtsklick löscht
  bool FireBuildHook(int msg, Point pt) {
    // Standard Win32 mouse message IDs.
    const int WM_LBUTTONDOWN=0x0201, WM_LBUTTONUP=0x0202, WM_RBUTTONDOWN=0x0204, WM_RBUTTONUP=0x0205;
    if (msg==WM_LBUTTONDOWN) {
      Campfire c=FireAt(pt);
      if (c!=null) {
        // Level stops at 5, but clicking still throws 25 sparks from the fire.
        if (c.Level<5) c.Level++;
        float k=CampK(c);
        for (int i=0;i<25;i++)
          AddSpark(c.X,c.Y-10*k,(float)(rnd.NextDouble()-0.5)*260*S,-(float)(100+rnd.NextDouble()*260)*S,(float)(0.5+rnd.NextDouble()*0.8),IntPtr.Zero);
      } else {
        fires.Add(new Campfire{X=pt.X-virt.X,Y=pt.Y-virt.Y,Phase=(float)(rnd.NextDouble()*6.28)});
      }
      // The down press is swallowed, and swallowUp makes the next button-up swallowed too, so the
      // app below never gets an unmatched release.
      swallowUp=true; return true;
    }
    if (msg==WM_LBUTTONUP && swallowUp) { swallowUp=false; return true; }
    // A right click on empty space is not consumed and passes through.
    if (msg==WM_RBUTTONDOWN) {
      Campfire c=FireAt(pt);
      if (c!=null) {
        fires.Remove(c);
        float k=CampK(c);
        // A smoke puff sized by the fire's level replaces the removed fire.
        puffs.Add(new Puff{X=c.X,Y=c.Y-12*k,R=12*k,Life=0.9f,MaxLife=0.9f});
        swallowRUp=true; return true;
      }
    }
    if (msg==WM_RBUTTONUP && swallowRUp) { swallowRUp=false; return true; }
    return false;
  }

  /// <summary>
  /// Level 0 gives 0.75·S and level 5 gives 2·S.
  /// </summary>
  float CampK(Campfire c){ return S*(0.75f+0.25f*c.Level); }
  // oberstes Feuer unter einem Bildschirmpunkt
  Campfire FireAt(Point screenPt) {
    float x=screenPt.X-virt.X, y=screenPt.Y-virt.Y;
    for (int i=fires.Count-1;i>=0;i--) { Campfire c=fires[i]; float k=CampK(c);
      // The hit box is 30k wide, from 30k above the base to 3k below; searching backwards finds
      // the most recently added fire first.
      if (x>=c.X-15*k && x<=c.X+15*k && y>=c.Y-30*k && y<=c.Y+3*k) return c; }
    return null;
  }
  // Feuer folgen ihrem Fenster, fallen sonst und landen auf Fenstern oder dem Bildschirmboden
  void UpdateCampfires(float dt) {
    for (int i=fires.Count-1;i>=0;i--) { Campfire c=fires[i]; float k=CampK(c);
      if (c.Resting && !c.Ground) {
        Win w=FindWin(c.AnchorH);
        // If the anchor window no longer exists, the fire starts falling from where it is.
        if (w==null) { c.Resting=false; c.AnchorH=IntPtr.Zero; c.Vy=0; }
        else {
          Rectangle r=FireRect(w);
          // The fire follows its window, keeping its offset from the left edge and sitting on the
          // fire line.
          c.X=r.Left+c.AnchorDx; c.Y=r.Top;
          // If the window shrank so the offset lies more than 5 px outside it, the fire falls off.
          if (c.X<r.Left-5 || c.X>r.Right+5) { c.Resting=false; c.AnchorH=IntPtr.Zero; c.Vy=0; }
        }
      }
      if (!c.Resting) {
        float prevY=c.Y;
        // Gravity 1400·S; the previous y lets LandCampfire catch fires that pass a window top
        // within one frame.
        c.Vy+=1400*S*dt; c.Y+=c.Vy*dt;
        LandCampfire(c,prevY);
        // Fires that fall 80 px below the surface are removed.
        if (c.Y>surf.H+80) { fires.RemoveAt(i); continue; }
      }
      // 3 + 3·Level sparks per second, 18 at level 5; anchored fires tag sparks with their window
      // so HiddenBehind can hide them.
      c.SparkAcc+=dt*(3+3*c.Level);
      while (c.SparkAcc>=1f) { c.SparkAcc-=1f;
        AddSpark(c.X+(float)(rnd.NextDouble()-0.5)*12*k, c.Y-14*k, (float)(rnd.NextDouble()-0.5)*50*S, -(float)(70+rnd.NextDouble()*120)*S,
                 (float)(0.6+rnd.NextDouble()*1.0), c.Resting && !c.Ground ? c.AnchorH : IntPtr.Zero); }
    }
  }
  void LandCampfire(Campfire c, float prevY) {
    float best=float.MaxValue; Win on=null;
    for (int i=0;i<wins.Count;i++) { Win w=wins[i];
      if (!w.Capped) continue;
      Rectangle r=FireRect(w);
      if (c.X<r.Left || c.X>r.Right) continue;
      float top=r.Top;
      // A top qualifies only if it is not above where the fire was last frame (2 px tolerance) and
      // passes CapVisibleAt; the highest such top wins.
      if (top>=prevY-2 && CapVisibleAt(i,c.X,top-1) && top<best) { best=top; on=w; }
    }
    // The floor is the bottom of the monitor under the fire's x at its previous height, with y
    // clamped to at least 0.
    Rectangle scr=Screen.FromPoint(new Point((int)c.X+virt.X,(int)Math.Max(0f,prevY)+virt.Y)).Bounds;
    float floor=scr.Bottom-virt.Y;
    // The screen floor wins over a window top only when it is higher.
    if (floor<best) { best=floor; on=null; }
    // If the fire has not yet reached the chosen line, it keeps falling.
    if (c.Y<best) return;
    c.Resting=true; c.Vy=0; c.Y=best;
    // The offset from the window's left edge lets UpdateCampfires keep the fire in place as the
    // window moves.
    if (on!=null) { c.AnchorH=on.H; c.AnchorDx=c.X-FireRect(on).Left; c.Ground=false; }
    else c.Ground=true;
  }
  void DrawAnchoredFires(Graphics g, IntPtr h, double t) {
    for (int i=0;i<fires.Count;i++) { Campfire c=fires[i];
      // Draws only fires resting on window h.
      if (c.Resting && !c.Ground && c.AnchorH==h) DrawCampfire(g,c,t,true); }
  }
}
