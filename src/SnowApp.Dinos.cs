/*
 * Runs the per-frame simulation and drawing of dinosaurs that walk along window top edges and the
 * taskbar, plus the flying pterosaurs. UpdateDinos tops up the dinos, measures cursor position and
 * speed, then advances each dino's timers, sleep, petting, meal, chase and fight states, movement,
 * footprints, fire sparks and jump physics. At the end it stores each dino's screen X/Y.
 * DrawDinosOn is called per window and draws prints, eggs, food and then the dinos at those stored
 * positions, registering one hit target per dino, so UpdateDinos must run first. RoarDino panics
 * nearby dinos, and UpdatePteros keeps the flyer count up and moves them along a wavy path.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal partial class SnowApp
{
    // ---------------- Dinos ----------------
    private void UpdateDinos(float dt, double t)
    {
        // Only dinos that are neither baby nor pack count toward the DinoCounts quota.
        int solo = 0;
        foreach (Dino d in dinos) if (!d.Baby && !d.Pack) solo++;
        // At most one dino is spawned per frame, so a shortfall is filled over several frames.
        if (solo < DinoCounts[intensity])
        {
            Win nw = RandomDinoWin();
            // The offset keeps 50*S clear of each end, and Math.Max keeps the random range
            // positive on narrow windows; with S=1 and width 400, Dx falls in [50, 350).
            if (nw != null) SpawnDino(nw, 50 * S + (float)rnd.NextDouble() * Math.Max(1, nw.R.Width - 100 * S), false);
        }
        Point scp = Cursor.Position;
        // The cursor is moved into the same virtual-screen-relative space as window rectangles
        // after their Offset(-virt.X, -virt.Y).
        float mx = scp.X - virt.X, my = scp.Y - virt.Y;
        // Cursorgeschwindigkeit: ein schneller Cursor weckt Schläfer,
        // zum Streicheln muss er ruhig bleiben.
        float curSpeed = 0;
        // A value of -9000 or less in dinoMx means there is no previous sample yet; speed is in
        // pixels per second, e.g. 6 px in 0.02 s gives 300.
        if (dinoMx > -9000 && dt > 0) curSpeed = (float)Math.Sqrt((mx - dinoMx) * (mx - dinoMx) + (my - dinoMy) * (my - dinoMy)) / dt;
        dinoMx = mx; dinoMy = my;
        // While the cursor is inside fsRect, headHit and near are false for every dino.
        bool anyCursorHit = !fsRect.IsEmpty && fsRect.Contains(scp);
        // The loop runs backwards because dinos can be removed with RemoveAt(i) during the pass.
        for (int i = dinos.Count - 1; i >= 0; i--)
        {
            Dino d = dinos[i];
            Win w = FindWin(d.H);
            // A dino whose window is gone or maximized moves to another random window, or is
            // removed if there is none.
            if (w == null || w.Maximized)
            {
                Win nw = RandomDinoWin();
                if (nw == null) { dinos.RemoveAt(i); continue; }
                d.H = nw.H;
                w = nw;
                d.Dx = 50 * S + (float)rnd.NextDouble() * Math.Max(1, w.R.Width - 100 * S);
            }
            Rectangle r = w.R;
            r.Offset(-virt.X, -virt.Y);
            float edgeMargin = 30 * S;
            // An away dino is skipped entirely until Away runs out, then re-enters 60*S outside a
            // random edge, walking inward.
            if (d.Away > 0)
            {
                d.Away -= dt;
                if (d.Away > 0) continue;
                d.Dir = rnd.Next(2) == 0 ? 1 : -1;
                d.Dx = d.Dir > 0 ? -60 * S : r.Width + 60 * S;
                d.TurnT = (float)(5 + rnd.NextDouble() * 9);
            }
            if (d.Panic > 0) d.Panic -= dt;
            if (d.RoarT > 0) d.RoarT -= dt;
            if (d.LookT > 0) d.LookT -= dt;
            if (d.FireT > 0) d.FireT -= dt;
            if (d.WakeT > 0) d.WakeT -= dt;
            // Munch is cleared each frame and set again only while eating landed food; the drawing
            // reads it.
            d.Munch = false;
            bool busy = d.Fight != null || d.Meal != null || d.Chase != null || d.LookT > 0;
            d.TurnT -= dt;
            // The timer is rearmed even when the dino is panicking or busy; only a free adult can
            // fall asleep (12%), otherwise a free dino reverses.
            if (d.TurnT <= 0)
            {
                d.TurnT = (float)(3 + rnd.NextDouble() * 9);
                if (d.Panic <= 0 && !d.Pack && !busy && !d.Sleeping)
                {
                    if (!d.Baby && rnd.NextDouble() < 0.12) { d.Sleeping = true; d.SleepT = (float)(15 + rnd.NextDouble() * 20); }
                    else d.Dir = -d.Dir;
                }
            }
            float scl = d.Scale, legPx = DinoLegLen * S;
            Bitmap sp = dinoSpr[d.Kind];
            // dw and dh are the same body box, legs included, that DrawDinosOn registers as the
            // hit target.
            float dw = sp.Width * scl, dh = (sp.Height + legPx) * scl;
            // Kopf-Hit und Nähe zum Cursor (Layout wie in DrawDinosOn)
            float hx = r.Left + d.Dx - mx;
            // The head zone is 45% of the body width to each side, and vertically spans from the
            // dino's top to 4*S below the window edge.
            bool headHit = !building && !anyCursorHit && Math.Abs(hx) < dw * 0.45f && my < r.Top + 4 * S && my > r.Top - dh;
            // The near zone is wider: 100*S to either side and within 80*S of a point 25*S above
            // the edge.
            bool near = !building && !anyCursorHit && Math.Abs(hx) < 100 * S && Math.Abs(r.Top - 25 * S - my) < 80 * S;
            // Schlafende Dinos: ein schneller Cursor über dem Kopf weckt sie
            if (d.Sleeping)
            {
                d.SleepT -= dt;
                // Waking needs the cursor over the head moving faster than 30*S px/s.
                if (headHit && curSpeed > 30 * S)
                {
                    d.Sleeping = false;
                    d.WakeT = 1.1f;
                    // JumpY is set to -1 so the jump integrator below starts running.
                    d.JumpV = -300 * S; d.JumpY = -1f;
                    // Wilde Dinos fliehen; ein zahmer bleibt gelassen.
                    if (!d.Tame) { d.Panic = 2.5f; d.Dir = hx >= 0 ? 1 : -1; }
                }
                else if (d.SleepT <= 0 || d.Panic > 0 || busy) d.Sleeping = false;
            }
            // Streicheln: wachen zahmen Dino ruhig mit dem Cursor am Kopf halten –
            // Herzen + kleine Hüpfer
            bool petting = false;
            // WakeT must have run out, so a dino that was just woken can't be petted at once.
            if (d.Tame && !d.Pack && headHit && d.Fight == null && !d.Sleeping && d.WakeT <= 0 && curSpeed < 900 * S)
            {
                d.PetT += dt;
                // The cursor must rest on the head for 0.35 s before petting starts; afterwards
                // PetT decays at twice the rate it grew.
                if (d.PetT > 0.35f)
                {
                    petting = true;
                    d.HeartT -= dt;
                    if (d.HeartT <= 0)
                    {
                        // One heart every 0.28 s, about 3.5 per second, and none once 120 hearts
                        // exist.
                        d.HeartT = 0.28f;
                        Heart hv = new Heart();
                        hv.X = d.X + (float)(rnd.NextDouble() - 0.5) * dw * 0.5f;
                        hv.Y = d.Y - dh * 0.85f;
                        hv.Life = 1.3f;
                        hv.Phase = (float)(rnd.NextDouble() * 6);
                        if (hearts.Count < 120) hearts.Add(hv);
                    }
                    // The chance dt*0.6 per frame gives about 0.6 hops per second, only while on
                    // the ground.
                    if (rnd.NextDouble() < dt * 0.6 && d.JumpY == 0)
                    {
                        d.JumpV = -150 * S; d.JumpY = -1f;
                    }
                }
            }
            else d.PetT = Math.Max(0, d.PetT - dt * 2);
            // hx >= 0 means the dino is right of the cursor, so Dir 1 sends it away; panic lasts
            // at least 1.2 s.
            if (near && !d.Tame && !d.Sleeping) { d.Panic = Math.Max(d.Panic, 1.2f); d.Dir = hx >= 0 ? 1 : -1; }
            float spd = d.Speed * (d.Panic > 0 ? 4 : 1);
            // Futter: hinlaufen und fressen (3,5 s pro Ration; Fleisch spritzt rot, Kraut grün)
            if (d.Meal != null)
            {
                DinoFood fd = d.Meal;
                // The meal is dropped if the food is gone or now lies on another window.
                if (!foods.Contains(fd) || fd.H != d.H) d.Meal = null;
                else
                {
                    float fdx = fd.Dx - d.Dx;
                    // Within 42% of the body width the dino is at the food; farther away it walks
                    // at 2.2 times its speed, and near food still falling it waits.
                    float needD = dw * 0.42f;
                    if (Math.Abs(fdx) > needD) { d.Dir = fdx > 0 ? 1 : -1; spd = d.Speed * 2.2f; }
                    else if (fd.Landed)
                    {
                        spd = 0; d.Dir = fdx >= 0 ? 1 : -1; d.Munch = true;
                        fd.Left -= dt / 3.5f;
                        // About eight crumbs per second, red for meat and green otherwise.
                        if (rnd.NextDouble() < dt * 8)
                            SpawnDot(r.Left + fd.Dx, r.Top - 4 * S,
                                (float)(rnd.NextDouble() - 0.5) * 80 * S, -S * (float)(40 + rnd.NextDouble() * 60), 0.5f,
                                fd.Meat ? Color.FromArgb(170, 70, 50) : Color.FromArgb(90, 160, 60), 1.6f * S, 400 * S);
                        if (fd.Left <= 0)
                        {
                            foods.Remove(fd); d.Meal = null;
                            // satt: drei Herzchen
                            for (int nh = 0; nh < 3; nh++)
                            {
                                Heart hv = new Heart();
                                hv.X = d.X + (nh - 1) * 8 * S;
                                hv.Y = d.Y - dh * 0.9f;
                                hv.Life = 1.3f; hv.Phase = nh;
                                // These three hearts skip the 120-heart limit used for petting.
                                hearts.Add(hv);
                            }
                        }
                    }
                    else spd = 0;
                }
            }
            if (d.Chase != null)
            {
                d.ChaseT -= dt;
                // A chase ends on timeout, when the jeep is on another window or away, or no
                // longer in jeeps; while it lasts the dino runs at 2.79 times the jeep's Speed.
                if (d.ChaseT <= 0 || d.Chase.H != d.H || d.Chase.Away > 0 || !jeeps.Contains(d.Chase)) d.Chase = null;
                else { d.Dir = d.Chase.Dx >= d.Dx ? 1 : -1; spd = d.Chase.Speed * 3f * 0.93f; }
            }
            // A fight overrides the meal and chase speed and direction; roaring, sleeping,
            // listening and petting still stop it below.
            if (d.Fight != null) { spd = d.FightSp; d.Dir = d.FightDir; }
            // stehende Dinos: Brüllen, Horchen, Schlafen und Streicheln halten sie an
            if (d.RoarT > 0 || d.Sleeping || d.LookT > 0 || petting) spd = 0;
            d.Dx += d.Dir * spd * dt;
            // Dino-Fußabdrücke im Schnee: Größe nach Maßstab des Dinos
            if (!d.Baby && d.Kind != 4 && spd != 0)
            {
                // StepAcc adds up distance walked; at S=1 and Scale 1 a print falls every 24 px,
                // while fewer than 400 prints exist.
                d.StepAcc += Math.Abs(spd) * dt;
                if (d.StepAcc > 24 * S * d.Scale && prints.Count < 400)
                {
                    d.StepAcc = 0;
                    Print pr = new Print();
                    pr.H = d.H;
                    pr.Dx = d.Dx + (float)(rnd.NextDouble() - 0.5) * 6 * S;
                    pr.Life = 7;
                    pr.K = d.Scale;
                    pr.Dir = d.Dir;
                    prints.Add(pr);
                }
            }
            // Kind 6 starts a 1.1 s blast with chance dt*0.12 per frame, about once every 8 s
            // while awake.
            if (d.Kind == FireDino)
            {
                // Feuer-Dino: gelegentlich ein kurzer Flammenstoß aus dem Maul
                if (d.FireT <= 0 && !d.Sleeping && rnd.NextDouble() < dt * 0.12) d.FireT = 1.1f;
                if (d.FireT > 0)
                {
                    // The mouth point is taken in unscaled sprite space, matching DrawDinosOn's
                    // layout, then scaled by scl and mirrored by Dir; three sparks are emitted per
                    // frame.
                    float mouthX = -sp.Width / 2f + 72 * S, mouthY = -sp.Height - DinoLegLen * S + 6 * S + 23 * S;
                    for (int nf = 0; nf < 3; nf++)
                        AddSpark(r.Left + d.Dx + d.Dir * mouthX * scl, r.Top + d.JumpY + mouthY * scl,
                            d.Dir * S * (float)(170 + rnd.NextDouble() * 160), -S * (float)(rnd.NextDouble() * 50), (float)(0.25 + rnd.NextDouble() * 0.35), IntPtr.Zero);
                }
            }
            // On the taskbar dinos can walk off the ends; on other windows they are kept inside
            // edgeMargin.
            if (w.Taskbar)
            {
                // Pack dinos are removed once 60*S past the end they head for, and they set X, Y
                // and Phase here and skip the jump physics.
                if (d.Pack)
                {
                    // Rudel-Dinos verschwinden am Rand der Taskleiste
                    if ((d.Dir > 0 && d.Dx > r.Width + 60 * S) || (d.Dir < 0 && d.Dx < -60 * S)) { dinos.RemoveAt(i); continue; }
                    d.X = r.Left + d.Dx; d.Y = r.Top;
                    d.Phase += dt * (spd != 0 ? 3 + Math.Abs(spd) / (5 * S) : 0);
                    continue;
                }
                // A solo dino past either end goes away for 2 to 8 s and drops any chase.
                if (d.Dx < -60 * S || d.Dx > r.Width + 60 * S)
                {
                    d.Away = (float)(2 + rnd.NextDouble() * 6);
                    d.Chase = null;
                    continue;
                }
            }
            else
            {
                if (d.Dx < edgeMargin) { d.Dx = edgeMargin; d.Dir = 1; }
                // Math.Max keeps Dx at edgeMargin when the window is narrower than twice the
                // margin.
                if (d.Dx > r.Width - edgeMargin) { d.Dx = Math.Max(edgeMargin, r.Width - edgeMargin); d.Dir = -1; }
            }
            // The walk phase freezes when standing; at spd 50*S it advances 3 + 10 = 13 radians
            // per second.
            d.Phase += dt * (spd != 0 ? 3 + Math.Abs(spd) / (5 * S) : 0);
            // JumpY is negative upward, with gravity 1300*S px/s²; a start of -300*S peaks about
            // 35*S px high and lands after about 0.46 s.
            if (d.JumpY < 0 || d.JumpV != 0)
            {
                d.JumpV += 1300 * S * dt;
                d.JumpY += d.JumpV * dt;
                if (d.JumpY >= 0) { d.JumpY = 0; d.JumpV = 0; }
            }
            // X/Y are the feet position on the window's top edge, used for drawing, hearts and
            // RoarDino distances.
            d.X = r.Left + d.Dx;
            d.Y = r.Top;
        }
    }
    /// <summary>
    /// Draws only dinos on window w that are not away, at positions set by UpdateDinos.
    /// </summary>
    private void DrawDinosOn(Graphics g, Win w, double t)
    {
        Rectangle r = w.R;
        r.Offset(-virt.X, -virt.Y);
        // Prints, eggs and food are drawn first so the dinos cover them.
        DrawPrints(g, w.H, r);
        // Dino-Eier und Futter vor den Dinos
        for (int k = 0; k < eggs.Count; k++)
            if (eggs[k].H == w.H) DrawEgg(g, eggs[k], w, t);
        for (int k = 0; k < foods.Count; k++)
            if (foods[k].H == w.H) DrawFood(g, foods[k], r);

        // Körper als Sprite, Beine als runde Linien darunter in der Beinfarbe der Art.
        bool night = IsNight();
        for (int i = 0; i < dinos.Count; i++)
        {
            if (dinos[i].H != w.H || dinos[i].Away > 0) continue;
            Dino d = dinos[i];
            Bitmap sp = dinoSpr[d.Kind];
            float s = d.Scale, legPx = DinoLegLen * S;
            // Every entry but the last is a leg x position; the last is the leg width.
            float[] lg = DinoLegs[d.Kind];
            int legN = lg.Length - 1;
            float legW = lg[legN] * S;
            // Eating bobs the body faster, by time, than the walk cycle.
            float lift = d.Munch ? (float)Math.Abs(Math.Sin(t * 10)) * 2.2f * S : (float)Math.Abs(Math.Sin(d.Phase)) * 1.5f * S;
            g.TranslateTransform(d.X, d.Y + d.JumpY);
            // A negative Dir mirrors the sprite; drawing until ResetTransform uses sprite-local
            // units.
            g.ScaleTransform(d.Dir * s, s);
            // The body sits on top of the legs, overlapping them by 6*S, and rises with lift.
            float top = -sp.Height - legPx + 6 * S - lift;
            if (d.Sleeping)
            {
                // Sleeping dinos have no legs drawn and sit lower, breathing slowly.
                top = -sp.Height + 3 * S + (float)Math.Sin(t * 2) * 0.8f * S;
                g.DrawImage(sp, -sp.Width / 2f, top, sp.Width, sp.Height);
            }
            else
            {
                using (Pen lp = new Pen(DinoLegColor[d.Kind], legW) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    for (int b = 0; b < legN; b++)
                    {
                        // The two leg phases are PI apart, so neighbouring legs swing in opposite
                        // directions.
                        float bob = d.Munch ? 0 : (float)Math.Sin(d.Phase + b * Math.PI) * 6 * S;
                        g.DrawLine(lp, lg[b] * S, -legPx - 2 * S, lg[b] * S + bob, -legW / 2);
                    }
                }
                g.DrawImage(sp, -sp.Width / 2f, top, sp.Width, sp.Height);
            }
            // Augen: nachts warm leuchtend, schlafend geschlossen.
            float[] ey = DinoEyes[d.Kind];
            // DinoEyes holds x, y and radius in unscaled sprite units.
            float eyX = -sp.Width / 2f + ey[0] * S, eyY = top + ey[1] * S, eyR = ey[2] * S;
            if (d.Sleeping)
            {
                // Schlafend: Lid in Beinfarbe und dunkler Bogen
                using (SolidBrush lb = new SolidBrush(DinoLegColor[d.Kind]))
                    g.FillEllipse(lb, eyX - eyR * 1.05f, eyY - eyR * 1.05f, eyR * 2.1f, eyR * 2.1f);
                using (Pen lid = new Pen(Color.FromArgb(30, 30, 30), Math.Max(1, 0.9f * S)))
                    g.DrawArc(lid, eyX - eyR * 0.8f, eyY - eyR * 0.6f, eyR * 1.6f, eyR * 1.2f, 20, 140);
            }
            else if (night)
            {
                using (SolidBrush gl = new SolidBrush(Color.FromArgb(90, 255, 235, 110)))
                    g.FillEllipse(gl, eyX - eyR * 2.2f, eyY - eyR * 2.2f, eyR * 4.4f, eyR * 4.4f);
                using (SolidBrush wh = new SolidBrush(Color.FromArgb(220, 255, 245, 150)))
                    g.FillEllipse(wh, eyX - eyR * 0.7f, eyY - eyR * 0.7f, eyR * 1.4f, eyR * 1.4f);
            }
            // Texts below are drawn unmirrored in screen coordinates.
            g.ResetTransform();
            float topY = (float)(d.Y + d.JumpY - (sp.Height + legPx) * s);
            if (d.Sleeping)
            {
                using (Font zf = new Font("Segoe UI", 11 * S, FontStyle.Bold, GraphicsUnit.Pixel))
                {
                    for (int k = 0; k < 3; k++)
                    {
                        // Three letters a third of a cycle apart rise 30*S and fade over a 2 s
                        // period.
                        float ph = (float)((t * 0.5 + k / 3.0) % 1);
                        using (SolidBrush zb = new SolidBrush(Color.FromArgb((int)(230 * (1 - ph)), 255, 255, 255)))
                            g.DrawString(k == 1 ? "Z" : "z", zf, zb,
                                d.X + d.Dir * sp.Width * s * 0.25f + ph * legPx, d.Y - sp.Height * s * 0.6f - ph * 30 * S);
                    }
                }
            }
            if (d.LookT > 0 || d.WakeT > 0)
            {
                // Ausrufezeichen überm Kopf: Horchen oder gerade geweckt.
                // Schwarzer Schatten für den Schnee.
                using (Font ef = new Font("Segoe UI", 16 * S, FontStyle.Bold, GraphicsUnit.Pixel))
                using (SolidBrush sh = new SolidBrush(Color.FromArgb(170, 0, 0, 0)))
                using (SolidBrush em = new SolidBrush(Color.FromArgb(255, 235, 80)))
                {
                    g.DrawString("!", ef, sh, d.X - 4 * S + 1, topY - 22 * S + 1);
                    g.DrawString("!", ef, em, d.X - 4 * S, topY - 22 * S);
                }
            }
            if (d.RoarT > 0)
            {
                // weißer ROOOAR!-Schrei mit Schatten überm Kopf
                using (Font rf = new Font("Segoe UI", 15 * S, FontStyle.Bold, GraphicsUnit.Pixel))
                using (SolidBrush wh = new SolidBrush(Color.White))
                using (SolidBrush sh = new SolidBrush(Color.FromArgb(180, 0, 0, 0)))
                {
                    float my = topY - 18 * S;
                    g.DrawString("ROOOAR!", rf, sh, d.X - 32 * S + 1, my + 1);
                    g.DrawString("ROOOAR!", rf, wh, d.X - 32 * S, my);
                }
            }
            HitTarget ht = new HitTarget();
            float dw = sp.Width * s, dh = (sp.Height + legPx) * s;
            // The hit box matches the dw/dh box UpdateDinos uses for the cursor, including the
            // jump offset.
            ht.B = new RectangleF(d.X - dw / 2f, d.Y + d.JumpY - dh, dw, dh);
            // Order grows with each registered target, recording draw order.
            ht.Order = ++drawOrder;
            ht.DinoT = d;
            targets.Add(ht);
        }
    }

    /// <summary>
    /// The roar lasts 1.1 s, holding the roarer still, with a hop; every other dino within 320*S
    /// across and 200*S up or down, whether tame, baby or pack, panics for 3 s.
    /// </summary>
    private void RoarDino(Dino d)
    {
        d.RoarT = 1.1f;
        d.JumpV = -330 * S; d.JumpY = -1f;
        for (int i = 0; i < dinos.Count; i++)
        {
            Dino o = dinos[i];
            if (o == d) continue;
            if (Math.Abs(o.X - d.X) > 320 * S || Math.Abs(o.Y - d.Y) > 200 * S) continue;
            o.Panic = 3;
            // Dinos exactly level with the roarer flee right.
            o.Dir = o.X >= d.X ? 1 : -1;
        }
    }

    private void UpdatePteros(float dt)
    {
        int live = 0;
        // Snatching pterosaurs don't count toward PteroCounts.
        foreach (Ptero p2 in pteros) if (!p2.Snatch) live++;
        for (; live < PteroCounts[intensity]; live++)
        {
            Ptero p = new Ptero();
            int dir = rnd.Next(2) == 0 ? 1 : -1;
            // New flyers start 60*S beyond the edge they come from and fly inward.
            p.X = dir > 0 ? -60 * S : surf.W + 60 * S;
            p.BaseY = S * (float)(70 + rnd.NextDouble() * 220);
            p.Y = p.BaseY;
            p.Vx = dir * S * (float)(130 + rnd.NextDouble() * 130);
            p.Scale = (float)(0.7 + rnd.NextDouble() * 0.5);

            // Ab und zu ein langsamer Riesenptero, höchstens einer gleichzeitig
            bool bigOut = false;
            // A big slow one gets a 35% chance only when none is out.
            foreach (Ptero po in pteros) if (po.Kind == 1) bigOut = true;
            if (!bigOut && rnd.NextDouble() < 0.35)
            {
                p.Kind = 1;
                p.Scale = (float)(1.25 + rnd.NextDouble() * 0.35);
                p.BaseY = S * (float)(45 + rnd.NextDouble() * 110);
                p.Y = p.BaseY;
                p.Vx = dir * S * (float)(65 + rnd.NextDouble() * 40);
            }
            pteros.Add(p);
        }
        for (int i = pteros.Count - 1; i >= 0; i--)
        {
            Ptero p = pteros[i];
            // Snatchers are moved by MoveSnatcher and removed when it returns false.
            if (p.Snatch) { if (!MoveSnatcher(p, dt)) pteros.RemoveAt(i); continue; }
            p.X += p.Vx * dt;
            p.Phase += dt * 7f;
            // Phase grows 7 per second, so the 28*S sine bob runs at 1.4 rad/s, a period of about
            // 4.5 s.
            p.Y = p.BaseY + (float)Math.Sin(p.Phase * 0.2f) * 28f * S;
            // The removal limit of 90*S lies beyond the 60*S spawn point, so new flyers are not
            // removed at once.
            if (p.X < -90 * S || p.X > surf.W + 90 * S) pteros.RemoveAt(i);
        }
    }
}
