/*
 * Spawns, moves and draws off-road jeeps and dinosaur haulers along the top edge of taskbar
 * windows, and builds the sprites they and the dinosaurs use. UpdateJeeps and UpdateHaulers pick a
 * random taskbar window, store its handle and an offset Dx from its left edge, and move that
 * offset each frame; DrawJeeps and DrawHaulers then turn the offset into screen position against
 * the same window. Every vehicle looks up its window through FindWin each time, so one whose
 * window is gone is dropped on update and skipped on draw. InitDinos must run before drawing,
 * because it creates jeepSpr and haulerSpr along with the dinosaur bitmaps. The Make methods draw
 * in an unscaled design grid and multiply every coordinate by S.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

partial class SnowApp {

/* ---------------- jeeps and dino haulers on the taskbar ---------------- */
void UpdateJeeps(float dt){
    // At most one jeep is added per frame until the count for the current intensity is reached;
    // with no taskbar window nothing spawns and the check simply repeats next frame.
    if(jeeps.Count<JeepCounts[intensity]){
        List<Win> bars=new List<Win>();
        foreach(Win tb in wins) if(tb.Taskbar) bars.Add(tb);
        if(bars.Count>0){
            Win bar=bars[rnd.Next(bars.Count)];
            Jeep nj=new Jeep();
            nj.H=bar.H;
            // The start lies inside the bar with a 60*S margin at each side, e.g. S=1 and width
            // 1000 gives Dx in 60..1060 capped to below 1000-60; Math.Max keeps the random span at
            // least 1 when the bar is narrower than 120*S.
            nj.Dx=60f*S+(float)rnd.NextDouble()*Math.Max(1f,bar.R.Width-120f*S);
            nj.Dir=rnd.Next(2)==0?1:-1;
            nj.Speed=S*(float)(70d+rnd.NextDouble()*60d);
            jeeps.Add(nj);
        }
    }
    // Walking backwards lets RemoveAt drop an entry without skipping the next one.
    for(int i=jeeps.Count-1;i>=0;i--){
        Jeep j=jeeps[i];
        Win w=FindWin(j.H);
        if(w==null){ jeeps.RemoveAt(i); continue; }
        // Away is an off-screen wait during which the jeep neither moves nor draws; when it runs
        // out the jeep picks a new direction and re-enters 50*S beyond the edge it drives away
        // from.
        if(j.Away>0f){
            j.Away-=dt;
            if(j.Away>0f) continue;
            j.Dir=rnd.Next(2)==0?1:-1;
            j.Dx=j.Dir>0?-50f*S:w.R.Width+50f*S;
        }
        // While Panic is positive the jeep goes three times as fast and throws dust more than
        // three times as often.
        if(j.Panic>0f) j.Panic-=dt;
        float v=j.Speed*(j.Panic>0f?3f:1f);
        j.Dx+=j.Dir*v*dt;
        // Passing 50*S beyond either edge starts a random 2 to 8 second wait instead of removing
        // the jeep.
        if(j.Dx<-50f*S||j.Dx>w.R.Width+50f*S) j.Away=(float)(2d+rnd.NextDouble()*6d);
        else{
            // Phase grows one radian per 6*S pixels driven, close to the 6.5*S wheel radius in
            // DrawJeeps, so the spokes roughly roll with the ground.
            j.Phase+=v*dt/(6f*S);
            // dust behind the rear wheel
            if(rnd.NextDouble()<dt*(j.Panic>0f?30:9))
                SpawnDot(w.R.Left-virt.X+j.Dx-j.Dir*30*S,w.R.Top-virt.Y-3f*S,-j.Dir*25*S,-S*(float)(10d+rnd.NextDouble()*25d),0.6f,Color.FromArgb(120,165,140,100),S*(float)(1.5+rnd.NextDouble()*2.5),0f);
        }
    }
}

