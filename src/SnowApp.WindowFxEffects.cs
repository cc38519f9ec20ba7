/*
 * Defines the effect classes that SnowApp plays over window rectangles. Each derives from Fx, gets
 * the owning SnowApp as A plus a screen rectangle, sets Dur, and on every Draw paints one frame
 * computed only from T, with fixed T thresholds splitting the timeline into phases. BurnFx, and
 * TvOffFx through img, also draw a bitmap that their Dispose releases. Particles go to A through
 * SpawnThemeP and SpawnStar, either every frame or once behind a bool flag. Where Grav and Drag
 * are changed, the code edits the last entry of A.fxParts right after the spawn call, so it relies
 * on that call appending exactly one particle. Each effect reads the theme colour once, in its
 * constructor.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

// --- Wiederverwendbare visuelle Effekte ------------------------------------
partial class SnowApp
{
    partial class TvOffFx : Fx
    {
        /// <summary>
        /// Three phases keyed on T: until 0.20 the image is squashed into a thin band while it
        /// whitens, until 0.38 only a bright horizontal line remains and narrows, then a glowing
        /// dot shrinks and reaches zero alpha at T 0.65.
        /// </summary>
        public override void Draw(Graphics g, float dt)
        {
            float cx=R.X+R.Width/2, cy=R.Y+R.Height/2;
            if (T<0.20f)
            {
                float e=EaseIn(T/0.20f);
                // Height runs from R.Height at e 0 to 2·A.S at e 1; with R.Height 400, A.S 1 and e
                // 0.5 it is 201, centred on cy.
                float h=R.Height+(2*A.S-R.Height)*e;
                RectangleF rr=new RectangleF(R.X,cy-h/2,R.Width,h);
                g.DrawImage(img,rr);
                // The white overlay's alpha climbs from 0 to 220 with e, so the picture is nearly
                // white when the squash ends.
                using(SolidBrush b=new SolidBrush(Color.FromArgb((int)(220*e),255,255,255))) g.FillRectangle(b,rr);
            }
            else if (T<0.38f)
            {
                float e=EaseIn((T-0.20f)/0.18f);
                // Width shrinks from the full R.Width to 3·A.S; the translucent band behind the
                // line is 8·A.S tall and the white core is 2.4·A.S.
                float w=R.Width+(3*A.S-R.Width)*e;
                using(SolidBrush b=new SolidBrush(Color.FromArgb(90,180,220,255))) g.FillRectangle(b,cx-w/2,cy-4*A.S,w,8*A.S);
                using(SolidBrush b=new SolidBrush(Color.White)) g.FillRectangle(b,cx-w/2,cy-1.2f*A.S,w,2.4f*A.S);
            }
            else
            {
                float p=Clamp01((T-0.38f)/0.27f);
                // p reaches 1 at T 0.65; the radius falls from 5·A.S to 2·A.S while the halo,
                // three times the radius, and the core fade to zero alpha.
                float r=5*A.S*(1f-p*0.6f);
                using(SolidBrush b=new SolidBrush(Color.FromArgb((int)(120*(1-p)),180,220,255))) g.FillEllipse(b,cx-r*3,cy-r*3,r*6,r*6);
                using(SolidBrush b=new SolidBrush(Color.FromArgb((int)(255*(1-p)),255,255,255))) g.FillEllipse(b,cx-r,cy-r,r*2,r*2);
            }
        }
        public override void Dispose() { img.Dispose(); }
    }

    class BurnFx : Fx
    {
        Bitmap img; RectangleF R;
        /// <summary>
        /// The burn itself finishes at T 1.35, so between then and Dur 1.7 this Draw paints
        /// nothing.
        /// </summary>
        public BurnFx(SnowApp a, Bitmap image, Rectangle r) { A=a; img=image; R=r; Dur=1.7f; A.InitFireBrushes(); }
        public override void Draw(Graphics g, float dt)
        {
            float p=Clamp01(T/1.35f);
            // Quadratic ease-in-out: p 0.25 gives 0.125, p 0.5 gives 0.5 and p 0.75 gives 0.875.
            float e=p<0.5f?2*p*p:1-(float)Math.Pow(-2*p+2,2)/2;
            // The cut line rises from R.Bottom to 30·A.S above R.Y, so at e 1 both the visH test
            // and the flame test below fail.
            float cut=R.Bottom-(R.Height+30*A.S)*e;
            float visH=cut-R.Y;
            if (visH>1)
            {
                // Source height is scaled to the bitmap so the image is cropped from below rather
                // than squeezed: visH 150 of R.Height 300 with a 600-pixel-tall bitmap gives srcH
                // 300.
                float srcH=visH/R.Height*img.Height;
                g.DrawImage(img,new RectangleF(R.X,R.Y,R.Width,visH),new RectangleF(0,0,img.Width,srcH),GraphicsUnit.Pixel);
                // A scorch gradient, clear at the top and dark at the cut, covers up to 16·A.S
                // above the cut, clamped to R.Y. Its brush rectangle is padded by one unit on each
                // side so the gradient's tiling does not leave a stray line at the band edges.
                float ab=Math.Max(R.Y,cut-16*A.S);
                if (cut-ab>1)
                    using(LinearGradientBrush lb=new LinearGradientBrush(new RectangleF(R.X,ab-1,R.Width,cut-ab+2),Color.FromArgb(0,40,20,10),Color.FromArgb(230,40,20,10),90f))
                        g.FillRectangle(lb,R.X,ab,R.Width,cut-ab);
            }
            if (cut>R.Y-30*A.S && p<1f)
            {
                float t=T;
                using(GraphicsPath o=new GraphicsPath(FillMode.Winding))
                using(GraphicsPath m=new GraphicsPath(FillMode.Winding))
                using(GraphicsPath ins=new GraphicsPath(FillMode.Winding))
                {
                    float tw=12*A.S;
                    int idx=0;
                    // One tongue every tw, starting half a spacing in; each is 1.6·tw wide, so
                    // neighbours overlap into one continuous front.
                    for(float x=R.X+tw/2;x<R.Right;x+=tw)
                    {
                        // ph stays between 0.2 and 1.0, so tongue length ranges from 4.8·A.S to
                        // 24·A.S; idx shifts the phase so neighbouring tongues flicker out of
                        // step.
                        float ph=0.6f+0.25f*(float)Math.Sin(t*9+idx*1.7f)+0.15f*(float)Math.Sin(t*15+idx*2.9f);
                        float len=24*A.S*ph;
                        float hw=tw*1.6f;
                        float lean=(float)Math.Sin(t*4+idx)*hw*0.3f;
                        float by=cut+3*A.S;
                        // Every tongue goes into three paths at decreasing size. Filling them
                        // outer, middle, inner puts the bright cores over the darker rim, and
                        // Winding fill keeps overlapping tongues solid.
                        AddTongue(o,x,by,hw,len,lean);
                        AddTongue(m,x,by,hw*0.68f,len*0.7f,lean*0.75f);
                        AddTongue(ins,x,by,hw*0.38f,len*0.42f,lean*0.5f);
                        idx++;
                    }
                    using(SolidBrush bO=new SolidBrush(Color.FromArgb(210,240,70,20))) g.FillPath(bO,o);
                    using(SolidBrush bM=new SolidBrush(Color.FromArgb(230,255,150,30))) g.FillPath(bM,m);
                    using(SolidBrush bI=new SolidBrush(Color.FromArgb(240,255,235,140))) g.FillPath(bI,ins);
                }
                // Six feuer particles are spawned per frame along the cut, rising at 60 to 200
                // times A.S and drifting sideways within ±30·A.S, so their number grows with frame
                // rate.
                for (int i=0;i<6;i++)
                    A.SpawnThemeP("feuer",R.X+(float)A.rnd.NextDouble()*R.Width,cut,(float)(A.rnd.NextDouble()-0.5)*60*A.S,-A.S*(float)(60+A.rnd.NextDouble()*140),(float)(0.6+A.rnd.NextDouble()*0.8));
            }
        }
        public override void Dispose() { img.Dispose(); }
    }

    class TraceFx : Fx
    {
        RectangleF R; PointF[] right,left; float half; Color c;
        public TraceFx(SnowApp a, Rectangle r, bool fast) { A=a; R=r; Dur=fast?0.6f:0.95f; c=A.ThemeColor(A.ActiveTheme);
            // Two mirrored polylines run from top centre around the right and left sides to bottom
            // centre. half is the length of one and equals the other, so heads moving at the same
            // rate meet at bottom centre.
            float cx=R.X+R.Width/2;
            right=new PointF[]{new PointF(cx,R.Y),new PointF(R.Right,R.Y),new PointF(R.Right,R.Bottom),new PointF(cx,R.Bottom)};
            left =new PointF[]{new PointF(cx,R.Y),new PointF(R.X,R.Y),new PointF(R.X,R.Bottom),new PointF(cx,R.Bottom)};
            half=PathLen(right); }
        public override void Draw(Graphics g, float dt)
        {
            // The first 55% of Dur draws the growing trace and the rest fades the full frame; Dur
            // 0.95 gives growDur 0.5225.
            float growDur=Dur*0.55f;
            float p=EaseOut(T/growDur);
            using(Pen glow=new Pen(Color.FromArgb(110,c),7*A.S), core=new Pen(Color.FromArgb(240,255,255,255),2*A.S))
            {
                glow.LineJoin=core.LineJoin=LineJoin.Round;
                if (T<growDur)
                {
                    PointF head,head2;
                    // PartialPath yields the points covered within half·p along a polyline plus
                    // its current tip; DrawLines needs at least two points, hence the length
                    // checks.
                    PointF[] a=PartialPath(right,half*p,out head);
                    PointF[] b=PartialPath(left,half*p,out head2);
                    if (a.Length>1) { g.DrawLines(glow,a); g.DrawLines(core,a); }
                    if (b.Length>1) { g.DrawLines(glow,b); g.DrawLines(core,b); }
                    using(SolidBrush bp=new SolidBrush(Color.FromArgb(200,c)))
                    {
                        g.FillEllipse(bp,head.X-6*A.S,head.Y-6*A.S,12*A.S,12*A.S);
                        g.FillEllipse(bp,head2.X-6*A.S,head2.Y-6*A.S,12*A.S,12*A.S);
                    }
                    // One star per head per frame, drifting up to ±40·A.S on each axis.
                    A.SpawnStar(head.X,head.Y,(float)(A.rnd.NextDouble()-0.5)*80*A.S,(float)(A.rnd.NextDouble()-0.5)*80*A.S,0.5f,c,A.S*2.2f);
                    A.SpawnStar(head2.X,head2.Y,(float)(A.rnd.NextDouble()-0.5)*80*A.S,(float)(A.rnd.NextDouble()-0.5)*80*A.S,0.5f,c,A.S*2.2f);
                }
                else
                {
                    // k runs from 0 to 1 over the remaining time; the glow widens from 7·A.S to
                    // 17·A.S while both pens fade out.
                    float k=Clamp01((T-growDur)/(Dur-growDur));
                    glow.Color=Color.FromArgb((int)(150*(1-k)),c);
                    core.Color=Color.FromArgb((int)(240*(1-k)),255,255,255);
                    glow.Width=7*A.S+10*A.S*k;
                    g.DrawRectangle(glow,R.X,R.Y,R.Width,R.Height);
                    g.DrawRectangle(core,R.X,R.Y,R.Width,R.Height);
                    // Corner bursts fire on every frame while k is below 0.1, four stars per
                    // corner each time, so the total depends on frame rate.
                    if (k<0.1f)
                    {
                        PointF[] corners={new PointF(R.X,R.Y),new PointF(R.Right,R.Y),new PointF(R.X,R.Bottom),new PointF(R.Right,R.Bottom)};
                        foreach(var pos in corners)
                            for (int i=0;i<4;i++)
                            {
                                double an=A.rnd.NextDouble()*Math.PI*2;
                                float sp=A.S*(float)(50+A.rnd.NextDouble()*120);
                                A.SpawnStar(pos.X,pos.Y,(float)Math.Cos(an)*sp,(float)Math.Sin(an)*sp,0.6f,Color.White,A.S*3);
                            }
                    }
                }
            }
        }
    }

    class PortalFx : Fx
    {
        RectangleF R; Color c; bool spawned;
        public PortalFx(SnowApp a, Rectangle r) { A=a; R=r; Dur=0.85f; c=A.ThemeColor(A.ActiveTheme); }
        public override void Draw(Graphics g, float dt)
        {
            float cx=R.X+R.Width/2, cy=R.Y+R.Height/2;
            // Spawning happens once, on the first Draw: 50 points on an ellipse 0.8 times width
            // and height out from centre, each moving toward the centre at 1.5 times its offset,
            // with Grav 0 and Drag 1 set on the particle just added.
            if (!spawned)
            {
                spawned=true;
                string tid=A.ActiveTheme;
                for (int i=0;i<50;i++)
                {
                    double an=A.rnd.NextDouble()*Math.PI*2;
                    float x=cx+(float)Math.Cos(an)*R.Width*0.8f,y=cy+(float)Math.Sin(an)*R.Height*0.8f;
                    A.SpawnThemeP(tid,x,y,(cx-x)*1.5f,(cy-y)*1.5f,0.6f);
                    A.fxParts[A.fxParts.Count-1].Grav=0;A.fxParts[A.fxParts.Count-1].Drag=1;
                }
            }
            for (int ring=0;ring<2;ring++)
            {
                // Ring 1 starts 0.1 after ring 0; each grows over 0.5 to a half-width of
                // 0.6·R.Width, so it ends wider than the rectangle.
                float e=EaseOut((T-ring*0.1f)/0.5f);
                if (e<=0) continue;
                float w=R.Width*0.6f*e,h2=R.Height*0.6f*e;
                // Alpha holds at 220 for 0.3 after a ring starts, then fades over 0.45; ring 0 at
                // T 0.525 gives 0.225/0.45 = 0.5 and alpha 110.
                int al=(int)(220*(1-Clamp01((T-ring*0.1f-0.3f)/0.45f)));
                if (al<=0) continue;
                using(Pen glow=new Pen(Color.FromArgb(al/2,c),10*A.S), core=new Pen(Color.FromArgb(al,255,255,255),2.2f*A.S))
                { g.DrawEllipse(glow,cx-w,cy-h2,w*2,h2*2); g.DrawEllipse(core,cx-w,cy-h2,w*2,h2*2); }
            }
            // The theme tint fades from alpha 70 at T 0.35 to 0 at T 0.85, the end of Dur.
            float p=Clamp01((T-0.35f)/0.50f);
            if (T>0.35f)
                using(SolidBrush bf=new SolidBrush(Color.FromArgb((int)(70*(1-p)),c))) g.FillRectangle(bf,R);
        }
    }

    class FlashFrameFx : Fx
    {
        RectangleF R; Color c;
        public FlashFrameFx(SnowApp a, Rectangle r, float dur) { A=a;R=r;Dur=dur;c=A.ThemeColor(A.ActiveTheme);}
        public override void Draw(Graphics g, float dt)
        {
            float p=Clamp01(T/Dur);
            // Over Dur the glow fades from alpha 140 while widening from 6·A.S to 18·A.S; the
            // white core keeps its width and fades from 230.
            using(Pen glow=new Pen(Color.FromArgb((int)(140*(1-p)),c),6*A.S+12*A.S*p)) g.DrawRectangle(glow,R.X,R.Y,R.Width,R.Height);
            using(Pen core=new Pen(Color.FromArgb((int)(230*(1-p)),255,255,255),2*A.S)) g.DrawRectangle(core,R.X,R.Y,R.Width,R.Height);
        }
    }

    class ShockwaveFx : Fx
    {
        RectangleF R; Color c;
        public ShockwaveFx(SnowApp a, Rectangle r) { A=a;R=r;Dur=1.0f;c=A.ThemeColor(A.ActiveTheme);}
        public override void Draw(Graphics g, float dt)
        {
            float cx=R.X+R.Width/2,cy=R.Y+R.Height/2;
            // Three rings start 0.12 apart and each lasts 0.75, so the last ends at T 0.99, inside
            // Dur 1.0.
            for (int ring=0;ring<3;ring++)
            {
                float t=(T-ring*0.12f)/0.75f;
                if (t<=0||t>=1) continue;
                float e=EaseOut(t);
                // The size factor eases from 0.25 to 1.35 of the half-size, so rings start inside
                // the rectangle and end beyond it.
                float s=0.25f+1.1f*e;
                float w=R.Width/2*s,h=R.Height/2*s;
                int al=(int)(200*(1-t));
                // Glow widths are 14, 11 and 8 times A.S for rings 0 to 2, thinning to 40% by the
                // end of each ring.
                using(Pen glow=new Pen(Color.FromArgb(al/2,c),(14-ring*3)*A.S*(1-t*0.6f)))
                    g.DrawEllipse(glow,cx-w,cy-h,w*2,h*2);
                using(Pen core=new Pen(Color.FromArgb(al,255,255,255),2*A.S))
                    g.DrawEllipse(core,cx-w,cy-h,w*2,h*2);
            }
            if (T<0.35f)
            {
                float p=T/0.35f;
                using(Pen flash=new Pen(Color.FromArgb((int)(220*(1-p)),255,255,255),3*A.S))
                    g.DrawRectangle(flash,R.X,R.Y,R.Width,R.Height);
            }
        }
    }

    class CollapseFx : Fx
    {
        RectangleF R; Color c; bool popped;
        public CollapseFx(SnowApp a, Rectangle r) { A=a; R=r; Dur=0.75f; c=A.ThemeColor(A.ActiveTheme);}
        public override void Draw(Graphics g, float dt)
        {
            float cx=R.X+R.Width/2,cy=R.Y+R.Height/2;
            // The collapse uses 0.45 of Dur 0.75: the frame spins up to 120 degrees while eased
            // shrinking brings it to zero size.
            float p=Clamp01(T/0.45f);
            if (p<1)
            {
                float k=EaseIn(p);
                float s=1-k;
                // The origin moves to the centre so rotation and scaling pivot there.
                // ResetTransform sets the identity, not an earlier transform, so this branch
                // expects g to arrive untransformed.
                g.TranslateTransform(cx,cy);
                g.RotateTransform(120*k);
                using(Pen pn=new Pen(Color.FromArgb(150,c),6*A.S))
                    g.DrawRectangle(pn,-R.Width/2*s,-R.Height/2*s,R.Width*s,R.Height*s);
                using(Pen pn=new Pen(Color.FromArgb(230,255,255,255),2*A.S))
                    g.DrawRectangle(pn,-R.Width/2*s,-R.Height/2*s,R.Width*s,R.Height*s);
                using(SolidBrush bf=new SolidBrush(Color.FromArgb((int)(50*(1-k)),c)))
                    g.FillRectangle(bf,-R.Width/2*s,-R.Height/2*s,R.Width*s,R.Height*s);
                g.ResetTransform();
            }
            else if (!popped)
            {
                // Fires once, on the first frame after the collapse ends: 45 theme particles leave
                // the centre at speeds of 80 to 380 times A.S.
                popped=true;
                string tid=A.ActiveTheme;
                for (int i=0;i<45;i++)
                {
                    double an=A.rnd.NextDouble()*Math.PI*2;
                    float sp=A.S*(float)(80+A.rnd.NextDouble()*300);
                    A.SpawnThemeP(tid,cx,cy,(float)Math.Cos(an)*sp,(float)Math.Sin(an)*sp,(float)(0.6+A.rnd.NextDouble()*0.6));
                }
            }
            // The bloom starts at T 0.4, overlapping the last 0.05 of the collapse; its radius
            // grows from 12·A.S to 60·A.S as it fades from alpha 150.
            if (T>0.4f)
            {
                float f=Clamp01((T-0.4f)/0.35f);
                float r=30*A.S*(0.4f+f*1.6f);
                using(SolidBrush bl=new SolidBrush(Color.FromArgb((int)(150*(1-f)),255,255,255)))
                    g.FillEllipse(bl,cx-r,cy-r,r*2,r*2);
            }
        }
    }

    class ImplodeFx : Fx
    {
        RectangleF R; Color c; bool spawned,flashed;
        public ImplodeFx(SnowApp a, Rectangle r) { A=a; R=r; Dur=0.8f; c=A.ThemeColor(A.ActiveTheme);}
        public override void Draw(Graphics g, float dt)
        {
            float cx=R.X+R.Width/2,cy=R.Y+R.Height/2;
            // On the first Draw, 80 theme particles are placed at random inside R and aimed at the
            // centre at 1.9 times their offset, with Grav 0 and Drag 1 set on each right after
            // spawning.
            if (!spawned)
            {
                spawned=true;
                string tid=A.ActiveTheme;
                for (int i=0;i<80;i++)
                {
                    float x=R.X+(float)A.rnd.NextDouble()*R.Width,y=R.Y+(float)A.rnd.NextDouble()*R.Height;
                    A.SpawnThemeP(tid,x,y,(cx-x)*1.9f,(cy-y)*1.9f,0.5f);
                    A.fxParts[A.fxParts.Count-1].Grav=0;A.fxParts[A.fxParts.Count-1].Drag=1;
                }
            }
            // Until T 0.45 only a fading tint covers R. After that, one burst of 24 white stars
            // fires, and a disc grows from 12·A.S to 52·A.S with a ring at 1.6 times its radius,
            // both fading out by Dur 0.8.
            if (T<0.45f)
            {
                float p=T/0.45f;
                using(SolidBrush bs=new SolidBrush(Color.FromArgb((int)(60*(1-p)),c))) g.FillRectangle(bs,R);
            }
            else
            {
                if (!flashed)
                {
                    flashed=true;
                    for (int i=0;i<24;i++)
                    {
                        double an=A.rnd.NextDouble()*Math.PI*2;
                        float sp=A.S*(float)(100+A.rnd.NextDouble()*200);
                        A.SpawnStar(cx,cy,(float)Math.Cos(an)*sp,(float)Math.Sin(an)*sp,0.5f,Color.White,A.S*3);
                    }
                }
                float p=Clamp01((T-0.45f)/0.35f);
                float r=12*A.S+40*A.S*p;
                using(SolidBrush bl=new SolidBrush(Color.FromArgb((int)(200*(1-p)),255,255,255))) g.FillEllipse(bl,cx-r,cy-r,r*2,r*2);
                using(Pen pn=new Pen(Color.FromArgb((int)(200*(1-p)),c),3*A.S)) g.DrawEllipse(pn,cx-r*1.6f,cy-r*1.6f,r*3.2f,r*3.2f);
            }
        }
    }
}
