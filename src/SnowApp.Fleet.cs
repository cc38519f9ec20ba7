/*
 * Builds small pixel-art sprites at the scale factor S and runs the per-frame fleet animation.
 * FleetFrame first advances every kind of actor, then clears the shared surface, redraws
 * everything from back to front and presents it. Capital ships move through numbered states: 1
 * jumping in, 0 cruising, 2 jumping out, 3 exploding, 4 tumbling, 5 broken into wrecks, 6 pulled
 * into the hole. The ships list is kept sorted by Scale, so the draw order follows it. The targets
 * list is rebuilt from scratch during each draw pass, so only ships drawn this frame can be hit.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

internal partial class SnowApp {
    // Kuh-Bild: Pixelkunst.
    Bitmap MakeCow() {
        // All coordinates below are in a 34 by 22 design grid multiplied by s, so at S = 2 the
        // bitmap is 68 by 44 pixels.
        float s = S;
        int w = (int)(34 * s), h = (int)(22 * s);
        // A new bitmap starts fully transparent, so only the painted shapes show; the caller owns
        // it and must dispose it.
        Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        using (Graphics g = Graphics.FromImage(bmp))
        using (SolidBrush white = new SolidBrush(Color.FromArgb(245, 245, 240)))
        using (SolidBrush black = new SolidBrush(Color.FromArgb(40, 40, 46)))
        using (SolidBrush pink = new SolidBrush(Color.FromArgb(240, 165, 170)))
        using (Pen leg = new Pen(Color.FromArgb(225, 225, 218), 2.4f * s))
        using (Pen hoof = new Pen(Color.FromArgb(70, 70, 76), 1.2f * s)) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // vier Beine
            foreach (float lx in new float[] { 5f, 9f, 19f, 23f }) {
                // Each leg runs from grid y 13 down to one unit above the bottom edge; legs are
                // drawn before the body so the body hides their tops.
                g.DrawLine(leg, lx * s, 13f * s, lx * s, h - 1f * s);
            }
            // This thin dark stroke near the left end is drawn before the body, so the body
            // overlaps its upper part.
            g.DrawLine(hoof, 2.5f * s, 6f * s, 1f * s, 14f * s);
            // Leib weiss, die schwarzen Flecken auf den Leib beschnitten
            using (GraphicsPath body = RoundRect(2f * s, 4f * s, 25f * s, 11f * s, 4f * s)) {
                g.FillPath(white, body);
                // The spot ellipses reach past the body outline (the first starts at y 2, the body
                // at y 4), so clipping trims them to the hull shape.
                g.SetClip(body);
                g.FillEllipse(black, 7f * s, 2f * s, 9f * s, 7f * s);
                g.FillEllipse(black, 18f * s, 9f * s, 8f * s, 7f * s);
                // The clip must be reset here, or the head ellipses drawn next would be cut off at
                // the body edge.
                g.ResetClip();
            }
            // Kopf rechts
            g.FillEllipse(white, 24f * s, 6f * s, 9f * s, 10f * s);
            g.FillEllipse(pink, 27f * s, 12f * s, 6f * s, 4f * s);
            g.FillEllipse(black, 29f * s, 8f * s, 1.8f * s, 1.8f * s);
            g.FillEllipse(black, 23f * s, 3.5f * s, 4f * s, 3f * s);
            g.FillEllipse(pink, 21f * s, 16f * s, 3f * s, 2f * s);
        }
        // The bitmap is returned undisposed for the caller to keep.
        return bmp;
    }

    // Pixel fighter: delta wing, rounded fuselage, coloured cockpit
    Bitmap MakeFighter(int side) {
        float s = S;
        // The design grid is 26 by 16 units.
        int w = (int)(26 * s), h = (int)(16 * s);
        Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        // Side 0 gets the orange colour; every other side value gets the violet one.
        Color metal = side == 0 ? Color.FromArgb(225, 150, 60) : Color.FromArgb(130, 110, 225);
        using (Graphics g = Graphics.FromImage(bmp)) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Every shape is placed symmetrically about this vertical centre line.
            float my = h / 2f;
            // swept delta wing
            using (SolidBrush wing = new SolidBrush(Color.FromArgb(metal.R * 3 / 4, metal.G * 3 / 4, metal.B * 3 / 4)))
                g.FillPolygon(wing, new PointF[] {
                    new PointF(5f * s, my), new PointF(1f * s, 1f * s),
                    new PointF(11f * s, my),
                    new PointF(1f * s, h - 1f * s)});
            // The wing uses three quarters of each metal channel, for example 225,150,60 becomes
            // 168,112,45. The fuselage gradient runs vertically (90 degrees) from light at the top
            // to dark at the bottom, across a 10-unit band that contains the 7-unit-tall ellipse.
            using (LinearGradientBrush body = new LinearGradientBrush(
                new RectangleF(0, my - 5f * s, w, 10f * s),
                Color.FromArgb(225, 230, 240), Color.FromArgb(105, 112, 128), 90f))
                g.FillEllipse(body, 4f * s, my - 3.5f * s, 21f * s, 7f * s);
            // The cockpit is filled in the side colour and sits toward the right end of the
            // fuselage.
            using (SolidBrush cockpit = new SolidBrush(metal))
                g.FillEllipse(cockpit, 15f * s, my - 2f * s, 6f * s, 3.5f * s);
        }
        return bmp;
    }

    // Shuttle
    Bitmap MakeShuttle() {
        float s = S;
        // The design grid is 30 by 15 units.
        int w = (int)(30 * s), h = (int)(15 * s);
        Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        using (Graphics g = Graphics.FromImage(bmp))
        using (Pen edge = new Pen(Color.FromArgb(50, 55, 68), Math.Max(1f, 0.8f * s))) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            HullRect(g, 2f * s, 2f * s, 26f * s, 9f * s, 4f * s,
                Color.FromArgb(225, 230, 238), Color.FromArgb(125, 132, 148), edge);
            using (SolidBrush window = new SolidBrush(Color.FromArgb(90, 190, 230)))
                g.FillRectangle(window, 19f * s, 4f * s, 6f * s, 3f * s);
            // two stubby landing struts
            using (Pen gear = new Pen(Color.FromArgb(90, 95, 110), 1.5f * s)) {
                // The struts start at the hull bottom, y 11. Their end uses h - 0.5 in pixels
                // rather than in grid units, so they stop just inside the bitmap at any scale.
                g.DrawLine(gear, 8f * s, 11f * s, 6f * s, h - 0.5f);
                g.DrawLine(gear, 22f * s, 11f * s, 24f * s, h - 0.5f);
            }
        }
        return bmp;
    }

    // ---------- Flotte ueber den Bildschirmen ----------

    void FleetFrame(float dt, double t) {
        // InitFleet runs every frame ahead of all updates.
        InitFleet();
        UpdateShips(dt);
        UpdateFighters(dt);
        UpdateShots(dt);
        UpdateShuttles(dt);
        UpdateUfo(dt);
        UpdateCurio(dt);
        UpdatePaint(dt);
        UpdateHeavy(dt);
        UpdateDuel(dt);
        UpdateOddities(dt);
        UpdateHole(dt);
        UpdateLiner(dt);
        UpdateIce(dt);
        UpdateFlameShips(dt);

        // The surface is cleared to transparent each frame, so only what is drawn below covers the
        // desktop.
        Graphics g = surf.G;
        g.Clear(Color.Transparent);

        // Hit targets and occluders are collected afresh during drawing, and drawOrder restarts,
        // so the Order numbers begin at 1 in each frame.
        targets.Clear();
        occluders.Clear();
        drawOrder = 0;

        // Star dots and shuttles are drawn first, so everything drawn afterwards covers them.
        DrawStarDots(g, t);
        DrawShuttles(g, t);

        // ships drawn small to large so the big battleships stay in front
        for (int i = 0; i < ships.Count; i++) DrawShip(g, ships[i], t);
        // Fighters are drawn after all capital ships, so they always appear in front of them.
        for (int i = 0; i < fighters.Count; i++) {
            Fighter f = fighters[i];
            // Column 0 is used for fighters flying right, column 1 for fighters flying left.
            Bitmap b = fighterSpr[f.Side, f.Vx > 0 ? 0 : 1];
            g.DrawImage(b, f.X - b.Width / 2f, f.Y - b.Height / 2f, b.Width, b.Height);
        }
        for (int i = 0; i < shots.Count; i++) {
            LaserShot l = shots[i];
            // Each shot is a streak whose tail is its position 0.022 seconds earlier; at Vx = 1000
            // pixels per second the streak is 22 pixels long.
            g.DrawLine(laserPens[l.Side], l.X, l.Y,
                l.X - l.Vx * 0.022f, l.Y - l.Vy * 0.022f);
        }
        DrawWrecks(g);
        DrawFlameJets(g, t);
        DrawIce(g);
        DrawPaint(g);
        DrawHeavy(g);
        DrawHole(g, t);
        DrawOddities(g, t);
        DrawCurio(g, t);
        DrawDuel(g, t);
        DrawUfo(g, t);
        UpdateAndDrawSparks(g, dt);
        UpdateAndDrawDebris(g, dt);
        if (!fsRect.IsEmpty) {
            Rectangle fr = fsRect;
            // fsRect is in virtual-desktop coordinates and is shifted by the virtual origin into
            // surface coordinates.
            fr.Offset(-virt.X, -virt.Y);
            // SourceCopy makes clearBrush replace the pixels already drawn in this rectangle
            // instead of blending over them. SourceOver is restored so that later drawing blends
            // normally; DrawWinFx and the build hint still draw over the rectangle.
            g.CompositingMode = CompositingMode.SourceCopy;
            g.FillRectangle(clearBrush, fr);
            g.CompositingMode = CompositingMode.SourceOver;
        }
        DrawWinFx(g, dt);

        // im Baumodus die Hinweiszeile zeigen
        if (building)
            DrawSimpleBuildUi(g,
                "Verstärkung rufen:  Klick = Schiff springt aus dem Hyperraum  ·  Esc = fertig",
                Color.FromArgb(215, 20, 30, 60));

        // Present comes last, after every layer has been drawn.
        Present();
    }

    // Faint pale half-transparent little lights in the sky, each twinkling at its own rate.
    void DrawStarDots(Graphics g, double t) {
        // The target count scales with surface area at 50 dots per 1920 by 1080; a 3840 by 1080
        // surface gives 100. The list only grows and is never trimmed.
        int count = (int)(50.0 * (surf.W * (double)surf.H) / (1920.0 * 1080.0));
        while (starDots.Count < count) {
            StarDot d = new StarDot();
            d.X = (float)rnd.NextDouble() * surf.W;
            d.Y = (float)rnd.NextDouble() * surf.H;
            d.Phase = (float)(rnd.NextDouble() * 6.28);
            // The radius ranges from 0.7 to 1.7 times S.
            d.R = S * (float)(0.7 + rnd.NextDouble() * 1.0);
            starDots.Add(d);
        }
        // unter Fenstern aussparen
        for (int i = 0; i < starDots.Count; i++) {
            StarDot d = starDots[i];
            // Dots under a window are skipped for this frame but stay in the list.
            if (InsideAnyWindow(d.X, d.Y)) continue;
            // The alpha swings between 50 and 250, which stays inside the valid 0 to 255 range.
            double tw = 150 + 100 * Math.Sin(t * 2.0 + d.Phase);
            // starBrush is shared, and its colour is overwritten before every fill.
            starBrush.Color = Color.FromArgb((int)tw, 255, 255, 255);
            g.FillEllipse(starBrush, d.X - d.R, d.Y - d.R, d.R * 2, d.R * 2);
        }
    }

    // Two ships approach each other from both sides, collide in the middle
    // and tumble down.

    void StartCrash() {
        // The crash point lies in the middle half of the screen width, at a height of 100 to 210
        // times S.
        float cx = surf.W * (float)(0.25 + rnd.NextDouble() * 0.5);
        float cy = S * (float)(100 + rnd.NextDouble() * 110);
        // Both ships start 620 times S on either side of the crash point. SpawnShip adds them to
        // ships; the list is sorted again once their scale is set.
        Capital a = SpawnShip((cx - 620 * S), cy, -1);
        Capital b = SpawnShip(cx + 620 * S, cy, -1);
        a.Side = 0;
        b.Side = 1;
        // The scale and speed chosen at random by SpawnShip are overwritten, so both ships are the
        // same size and close at 340 times S per second.
        a.Scale = b.Scale = 0.75f;
        ships.Sort(delegate (Capital x, Capital y) { return x.Scale.CompareTo(y.Scale); });
        // they fly toward each other
        a.Vx = 170 * S;
        b.Vx = -170 * S;
        // they are seeking the collision, not the usual lifetime
        a.Life = b.Life = 999;
        // The mutual Partner links are what the collision test in UpdateShips reads.
        a.Partner = b;
        b.Partner = a;
        // no liner designs in a crash
        if (a.V == 19 || a.V == 20) a.V = 1;
        if (b.V == 19 || b.V == 20) b.V = 2;
    }

    // ---------- Capital ships ----------

    Capital SpawnShip(float x, float y, int design = -1) {
        Capital c = new Capital();
        // A negative design value asks NextShipDesign for one.
        c.V = design >= 0 ? design : NextShipDesign();
        // The sprite must exist before UpdateShips and DrawShip index shipSpr with c.V.
        EnsureShipSprite(c.V);
        c.Side = rnd.Next(2);
        // Scale ranges from 0.45 to 1.0.
        c.Scale = (float)(0.45 + rnd.NextDouble() * 0.55);
        c.X = x;
        c.Y = y;
        // Speed grows with scale, from 33.3 times S at scale 0.45 to 52 times S at scale 1.0, in
        // the direction of Dir.
        c.Vx = c.Dir * S * (float)(18 + c.Scale * 34);
        c.State = 1;
        // Cruising life is 25 to 60 seconds.
        c.Life = (float)(25 + rnd.NextDouble() * 35);
        c.FireCd = (float)(1.0 + rnd.NextDouble() * 3.0);
        ships.Add(c);
        // Sorting by ascending Scale makes FleetFrame draw small ships first, so large ones end up
        // in front.
        ships.Sort(delegate (Capital a, Capital b) { return a.Scale.CompareTo(b.Scale); });
        return c;
    }

    void UpdateShips(float dt) {
        for (int i = 0; i < ships.Count; i++) {
            Capital c = ships[i];
            // The DoomT countdown only runs while a ship is cruising; when it expires, DestroyShip
            // starts the explosion.
            if (c.DoomT > 0f && c.State == 0) {
                c.DoomT -= dt;
                if (c.DoomT <= 0f) DestroyShip(c);
            }
        }
        // now and then a military patrol flies through
        patrolTimer -= dt;
        // A patrol only spawns while fewer than 8 ships are present; the next one follows after 70
        // to 140 seconds.
        if (patrolTimer <= 0 && ships.Count < 8) {
            SpawnMilitary(rnd.Next(2), S * (float)(90 + rnd.NextDouble() * 130), 2, 120 * S);
            patrolTimer = (float)(70 + rnd.NextDouble() * 70);
        }

        // a convoy every half hour
        convoyTimer -= dt;
        if (convoyTimer <= 0) {
            StartConvoy();
            // A convoy starts every 1800 seconds, and unlike patrols and crashes this does not
            // depend on the ship count.
            convoyTimer = 1800;
        }

        // Now and then two ships collide
        crashTimer -= dt;
        // A crash adds two ships, so it only starts while fewer than 7 are present; the next one
        // follows after 150 to 300 seconds.
        if (crashTimer <= 0 && ships.Count < 7) {
            StartCrash();
            crashTimer = (float)(150 + rnd.NextDouble() * 150);
        }

        UpdateWrecks(dt);

        shipTimer -= dt;
        // Ordinary spawns are capped by ShipCounts for the current intensity. They appear at 10 to
        // 90 percent of the width, and the next one follows after 1.5 to 5.5 seconds.
        if (shipTimer <= 0 && ships.Count < ShipCounts[intensity]) {
            SpawnShip((float)(0.1 + rnd.NextDouble() * 0.8) * surf.W,
                S * (float)(70 + rnd.NextDouble() * 150), -1);
            shipTimer = (float)(1.5 + rnd.NextDouble() * 4.0);
        }

        // The loop runs backwards so that RemoveAt does not skip the next ship.
        for (int i = ships.Count - 1; i >= 0; i--) {
            Capital c = ships[i];
            // T counts the time spent in the current state and is reset at every state change.
            c.T += dt;
            float width = shipSpr[c.V, 0].Width * c.Scale;
            if (c.State == 1) {                       // jumping in
                // The ship does not move while jumping in; after 0.45 seconds it starts cruising
                // and a flash is shown.
                if (c.T > 0.45f) { c.State = 0; c.T = 0; ShipFlash(c, width); }
                continue;
            }
            if (c.State == 2) {                       // jumping out
                // Speed grows as 3600 times S times T, so the ship covers about 364 times S pixels
                // in the 0.45-second jump-out.
                c.X += c.Dir * S * 1800 * dt * c.T * 2.0f;
                if (c.T > 0.45f) { ShipFlash(c, width * 0.3f); ships.RemoveAt(i); }
                continue;
            }
            // BreakShip sets state 5, and the ship is dropped on the next update while its wreck
            // halves carry on.
            if (c.State == 5) { ships.RemoveAt(i); continue; }
            if (c.State == 6) {     // drawn into the black hole, spinning
                if (hole == null) { ships.RemoveAt(i); continue; }
                float dx = hole.X - c.X, dy = hole.Y - c.Y;
                // The distance is clamped to at least 1, which prevents a division by zero at the
                // hole's centre.
                float dist = Math.Max(1f, (float)Math.Sqrt(dx * dx + dy * dy));
                float pull = S * (110 + c.T * 300);
                // The sideways term at 0.55 times the pull makes the ship spiral in rather than
                // fall straight. The pull grows by 300 times S each second.
                c.X += (dx / dist * pull - dy / dist * pull * 0.55f) * dt;
                c.Y += (dy / dist * pull + dx / dist * pull * 0.55f) * dt;
                c.Rot += 260 * dt;
                // The scale shrinks to 42 percent of its value each second, independent of frame
                // rate.
                c.Scale *= (float)Math.Pow(0.42, dt);
                if (dist < 24 * S) { ShipFlash(c, 80 * S); ships.RemoveAt(i); }
                continue;
            }
            if (c.State == 4) {                       // derelict spinning out of control
                // A tumbling ship falls with a gravity of 620 times S pixels per second squared,
                // trailing about 30 small blasts per second.
                c.Vy += 620 * S * dt;
                c.X += c.Vx * dt;
                c.Y += c.Vy * dt;
                c.Rot += c.VRot * dt;
                if (rnd.NextDouble() < dt * 30) Blast(c.X + (float)(rnd.NextDouble() - .5) * width * 0.7f, c.Y, 6);
                // On reaching the bottom it sets off four large blasts and is removed.
                if (c.Y > surf.H - 10 * S) {
                    for (int k = 0; k < 4; k++)
                        Blast(c.X + (float)(rnd.NextDouble() - .5) * width, surf.H - 8 * S, 70);
                    ships.RemoveAt(i);
                }
                continue;
            }
            if (c.State == 3) {                       // this ship is exploding
                // An exploding ship sets off about 16 blasts per second, then bursts for good
                // after one second.
                if (rnd.NextDouble() < dt * 16)
                    Blast(c.X + (float)(rnd.NextDouble() - .5) * width,
                        c.Y + (float)(rnd.NextDouble() - .5) * 40 * S * c.Scale, 12);
                if (c.T > 1.0f) {
                    for (int k = 0; k < 5; k++)
                        Blast(c.X + (float)(rnd.NextDouble() - .5) * width, c.Y, 45);
                    ships.RemoveAt(i);
                }
                continue;
            }
            // Age only advances while cruising, so the jump-in time does not count against Life.
            c.Age += dt;
            if (c.V == 47) {    // design 47 turns around now and then
                c.TurnCd -= dt;
                // The tiny positive TurnP marks a turn as under way.
                if (c.TurnP <= 0 && c.TurnCd <= 0) { c.TurnP = 0.001f; c.TurnV = c.Vx; }
                if (c.TurnP > 0) {
                    float before = c.TurnP;
                    c.TurnP += dt / 1.6f;
                    // TurnP rises from 0 to 1 over 1.6 seconds, and Vx follows TurnV times cos(pi
                    // times p): full speed at the start, zero at 0.5, fully reversed at 1.
                    c.Vx = c.TurnV * (float)Math.Cos(Math.PI * Math.Min(1f, c.TurnP));
                    // halfway through the turn it faces the other way
                    if (before < 0.5f && c.TurnP >= 0.5f) c.Side = c.Side == 0 ? 1 : 0;
                    // After a turn ends, the next one waits 8 to 16 seconds.
                    if (c.TurnP >= 1f) { c.TurnP = 0; c.TurnCd = (float)(8 + rnd.NextDouble() * 8); }
                }
            }
            c.X += c.Vx * dt;
            // Partners collide once their centres are closer than 0.42 times the sum of their
            // widths; two 400-pixel ships collide at 336 pixels apart.
            if (c.Partner != null && c.Partner.State == 0 && Math.Abs(c.X - c.Partner.X) <
                (width + shipSpr[c.Partner.V, 0].Width * c.Partner.Scale) * 0.42f) {
                // Metall trifft Metall: beide geraten ins Trudeln
                Capital other = c.Partner;
                for (int k = 0; k < 5; k++)
                    Blast((c.X + other.X) / 2f + (float)(rnd.NextDouble() - .5) * 40 * S,
                        c.Y + (float)(rnd.NextDouble() - .5) * 30 * S, 55);
                // Both ships switch to state 4 together, so the partner's own check never fires a
                // second collision.
                c.State = 4; other.State = 4;
                c.T = 0; other.T = 0;
                // Each ship bounces back against its Dir, gets an upward kick, and spins at a rate
                // in degrees per second.
                c.Vx = -c.Dir * 55 * S; other.Vx = -other.Dir * 55 * S;
                c.Vy = -70 * S; other.Vy = -40 * S;
                c.VRot = c.Dir * 34; other.VRot = other.Dir * 26;
                continue;
            }
            // Designs 21, LinerDesign and FireDesign, and design 19 with Life 999, only leave past
            // the edge they are heading for; all others are removed past either edge.
            if (c.Age > c.Life) { c.State = 2; c.T = 0; }
            else if (c.V == 21 || c.V == LinerDesign || c.V == FireDesign || (c.V == 19 && c.Life == 999)
                    ? (c.Dir > 0 ? c.X > surf.W + width : c.X < -width)
                    : (c.X < -width || c.X > surf.W + width)) {
                ships.RemoveAt(i);
                continue;
            }
            c.FireCd -= dt;
            if (c.FireCd <= 0) {
                // The next shot comes after 0.8 to 3.3 seconds.
                c.FireCd = (float)(0.8 + rnd.NextDouble() * 2.5);
                // raiders fire faster and harder
                if (c.V == 21) { c.FireCd *= 0.45f; FireAt(c.X, c.Y, 2, 1300 * S, c); continue; }
                // liners never fire
                if (c.V == 20 || c.V == 19 || c.V == LinerDesign || c.V == FireDesign) continue;
                FireAt(c.X, c.Y, c.Side, 1000 * S, c);
            }
        }
    }

    void BreakShip(Capital c) {
        // The sprite is picked by direction, the same way DrawShip picks it.
        Bitmap b = shipSpr[c.V, c.Dir > 0 ? 0 : 1];
        float width = b.Width * c.Scale;
        for (int k = 0; k < 6; k++)
            Blast(c.X + (float)(rnd.NextDouble() - .5) * width * 0.4f,
                c.Y + (float)(rnd.NextDouble() - .5) * 30 * S, 55);
        // The sprite is cut into left and right halves; with an odd width the right half gets the
        // extra pixel, so a width of 201 splits into 100 and 101.
        int half = b.Width / 2;
        for (int half2 = 0; half2 < 2; half2++) {
            Wreck w = new Wreck();
            // Each half is a new bitmap owned by its wreck and disposed in UpdateWrecks.
            w.B = b.Clone(new Rectangle(half2 * half, 0,
                half2 == 0 ? half : b.Width - half, b.Height),
                PixelFormat.Format32bppPArgb);
            int dir = half2 == 0 ? -1 : 1;
            // Each half starts a quarter of the scaled width from the centre and flies outward,
            // rising and spinning away from the middle.
            w.X = c.X + dir * width / 4f;
            w.Y = c.Y;
            w.Scale = c.Scale;
            w.Vx = dir * S * (float)(70 + rnd.NextDouble() * 70);
            w.Vy = -S * (float)(60 + rnd.NextDouble() * 60);
            w.VRot = dir * (float)(45 + rnd.NextDouble() * 50);
            wrecks.Add(w);
        }
        // State 5 makes DrawShip skip the hull and UpdateShips remove it.
        c.State = 5;
        c.T = 0;
    }

    void UpdateWrecks(float dt) {
        for (int i = wrecks.Count - 1; i >= 0; i--) {
            Wreck w = wrecks[i];
            // Each wreck carries its own gravity in Grav.
            w.Vy += w.Grav * S * dt;
            w.X += w.Vx * dt;
            w.Y += w.Vy * dt;
            w.Rot += w.VRot * dt;
            // Wrecks that are not Quiet leave a trail of about 22 small blasts per second.
            if (!w.Quiet && rnd.NextDouble() < dt * 22)
                Blast(w.X + (float)(rnd.NextDouble() - .5) * 40 * S, w.Y, 6);
            if (w.Y > surf.H - 10 * S) {
                if (!w.Quiet) for (int k = 0; k < 2; k++)
                    Blast(w.X + (float)(rnd.NextDouble() - .5) * 60 * S, surf.H - 8 * S, 60);
                // The cloned half bitmap is disposed before its wreck is dropped.
                w.B.Dispose();
                wrecks.RemoveAt(i);
            }
        }
    }

    void DrawWrecks(Graphics g) {
        for (int i = 0; i < wrecks.Count; i++) {
            Wreck w = wrecks[i];
            float width = w.B.Width * w.Scale, height = w.B.Height * w.Scale;
            // The image is rotated about the wreck's centre. ResetTransform then clears the whole
            // transform on g, so the next wreck starts from scratch.
            g.TranslateTransform(w.X, w.Y);
            g.RotateTransform(w.Rot);
            g.DrawImage(w.B, -width / 2f, -height / 2f, width, height);
            g.ResetTransform();
        }
    }

    void ShipFlash(Capital c, float w) {
        Puff p = new Puff();
        // The flash radius is 8 percent of the given width but at least 10 times S; a width of 500
        // gives 40.
        p.X = c.X; p.Y = c.Y; p.R = Math.Max(10 * S, w * 0.08f);
        p.Life = p.MaxLife = 0.3f;
        puffs.Add(p);
    }

    void DrawShip(Graphics g, Capital c, double t) {
        // The sprite is picked by direction, the same way BreakShip picks it.
        Bitmap b = shipSpr[c.V, c.Dir > 0 ? 0 : 1];
        float width = b.Width * c.Scale, height = b.Height * c.Scale;
        if (c.State == 5) return;               // broken hull, already drawn as wreckage
        // Rotated ships are drawn without engines, lights or a hit target.
        if (c.State == 4 || c.State == 6) {     // out of control or being drawn into the hole
            g.TranslateTransform(c.X, c.Y);
            g.RotateTransform(c.Rot);
            g.DrawImage(b, -width / 2f, -height / 2f, width, height);
            g.ResetTransform();
            return;
        }
        // k fades from 1 to 0 while jumping in, rises from 0 to 1 while jumping out, and stays 0
        // otherwise.
        float k = c.State == 1 ? 1f - Clamp01(c.T / 0.45f)
            : (c.State == 2 ? Clamp01(c.T / 0.45f) : 0f);
        // At k = 1 the sprite is drawn six times as wide and 30 percent as tall, which reads as a
        // streak.
        float flashW = width * (1f + k * 5f), flashH = height * (1f - k * 0.7f);
        // A turning design 47 is squeezed by the absolute cosine of its turn progress, down to 10
        // percent, so it looks edge-on at the midpoint.
        if (c.V == 47 && c.TurnP > 0) flashW *= Math.Max(0.1f, Math.Abs((float)Math.Cos(Math.PI * c.TurnP)));
        float dx = c.X, dy = c.Y;
        if (c.State == 3) {
            // An exploding ship shakes by up to 2 times S sideways and 1.5 times S vertically.
            dx += (float)(rnd.NextDouble() - 0.5) * 4 * S;
            dy += (float)(rnd.NextDouble() - 0.5) * 3 * S;
        }

        // engines: three glowing nozzles at the rear
        if (c.State != 3 && c.V != 20 && c.V != LinerDesign) {
            // The nozzles sit 48 percent of the drawn width behind the centre. Their glow flickers
            // between 0.6 and 1.0, with its phase taken from X so ships flicker out of step.
            float rear = dx - c.Dir * flashW * 0.48f;
            float glow = 0.8f + 0.2f * (float)Math.Sin(t * 22.0 + c.X);
            foreach (float ly in new float[] { -18, 0, 18 }) {
                // Three nozzles sit at -18, 0 and 18 units and are squeezed together during a
                // jump, just like the hull.
                float ey = dy + ly * S * c.Scale * (1f - k * 0.7f);
                float sz = 10 * S * c.Scale * glow;
                float cz = 4 * S * c.Scale * glow;
                // Each glow and core is offset one radius further back from the rear point.
                g.FillEllipse(engGlow, rear - c.Dir * sz - sz, ey - sz, sz * 2, sz * 2);
                g.FillEllipse(engCore, rear - c.Dir * cz - cz, ey - cz, cz * 2, cz * 2);
            }
        }
        // The hull is drawn over the engine glow.
        g.DrawImage(b, dx - flashW / 2f, dy - flashH / 2f, flashW, flashH);
        if (c.BurnT > 0) DrawBurn(g, c, dx, dy, width, t);
        if (c.V == 47 && c.State != 3) {   // design 47: pulsing ring at the bow
            float ringH = 36 * S * c.Scale * (1f - k * 0.7f);
            float wag = (float)t * 1.8f + c.TurnP * 14;
            // The ring width swings between 20 and 100 percent of its height, and the turn
            // progress shifts its phase.
            float ringW = ringH * (0.2f + 0.8f * Math.Abs((float)Math.Cos(wag)));
            // The ring is centred on the bow.
            float rx = dx + c.Dir * flashW * 0.5f;
            using (Pen aura = new Pen(Color.FromArgb(90, 40, 225, 255), 9 * S * c.Scale))
                g.DrawEllipse(aura, rx - ringW, dy - ringH, ringW * 2, ringH * 2);
            using (Pen edge = new Pen(Color.FromArgb(235, 190, 200, 216), 4.5f * S * c.Scale))
                g.DrawEllipse(edge, rx - ringW, dy - ringH, ringW * 2, ringH * 2);
        }
        // Hull lights are only drawn while cruising.
        if (c.State == 0) {                       // liner colour and hull lights
            if (c.V == 20) {
                // The belly glow pulses between 0.3 and 1.0, giving an alpha of about 34 to 115.
                float pulse = 0.65f + 0.35f * (float)Math.Sin(t * 5.0);
                float hw = width * 0.46f, hh = 13 * S * c.Scale;
                float hy = dy + 32 * S * c.Scale;
                starBrush.Color = Color.FromArgb((int)(115 * pulse), 40, 225, 255);
                g.FillEllipse(starBrush, dx - hw, hy - hh, hw * 2, hh * 2);
                starBrush.Color = Color.FromArgb((int)(120 * pulse), 255, 70, 215);
                g.FillEllipse(starBrush, dx - hw * 0.6f, hy - hh * 0.45f, hw * 1.2f, hh * 0.9f);
                // Five trailing glows step back 15 units each, shrinking from 4.8 to 1.6 units
                // with alpha falling from 125 to 25.
                for (int j = 1; j <= 5; j++) {    // ion drive glow astern
                    float gx = dx - c.Dir * (width * 0.49f + j * 15 * S * c.Scale);
                    float a = (7 - j) * S * c.Scale * 0.8f;
                    starBrush.Color = Color.FromArgb(150 - j * 25, 90, 225, 255);
                    g.FillEllipse(starBrush, gx - a, dy + 8 * S * c.Scale - a, a * 2, a * 2);
                }
            }
            if (c.V == 18) {
                bool dim = Math.Sin(t * 16.0) > 0;
                float lx = dx + c.Dir * 20 * S * c.Scale;
                float ly = dy - 25 * S * c.Scale;
                float off = 12 * S * c.Scale, rr = 12 * S * c.Scale;
                // The light alternates between blue on one side and red on the other, switching
                // with the sign of sin(16t).
                starBrush.Color = dim ? Color.FromArgb(190, 50, 110, 255) : Color.FromArgb(190, 255, 45, 60);
                g.FillEllipse(starBrush, lx + (dim ? -off : off) - rr, ly - rr, rr * 2, rr * 2);
            }
            // a cyan light running along the hull
            float fp = (float)((t * 0.45 + c.Life) % 1.0);
            float wx = dx + c.Dir * width * (-0.28f + 0.56f * fp);
            float wr = 7 * S * c.Scale, wcr = 2.5f * S * c.Scale;
            // Designs 2 and 3 carry the light 13 units above the centre, design 1 two units above,
            // and the others three.
            float wy = dy + (c.V == 2 || c.V == 3 ? -13 : (c.V == 1 ? -2 : -3)) * S * c.Scale;
            starBrush.Color = Color.FromArgb(120, 60, 225, 255);
            g.FillEllipse(starBrush, wx - wr, wy - wr, wr * 2, wr * 2);
            starBrush.Color = Color.White;
            g.FillEllipse(starBrush, wx - wcr, wy - wcr, wcr * 2, wcr * 2);
        }
        // jumping in: thin bright horizontal line across the fuselage
        if (k > 0.02f) {
            // The jump line fades in and out with k and is 1.6 times as long as the stretched
            // sprite.
            using (Pen jp = new Pen(Color.FromArgb((int)(220 * k), 210, 235, 255), 2f * S))
            g.DrawLine(jp, dx - flashW * 0.8f, dy, dx + flashW * 0.8f, dy);
        }
        // Liner sind kein Ziel
        if (c.State == 0 && c.V != LinerDesign) {
            HitTarget hit = new HitTarget();
            hit.B = new RectangleF(dx - width / 2f, dy - height / 2f, width, height);
            hit.Order = ++drawOrder;
            hit.ShipT = c;
            targets.Add(hit);
        }
    }

    void DestroyShip(Capital c) {
        // Repeated calls leave an explosion already running untouched.
        if (c.State == 3) return;
        c.State = 3;
        c.T = 0;
    }

    void Blast(float x, float y, int n) {
        for (int i = 0; i < n; i++) {
            // Each of the n sparks gets a random direction, a speed of 50 to 330 times S, and a
            // life of 0.3 to 0.9 seconds.
            double ang = rnd.NextDouble() * Math.PI * 2;
            float sp = S * (float)(50 + rnd.NextDouble() * 280);
            AddSpark(x, y, (float)Math.Cos(ang) * sp, (float)Math.Sin(ang) * sp,
                (float)(0.3 + rnd.NextDouble() * 0.6), IntPtr.Zero);
        }
        Puff p = new Puff();
        // The puff grows with n; n = 55 gives a radius of 23.25 times S.
        p.X = x; p.Y = y; p.R = S * (4 + n * 0.35f); p.Life = p.MaxLife = 0.3f;
        puffs.Add(p);
    }

    // ---------- Fighter squadrons ----------

    void UpdateFighters(float dt) {
        squadTimer -= dt;
        if (squadTimer <= 0) {
            // The base interval is 12 seconds at intensity 0, 4 at intensity 2 and 7 otherwise,
            // multiplied by 0.6 to 1.6.
            squadTimer = (float)((intensity == 0 ? 12 : (intensity == 2 ? 4 : 7)) * (0.6 + rnd.NextDouble()));
            int side = rnd.Next(2);
            // A squadron has 3 or 4 fighters; side 0 flies right and enters 30 times S beyond the
            // left edge.
            int n = 3 + rnd.Next(2);
            int dir = side == 0 ? 1 : -1;
            float y = S * (float)(60 + rnd.NextDouble() * 260);
            float startX = dir > 0 ? -30 * S : surf.W + 30 * S;
            for (int i = 0; i < n; i++) {
                Fighter f = new Fighter();
                f.Side = side;
                // Each fighter trails the one before it by 34 times S.
                f.X = startX - dir * i * 34 * S;
                // Integer division staggers the formation: fighter 0 at y, 1 at -16S, 2 at +16S, 3
                // at -32S.
                f.BaseY = y + ((i % 2 == 0) ? 1 : -1) * (i + 1) / 2 * 16 * S;
                f.Y = f.BaseY;
                f.Vx = dir * S * 330;
                f.Phase = (float)(rnd.NextDouble() * 6.28);
                f.FireCd = (float)(rnd.NextDouble() * 1.5);
                fighters.Add(f);
            }
        }
        for (int i = fighters.Count - 1; i >= 0; i--) {
            Fighter f = fighters[i];
            f.X += f.Vx * dt;
            f.Phase += dt * 2.4f;
            // Fighters bob 14 times S above and below BaseY at 2.4 radians per second.
            f.Y = f.BaseY + (float)Math.Sin(f.Phase) * 14 * S;
            // The 300-times-S margin lies beyond the farthest trailing spawn point (132 times S
            // off-screen), so new fighters are not removed at once.
            if (f.X < -300 * S || f.X > surf.W + 300 * S) { fighters.RemoveAt(i); continue; }
            f.FireCd -= dt;
            if (f.FireCd <= 0) {
                // Fighters fire every 0.5 to 1.9 seconds with a slower shot than capital ships.
                f.FireCd = (float)(0.5 + rnd.NextDouble() * 1.4);
                FireAt(f.X, f.Y, f.Side, 520 * S, f);
            }
        }
    }
}