/// <summary>
/// Only the trailer cage and cab are baked into this bitmap; DrawHaulers paints the dinosaur's body
/// before it and the head after it, so the cage bars cross the body while the head stays in front.
/// </summary>
Bitmap MakeHauler(){
    Graphics g; float s=S;
    Bitmap bmp=DinoCanvas(180,56,out g);
    Color steel=Color.FromArgb(95,104,118), dark=Color.FromArgb(44,50,62);
    // trailer cage
    using(Pen p=new Pen(steel,2.2f*s))
        for(int i=0;i<9;i++) g.DrawLine(p,(10+i*10)*s,3f*s,(10+i*10)*s,40f*s);
    // The frame follows the bars so its thicker outline covers their ends.
    using(Pen p=new Pen(dark,3.4f*s)) g.DrawRectangle(p,6f*s,2f*s,88f*s,38f*s);
    using(LinearGradientBrush lb=new LinearGradientBrush(new RectangleF(0,39f*s,bmp.Width,9f*s),Color.FromArgb(120,130,100),Color.FromArgb(58,66,48),90f))
        g.FillRectangle(lb,4f*s,40f*s,92f*s,7f*s);
    using(SolidBrush sb=new SolidBrush(Color.FromArgb(235,185,45))) g.FillRectangle(sb,8f*s,42f*s,84f*s,2.5f*s);
    // hitch
    using(Pen p=new Pen(dark,4f*s)) g.DrawLine(p,93f*s,42f*s,106f*s,42f*s);
    // cab
    using(GraphicsPath cab=new GraphicsPath()){
        cab.AddPolygon(new PointF[]{new PointF(104f*s,24f*s),new PointF(108f*s,8f*s),new PointF(142f*s,8f*s),new PointF(153f*s,24f*s),new PointF(176f*s,27f*s),new PointF(178f*s,46f*s),new PointF(104f*s,46f*s)});
        using(LinearGradientBrush lb=new LinearGradientBrush(new RectangleF(0,7f*s,bmp.Width,40f*s),Color.FromArgb(52,86,150),Color.FromArgb(18,34,78),90f))
            g.FillPath(lb,cab);
        using(Pen p=new Pen(Color.FromArgb(10,20,50),Math.Max(1f,s))) g.DrawPath(p,cab);
    }
    using(SolidBrush sb=new SolidBrush(Color.FromArgb(235,130,195,230)))
        g.FillPolygon(sb,new PointF[]{new PointF(124f*s,12f*s),new PointF(140f*s,12f*s),new PointF(148f*s,24f*s),new PointF(124f*s,24f*s)});
    using(SolidBrush sb=new SolidBrush(Color.FromArgb(140,190,240))) g.FillRectangle(sb,106f*s,33f*s,70f*s,3f*s);
    using(SolidBrush sb=new SolidBrush(Color.FromArgb(255,245,205))) g.FillEllipse(sb,172f*s,28f*s,5f*s,5f*s);
    // The Graphics from DinoCanvas is released here; the bitmap itself goes to the caller.
    g.Dispose();
    return bmp;
}

/// <summary>
/// A hauler is attempted every 40 to 90 seconds; the timer is reset even when no taskbar exists, so
/// the next try waits a full interval.
/// </summary>
void UpdateHaulers(float dt){
    haulerTimer-=dt;
    if(haulerTimer<=0f){
        haulerTimer=(float)(40d+rnd.NextDouble()*50d);
        List<Win> bars=new List<Win>();
        foreach(Win tb in wins) if(tb.Taskbar) bars.Add(tb);
        if(bars.Count>0){
            Win bar=bars[rnd.Next(bars.Count)];
            Hauler nh=new Hauler();
            nh.H=bar.H;
            nh.Dir=rnd.Next(2)==0?1:-1;
            nh.Kind=rnd.Next(HeadColors.Length);
            // The hauler starts 110*S outside the edge it drives away from, so it rolls in from
            // off screen.
            nh.Dx=nh.Dir>0?-110f*S:bar.R.Width+110f*S;
            haulers.Add(nh);
        }
    }
    for(int i=haulers.Count-1;i>=0;i--){
        Hauler h=haulers[i];
        Win w=FindWin(h.H);
        if(w==null){ haulers.RemoveAt(i); continue; }
        // Speed is a fixed 105*S pixels per second, and Phase gains distance divided by 7*S, the
        // wheel radius wr in DrawHaulers, so the spokes turn exactly as a rolling wheel would.
        h.Dx+=h.Dir*105*S*dt;
        h.Phase+=105f*S*dt/(7f*S);
        // Removal happens 120*S past an edge, 10*S beyond the spawn point, so a new hauler is
        // never removed on its first frame.
        if(h.Dx<-120f*S||h.Dx>w.R.Width+120f*S) haulers.RemoveAt(i);
    }
}

/// <summary>
/// Each hauler's origin is moved to its point on the window's top edge and mirrored by Dir, so
/// shapes drawn facing right face the travel direction; ResetTransform clears this before the next
/// hauler.
/// </summary>
void DrawHaulers(Graphics g,double t){
    foreach(Hauler h in haulers){
        Win w=FindWin(h.H);
        if(w==null) continue;
        // hw centres the sprite on Dx and top lifts its bottom 4*S above the bar.
        float wr=7f*S, hw=haulerSpr.Width/2f, top=-haulerSpr.Height-4f*S;
        g.TranslateTransform(w.R.Left-virt.X+h.Dx,w.R.Top-virt.Y);
        g.ScaleTransform(h.Dir,1f);
        // head bobs above the trailer
        float hx=-hw+70f*S+(float)Math.Sin(t*1.6+h.Phase*0.02)*7f*S;
        float hy=top+11f*S+(float)Math.Sin(t*3.1)*3f*S;
        Color skin=HeadColors[h.Kind];
        // Shade keeps two thirds of each channel, e.g. skin (90,150,210) gives (60,100,140).
        Color shade=Color.FromArgb(skin.R*2/3,skin.G*2/3,skin.B*2/3);
        using(SolidBrush sb=new SolidBrush(skin)){
            g.FillPolygon(sb,new PointF[]{new PointF(-hw+12f*S,top+26f*S),new PointF(-hw+32f*S,top+18f*S),new PointF(-hw+32f*S,top+36f*S)});
            g.FillEllipse(sb,-hw+22f*S,top+13f*S,48f*S,27f*S);
        }
        using(Pen neck=new Pen(shade,12f*S)){
            neck.StartCap=neck.EndCap=LineCap.Round;
            g.DrawLine(neck,-hw+56f*S,top+26f*S,hx,hy+3f*S);
        }
        using(Pen leg=new Pen(shade,6f*S)){
            g.DrawLine(leg,-hw+36f*S,top+34f*S,-hw+36f*S,top+42f*S);
            g.DrawLine(leg,-hw+56f*S,top+34f*S,-hw+56f*S,top+42f*S);
        }
        // The trailer is painted after the tail, body, neck and legs so its cage overlays them.
        g.DrawImage(haulerSpr,-hw,top,haulerSpr.Width,haulerSpr.Height);
        using(SolidBrush sb=new SolidBrush(skin)){
            g.FillEllipse(sb,hx-14f*S,hy-7f*S,28f*S,19f*S);
            g.FillEllipse(sb,hx+7f*S,hy+1f*S,19f*S,11f*S);
        }
        using(SolidBrush sb=new SolidBrush(Color.White)){
            g.FillEllipse(sb,hx-2f*S,hy-5f*S,8f*S,8f*S);
            for(int i=0;i<4;i++)
                g.FillPolygon(sb,new PointF[]{new PointF(hx+(10+i*4)*S,hy+10f*S),new PointF(hx+(13+i*4)*S,hy+10f*S),new PointF(hx+(11.5f+i*4)*S,hy+14f*S)});
        }
        using(SolidBrush sb=new SolidBrush(Color.FromArgb(20,20,24))) g.FillEllipse(sb,hx+1f*S,hy-3f*S,4f*S,4f*S);
        // Four wheels at design x 28, 72, 122 and 160, each with its lowest point on the bar's top
        // edge at y=0.
        foreach(float wx in new float[]{28f,72f,122f,160f}){
            float x=-hw+wx*S;
            using(SolidBrush tyre=new SolidBrush(Color.FromArgb(26,26,28))) g.FillEllipse(tyre,x-wr,-2f*wr,wr*2f,wr*2f);
            using(SolidBrush rim=new SolidBrush(Color.FromArgb(175,178,182))) g.FillEllipse(rim,x-wr*0.5f,-wr*1.5f,wr,wr);
            using(Pen spoke=new Pen(Color.FromArgb(70,72,76),Math.Max(1f,S))){
                // One spoke through the hub at angle Phase shows the wheel turning.
                float sx=(float)Math.Cos(h.Phase)*wr*0.48f, sy=(float)Math.Sin(h.Phase)*wr*0.48f;
                g.DrawLine(spoke,x-sx,-wr-sy,x+sx,-wr+sy);
            }
        }
        g.ResetTransform();
    }
}

/// <summary>
/// Jeeps still in their Away wait are skipped, so they vanish between passes.
/// </summary>
void DrawJeeps(Graphics g){
    foreach(Jeep j in jeeps){
        Win w=FindWin(j.H);
        if(w==null||j.Away>0f) continue;
        float wr=6.5f*S;
        g.TranslateTransform(w.R.Left-virt.X+j.Dx,w.R.Top-virt.Y);
        g.ScaleTransform(j.Dir,1f);
        g.DrawImage(jeepSpr,-jeepSpr.Width/2f,-jeepSpr.Height-2f*S,jeepSpr.Width,jeepSpr.Height);
        foreach(float x in new float[]{-17f*S,19f*S}){
            using(SolidBrush tyre=new SolidBrush(Color.FromArgb(26,26,28))) g.FillEllipse(tyre,x-wr,-2f*wr,wr*2f,wr*2f);
            using(SolidBrush rim=new SolidBrush(Color.FromArgb(175,178,182))) g.FillEllipse(rim,x-wr*0.5f,-wr*1.5f,wr,wr);
            using(Pen spoke=new Pen(Color.FromArgb(70,72,76),Math.Max(1f,S)))
                for(int k=0;k<2;k++){
                    // Two spokes 1.57 radians apart form a cross that turns with Phase.
                    float a=j.Phase+k*1.57f;
                    float sx=(float)Math.Cos(a)*wr*0.48f, sy=(float)Math.Sin(a)*wr*0.48f;
                    g.DrawLine(spoke,x-sx,-wr-sy,x+sx,-wr+sy);
                }
        }
        g.ResetTransform();
    }
}

/* ---------------- dinosaur sprites ---------------- */
void InitDinos(){
    // InitFireBrushes runs on every call, while the sprites below are built only once because a
    // non-null dinoSpr returns early.
    InitFireBrushes();
    if(dinoSpr!=null) return;
    dinoSpr=new Bitmap[]{
        MakeRex(Color.FromArgb(120,190,95),Color.FromArgb(60,130,65),Color.FromArgb(40,85,45)),
        MakeTri(), MakeLongNeck(), MakeSteg(), MakeRaptor(), MakeAnkylo(),
        MakeRex(Color.FromArgb(240,110,60),Color.FromArgb(170,40,25),Color.FromArgb(110,25,15)),
        MakePara(), MakeSpino(), MakePachy()};
    jeepSpr=MakeJeep();
    haulerSpr=MakeHauler();
}
/// <summary>
/// The bitmap is w by h design units times S, truncated to whole pixels, in premultiplied ARGB; the
/// caller must dispose the returned Graphics.
/// </summary>
Bitmap DinoCanvas(int w,int h,out Graphics g){
    Bitmap bmp=new Bitmap((int)(w*S),(int)(h*S),PixelFormat.Format32bppPArgb);
    g=Graphics.FromImage(bmp);
    g.SmoothingMode=SmoothingMode.AntiAlias;
    return bmp;
}
/// <summary>
/// Position and radius are in design units; the pupil has diameter r and its centre sits a quarter
/// radius forward of the white's centre.
/// </summary>
void Eye(Graphics g,float x,float y,float r){
    using(SolidBrush white=new SolidBrush(Color.White)) g.FillEllipse(white,(x-r)*S,(y-r)*S,2f*r*S,2f*r*S);
    using(SolidBrush pupil=new SolidBrush(Color.FromArgb(20,20,24))) g.FillEllipse(pupil,(x-r*0.25f)*S,(y-r*0.55f)*S,r*S,r*S);
}
/// <summary>
/// One gradient spans the whole bitmap and fills both body and head, so the shading runs on across
/// them; the colour arguments let InitDinos make two coloured variants.
/// </summary>
Bitmap MakeRex(Color top,Color bot,Color edge){
    Graphics g; float s=S;
    Bitmap bmp=DinoCanvas(82,62,out g);
    using(LinearGradientBrush lb=new LinearGradientBrush(new RectangleF(0,0,bmp.Width,bmp.Height),top,bot,90f))
    using(Pen ep=new Pen(edge,Math.Max(1f,s))){
        using(GraphicsPath body=new GraphicsPath()){
            body.AddBezier(2f*s,37f*s,18f*s,26f*s,28f*s,20f*s,44f*s,18f*s);
            body.AddBezier(44f*s,18f*s,58f*s,21f*s,60f*s,42f*s,44f*s,48f*s);
            body.AddBezier(44f*s,48f*s,32f*s,49f*s,18f*s,42f*s,2f*s,37f*s);
            body.CloseFigure();
            g.FillPath(lb,body); g.DrawPath(ep,body);
        }
        using(GraphicsPath head=RoundRect(44f*s,6f*s,36f*s,21f*s,9f*s)){
            g.FillPath(lb,head); g.DrawPath(ep,head);
        }
        using(Pen arm=new Pen(bot,3.5f*s)){
            arm.EndCap=LineCap.Round;
            g.DrawLine(arm,52f*s,33f*s,60f*s,39f*s);
        }
    }
    // Mouth and teeth come after the head so they are painted over it.
    using(SolidBrush mouth=new SolidBrush(Color.FromArgb(135,45,55))) g.FillRectangle(mouth,60f*s,21f*s,20f*s,4f*s);
    using(SolidBrush teeth=new SolidBrush(Color.White))
        for(int i=0;i<5;i++)
            g.FillPolygon(teeth,new PointF[]{new PointF((61+i*4)*s,21f*s),new PointF((64+i*4)*s,21f*s),new PointF((62.5f+i*4)*s,25f*s)});
    Eye(g,62f,13f,4f);
    g.Dispose();
    return bmp;
}
/// <summary>
/// The frill is drawn after the body and before the head, so it shows only behind the head; the
/// tail is filled but never outlined.
/// </summary>
Bitmap MakeTri(){
    Graphics g; float s=S;
    Bitmap bmp=DinoCanvas(92,52,out g);
    using(LinearGradientBrush lb=new LinearGradientBrush(new RectangleF(0,0,bmp.Width,bmp.Height),Color.FromArgb(235,165,85),Color.FromArgb(180,105,45),90f))
    using(Pen ep=new Pen(Color.FromArgb(115,65,30),Math.Max(1f,s))){
        using(GraphicsPath tail=new GraphicsPath()){
            tail.AddPolygon(new PointF[]{new PointF(1f*s,32f*s),new PointF(20f*s,24f*s),new PointF(20f*s,40f*s)});
            g.FillPath(lb,tail);
        }
        g.FillEllipse(lb,12f*s,11f*s,56f*s,34f*s);
        g.DrawEllipse(ep,12f*s,11f*s,56f*s,34f*s);
        using(SolidBrush frill=new SolidBrush(Color.FromArgb(205,75,80))) g.FillEllipse(frill,50f*s,2f*s,26f*s,38f*s);
        g.FillEllipse(lb,60f*s,13f*s,28f*s,25f*s);
        g.DrawEllipse(ep,60f*s,13f*s,28f*s,25f*s);
    }
    using(SolidBrush horn=new SolidBrush(Color.FromArgb(250,245,225))){
        g.FillPolygon(horn,new PointF[]{new PointF(69f*s,14f*s),new PointF(77f*s,15f*s),new PointF(86f*s,2f*s)});
        g.FillPolygon(horn,new PointF[]{new PointF(83f*s,25f*s),new PointF(88f*s,29f*s),new PointF(92f*s,19f*s)});
    }
    Eye(g,76f,23f,3.5f);
    g.Dispose();
    return bmp;
}
/// <summary>
/// A single path runs along the tail, back, up the neck to the crown, down the front of the neck
/// and back under the belly.
/// </summary>
Bitmap MakeLongNeck(){
    Graphics g; float s=S;
    Bitmap bmp=DinoCanvas(124,86,out g);
    using(LinearGradientBrush lb=new LinearGradientBrush(new RectangleF(0,0,bmp.Width,bmp.Height),Color.FromArgb(120,200,215),Color.FromArgb(60,130,150),90f))
    using(Pen ep=new Pen(Color.FromArgb(40,90,105),Math.Max(1f,s))){
        using(GraphicsPath body=new GraphicsPath()){
            body.AddBezier(1f*s,60f*s,18f*s,48f*s,28f*s,42f*s,44f*s,40f*s);
            body.AddBezier(44f*s,40f*s,70f*s,34f*s,84f*s,40f*s,91f*s,34f*s);
            body.AddBezier(91f*s,34f*s,97f*s,24f*s,95f*s,13f*s,102f*s,7f*s);
            body.AddLine(102f*s,7f*s,114f*s,15f*s);
            body.AddBezier(114f*s,15f*s,107f*s,28f*s,108f*s,46f*s,86f*s,68f*s);
            body.AddBezier(86f*s,68f*s,60f*s,74f*s,28f*s,72f*s,1f*s,60f*s);
            body.CloseFigure();
            g.FillPath(lb,body); g.DrawPath(ep,body);
        }
        using(GraphicsPath head=RoundRect(100f*s,3f*s,23f*s,14f*s,6f*s)){
            g.FillPath(lb,head); g.DrawPath(ep,head);
        }
    }
    Eye(g,112f,8f,3f);
    using(Pen smile=new Pen(Color.FromArgb(40,90,105),Math.Max(1f,s)))
        g.DrawArc(smile,113f*s,9f*s,8f*s,5f*s,20f,120f);
    g.Dispose();
    return bmp;
}
/// <summary>
/// Plates are painted first so the body covers their bases.
/// </summary>
Bitmap MakeSteg(){
    Graphics g; float s=S;
    Bitmap bmp=DinoCanvas(96,58,out g);
    // back plates, tallest in the middle
    using(SolidBrush plate=new SolidBrush(Color.FromArgb(225,90,70)))
        for(int i=0;i<6;i++){
            float px=22+i*10;
            // Heights for i 0 to 5 come out 10.5, 13.5, 16.5, 16.5, 13.5, 10.5, peaking at the
            // middle pair.
            float ph=18f-Math.Abs(i-2.5f)*3f;
            g.FillPolygon(plate,new PointF[]{new PointF((px-6f)*s,22f*s),new PointF(px*s,(22f-ph)*s),new PointF((px+6f)*s,22f*s)});
        }
    using(LinearGradientBrush lb=new LinearGradientBrush(new RectangleF(0,0,bmp.Width,bmp.Height),Color.FromArgb(225,190,95),Color.FromArgb(150,115,50),90f))
    using(Pen ep=new Pen(Color.FromArgb(100,72,28),Math.Max(1f,s)))
    using(GraphicsPath body=new GraphicsPath()){
        body.AddBezier(2f*s,38f*s,20f*s,14f*s,62f*s,10f*s,90f*s,34f*s);
        body.AddBezier(90f*s,34f*s,74f*s,53f*s,24f*s,54f*s,2f*s,38f*s);
        body.CloseFigure();
        g.FillPath(lb,body); g.DrawPath(ep,body);
    }
    using(SolidBrush spike=new SolidBrush(Color.FromArgb(245,240,220))){
        // The tail spikes come after the body so they overlap the tail tip.
        g.FillPolygon(spike,new PointF[]{new PointF(5f*s,34f*s),new PointF(0f,20f*s),new PointF(11f*s,31f*s)});
        g.FillPolygon(spike,new PointF[]{new PointF(12f*s,29f*s),new PointF(9f*s,15f*s),new PointF(19f*s,27f*s)});
    }
    Eye(g,80f,30f,3f);
    g.Dispose();
    return bmp;
}
}
