/*
 * Runs several timed side shows on a shared scene: a painting duel, heavy shells from ships whose
 * V is 19, paint shots fired from curioX/curioY, oddities that cross or open over the scene, a
 * black hole and ice comets aimed at liners. Each Update method advances its own list or nullable
 * field by dt, and a paired Draw method renders the same state. They share the ships, fighters and
 * wrecks lists, the rnd generator and starBrush, whose color each draw loop sets before every
 * fill. Hits are resolved inside the update loops by removing entries, and lists that lose entries
 * during a pass are walked from the end so RemoveAt does not skip the next item. Effects are
 * raised through Blast, SpawnDot, PaintSplash, BreakShip and DestroyShip.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

internal partial class SnowApp {
    /// <summary>
    /// Scatters four blasts within ±20·S of the painting's centre, throws one splash for each of
    /// the first six PaintColors (so that array needs at least six entries), then splits the bitmap
    /// into two wrecks flying apart. Setting Dead lets UpdateDuel clear the slot.
    /// </summary>
    void KillPainting(DuelPainting p) {
        for (int i = 0; i < 4; i++) {
            Blast(p.X + (float)(rnd.NextDouble() - 0.5) * 40f * S, p.Y + (float)(rnd.NextDouble() - 0.5) * 40f * S, 45);
        }
        for (int i = 0; i < 6; i++) {
            PaintSplash(p.X, p.Y, PaintColors[i], 18);
        }
        // For an odd width the right piece takes the extra column: width 101 gives half 50, a left
        // piece 50 wide and a right piece 51 wide.
        int half = p.B.Width / 2;
        for (int side = 0; side < 2; side++) {
            Wreck w = new Wreck();
            // Clone gives each piece its own bitmap cut from the matching half of p.B.
            w.B = p.B.Clone(new Rectangle(side * half, 0, side == 0 ? half : p.B.Width - half, p.B.Height), PixelFormat.Format32bppPArgb);
            int dir = side == 0 ? -1 : 1;
            // A quarter width out from the centre is the middle of the half the piece came from.
            // dir then pushes the pieces apart, both move upward (negative Vy), and they spin in
            // opposite directions.
            w.X = p.X + dir * p.B.Width / 4f;
            w.Y = p.Y;
            w.Scale = 1f;
            w.Vx = dir * S * (float)(70d + rnd.NextDouble() * 80d);
            w.Vy = -S * (float)(90d + rnd.NextDouble() * 70d);
            w.VRot = dir * (float)(70d + rnd.NextDouble() * 90d);
            wrecks.Add(w);
        }
        p.Dead = true;
    }

    /// <summary>
    /// The countdown runs only while both slots are empty, so a new duel waits until both paintings
    /// are gone, then rearms for 180 to 360 seconds.
    /// </summary>
    void UpdateDuel(float dt) {
        if (duelA == null && duelB == null) {
            duelTimer -= dt;
            if (duelTimer <= 0f) {
                StartDuel();
                duelTimer = (float)(180d + rnd.NextDouble() * 180d);
            }
            return;
        }
        // Each painting is stepped against the other, with 1 for A and 2 for B. Dead slots are
        // cleared only after both steps, so in this frame the second step still receives a
        // painting that may have been marked Dead.
        StepDuelPainting(duelA, duelB, 1, dt);
        StepDuelPainting(duelB, duelA, 2, dt);
        if (duelA != null && duelA.Dead) {
            duelA = null;
        }
        if (duelB != null && duelB.Dead) {
            duelB = null;
        }
    }

    /// <summary>
    /// Each painting bobs ±7·S and sways ±6 degrees. Its TX shifts the phase so the two don't move
    /// in step.
    /// </summary>
    void DrawDuel(Graphics g, double t) {
        DuelPainting[] pair = new DuelPainting[] { duelA, duelB };
        foreach (DuelPainting p in pair) {
            if (p == null) {
                continue;
            }
            float w = p.B.Width;
            float h = p.B.Height;
            g.TranslateTransform(p.X, p.Y + (float)Math.Sin(t * 2d + p.TX) * 7f * S);
            g.RotateTransform((float)Math.Sin(t * 1.4 + p.TX) * 6f);
            g.DrawImage(p.B, -w / 2f, -h / 2f, w, h);
            // ResetTransform clears the whole transform of g, so nothing drawn after this can rely
            // on a transform set before it.
            g.ResetTransform();
        }
    }

    /// <summary>
    /// For each ship with V 19 and State 0, this breaks any V 21 ship it overlaps, trails smoke
    /// afterward and fires a shell every 2.5 to 5 seconds at the nearest eligible target. It then
    /// moves all shells and resolves their hits.
    /// </summary>
    void UpdateHeavy(float dt) {
        for (int i = 0; i < ships.Count; i++) {
            Capital ship = ships[i];
            if (ship.V != 19 || ship.State != 0) {
                continue;
            }
            float shipW = shipSpr[19, 0].Width * ship.Scale;
            float shipH = shipSpr[19, 0].Height * ship.Scale;
            for (int j = 0; j < ships.Count; j++) {
                Capital other = ships[j];
                if (other.V == 21 && other.State == 0) {
                    float otherW = shipSpr[21, 0].Width * other.Scale;
                    float otherH = shipSpr[21, 0].Height * other.Scale;
                    // The overlap test uses 42% of the summed widths and 45% of the summed
                    // heights. That is a little under the half-sum at which the boxes touch, so
                    // the sprites must overlap slightly before a ram counts.
                    if (Math.Abs(other.X - ship.X) < (otherW + shipW) * 0.42f && Math.Abs(other.Y - ship.Y) < (otherH + shipH) * 0.45f) {
                        BreakShip(other);
                        // Ramming restarts eight seconds of smoke.
                        ship.SmokeT = 8f;
                    }
                }
            }
            if (ship.SmokeT > 0f) {
                ship.SmokeT -= dt;
                // The chance per frame is dt·45, so about 45 puffs a second, with at most one per
                // frame.
                if (rnd.NextDouble() < dt * 45f) {
                    int grey = rnd.Next(70, 130);
                    SpawnDot(ship.X - ship.Dir * shipW * (float)(0.1 + rnd.NextDouble() * 0.3), ship.Y - shipH * 0.3f,
                        -ship.Vx * 0.3f + (float)(rnd.NextDouble() - 0.5) * 30f * S, -S * (float)(30d + rnd.NextDouble() * 50d),
                        1.4f, Color.FromArgb(150, grey, grey, grey), S * (float)(4d + rnd.NextDouble() * 6d), -20f * S);
                }
            }
            // The cooldown keeps ticking whether or not a target is found, so a ship with nothing
            // in range tries again on every frame once it reaches zero.
            ship.HeavyCd -= dt;
            if (ship.HeavyCd > 0f) {
                continue;
            }
            ship.HeavyCd = (float)(2.5 + rnd.NextDouble() * 2.5);
            float muzzleX = ship.X + ship.Dir * 134 * S * ship.Scale;
            float muzzleY = ship.Y - 36f * S * ship.Scale;
            // best starts at 1700·S, so targets farther than that are ignored. Fighters are
            // scanned after ships against the same best, so a fighter wins only if it is closer.
            float best = 1700f * S;
            float aimX = 0f;
            float aimY = 0f;
            bool found = false;
            for (int j = 0; j < ships.Count; j++) {
                Capital target = ships[j];
                if ((target.V == 21 || ship.Aggro.Contains(target)) && target.State == 0) {
                    float dist = (float)Math.Sqrt((target.X - muzzleX) * (target.X - muzzleX) + (target.Y - muzzleY) * (target.Y - muzzleY));
                    if (dist < best) {
                        best = dist;
                        // The lead is the target's x travel during the shell's flight at 720·S per
                        // second. At dist 720·S and Vx 100 the aim point moves 100 ahead. Y gets
                        // no lead.
                        aimX = target.X + target.Vx * dist / (720f * S);
                        aimY = target.Y;
                        found = true;
                    }
                }
            }
            for (int j = 0; j < fighters.Count; j++) {
                if (ship.Aggro.Contains(fighters[j])) {
                    float dist = (float)Math.Sqrt((fighters[j].X - muzzleX) * (fighters[j].X - muzzleX) + (fighters[j].Y - muzzleY) * (fighters[j].Y - muzzleY));
                    if (dist < best) {
                        best = dist;
                        aimX = fighters[j].X + fighters[j].Vx * dist / (720f * S);
                        aimY = fighters[j].Y;
                        found = true;
                    }
                }
            }
            if (found) {
                // Math.Max keeps len at least 1, so a target sitting on the muzzle cannot cause a
                // division by zero.
                float len = Math.Max(1f, (float)Math.Sqrt((aimX - muzzleX) * (aimX - muzzleX) + (aimY - muzzleY) * (aimY - muzzleY)));
                HeavyShell shell = new HeavyShell();
                shell.X = muzzleX;
                shell.Y = muzzleY;
                // A life of 3.2 seconds at 720·S gives a range of about 2304·S, which covers the
                // 1700·S search radius.
                shell.Life = 3.2f;
                shell.Owner = ship;
                shell.Vx = (aimX - muzzleX) / len * 720f * S;
                shell.Vy = (aimY - muzzleY) / len * 720f * S;
                heavies.Add(shell);
                Blast(muzzleX, muzzleY, 24);
            }
        }
        for (int i = heavies.Count - 1; i >= 0; i--) {
            HeavyShell shell = heavies[i];
            shell.X += shell.Vx * dt;
            shell.Y += shell.Vy * dt;
            shell.Life -= dt;
            if (rnd.NextDouble() < dt * 40f) {
                AddSpark(shell.X, shell.Y, -shell.Vx * 0.08f, -shell.Vy * 0.08f, 0.35f, IntPtr.Zero);
            }
            bool hit = false;
            // The hit flag limits each shell to one hit: a fighter in the owner's Aggro is checked
            // first, and then the ship loop is skipped.
            for (int k = fighters.Count - 1; k >= 0 && !hit; k--) {
                if (shell.Owner.Aggro.Contains(fighters[k]) && Math.Abs(fighters[k].X - shell.X) < 18f * S && Math.Abs(fighters[k].Y - shell.Y) < 14f * S) {
                    Blast(fighters[k].X, fighters[k].Y, 60);
                    fighters.RemoveAt(k);
                    hit = true;
                }
            }
            for (int k = 0; k < ships.Count && !hit; k++) {
                Capital target = ships[k];
                // Ship targets use the same rule as aiming: V 21, or listed in the owner's Aggro,
                // and State 0.
                if ((target.V == 21 || shell.Owner.Aggro.Contains(target)) && target.State == 0) {
                    float w = shipSpr[target.V, 0].Width * target.Scale;
                    float h = shipSpr[target.V, 0].Height * target.Scale;
                    if (Math.Abs(target.X - shell.X) < w / 2f && Math.Abs(target.Y - shell.Y) < h * 0.42f) {
                        Blast(shell.X, shell.Y, 70);
                        // A ship is destroyed on its third hit. The first two only raise Hits.
                        target.Hits++;
                        if (target.Hits >= 3) {
                            DestroyShip(target);
                        }
                        hit = true;
                    }
                }
            }
            // Removal happens at the current index, which is safe because this loop runs backward.
            if (hit || shell.Life <= 0f) {
                heavies.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Each shell is three centred disks: a faint orange glow of radius 15·S, a bright core of 7·S
    /// and a pale centre of half the core's radius.
    /// </summary>
    void DrawHeavy(Graphics g) {
        for (int i = 0; i < heavies.Count; i++) {
            HeavyShell b = heavies[i];
            float glow = 15f * S;
            float core = 7f * S;
            starBrush.Color = Color.FromArgb(95, 255, 120, 30);
            g.FillEllipse(starBrush, b.X - glow, b.Y - glow, glow * 2f, glow * 2f);
            starBrush.Color = Color.FromArgb(240, 255, 170, 55);
            g.FillEllipse(starBrush, b.X - core, b.Y - core, core * 2f, core * 2f);
            starBrush.Color = Color.FromArgb(255, 255, 248, 215);
            g.FillEllipse(starBrush, b.X - core * 0.5f, b.Y - core * 0.5f, core, core);
        }
    }

    /// <summary>
    /// Firing happens only while curioX is not NaN and fewer than 40 shots exist. At the cap
    /// paintCd keeps falling without being reset, so a shot fires as soon as the count drops.
    /// </summary>
    void UpdatePaint(float dt) {
        if (!float.IsNaN(curioX)) {
            paintCd -= dt;
            if (paintCd <= 0f && paints.Count < 40) {
                paintCd = (float)(0.45 + rnd.NextDouble() * 0.8);
                FirePaint();
            }
        }
        for (int i = paints.Count - 1; i >= 0; i--) {
            PaintShot b = paints[i];
            // Gravity adds 130·S per second to Vy every second, so shots arc downward.
            b.Vy += 130f * S * dt;
            b.X += b.Vx * dt;
            b.Y += b.Vy * dt;
            b.Rot += b.VRot * dt;
            b.Life -= dt;
            // Shots with a nonzero Duel are resolved only by DuelHit and never collide with
            // fighters or ships.
            if (b.Duel != 0) {
                if (DuelHit(b) || b.Life <= 0f) {
                    paints.RemoveAt(i);
                }
                continue;
            }
            bool hit = false;
            for (int k = fighters.Count - 1; k >= 0 && !hit; k--) {
                // A fighter inside a 15·S by 11·S box around the shot is removed with a 34-dot
                // splash in the shot's color.
                if (Math.Abs(fighters[k].X - b.X) < 15f * S && Math.Abs(fighters[k].Y - b.Y) < 11f * S) {
                    PaintSplash(fighters[k].X, fighters[k].Y, b.C, 34);
                    fighters.RemoveAt(k);
                    hit = true;
                }
            }
            for (int k = 0; k < ships.Count && !hit; k++) {
                Capital ship = ships[k];
                // Ships with V 20, V 19 or LinerDesign are skipped. For the others a hit only
                // makes a splash and does not damage the ship.
                if (ship.State == 0 && ship.V != 20 && ship.V != 19 && ship.V != LinerDesign) {
                    float w = shipSpr[ship.V, 0].Width * ship.Scale;
                    float h = shipSpr[ship.V, 0].Height * ship.Scale;
                    if (Math.Abs(ship.X - b.X) < w / 2f && Math.Abs(ship.Y - b.Y) < h * 0.35f) {
                        PaintSplash(b.X, b.Y, b.C, 18);
                        hit = true;
                    }
                }
            }
            // Shots are also dropped once they fall 30 below surf.H. That margin is not multiplied
            // by S.
            if (hit || b.Life <= 0f || b.Y > surf.H + 30) {
                paints.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Picks the nearest fighter within 1000·S, leading its x by its travel at 540·S per second,
    /// then checks ships with the same exclusions as UpdatePaint and aims at their centre with no
    /// lead. With no target the shot goes in a random direction.
    /// </summary>
    void FirePaint() {
        float best = 1000f * S;
        float aimX = 0f;
        float aimY = 0f;
        bool found = false;
        for (int i = 0; i < fighters.Count; i++) {
            float dist = (float)Math.Sqrt((fighters[i].X - curioX) * (fighters[i].X - curioX) + (fighters[i].Y - curioY) * (fighters[i].Y - curioY));
            if (dist < best) {
                best = dist;
                aimX = fighters[i].X + fighters[i].Vx * dist / (540f * S);
                aimY = fighters[i].Y;
                found = true;
            }
        }
        for (int i = 0; i < ships.Count; i++) {
            if (ships[i].State == 0 && ships[i].V != 20 && ships[i].V != 19 && ships[i].V != LinerDesign) {
                float dist = (float)Math.Sqrt((ships[i].X - curioX) * (ships[i].X - curioX) + (ships[i].Y - curioY) * (ships[i].Y - curioY));
                if (dist < best) {
                    best = dist;
                    aimX = ships[i].X;
                    aimY = ships[i].Y;
                    found = true;
                }
            }
        }
        float dirX, dirY;
        if (found) {
            float len = Math.Max(1f, (float)Math.Sqrt((aimX - curioX) * (aimX - curioX) + (aimY - curioY) * (aimY - curioY)));
            dirX = (aimX - curioX) / len;
            dirY = (aimY - curioY) / len;
        } else {
            double ang = rnd.NextDouble() * Math.PI * 2d;
            dirX = (float)Math.Cos(ang);
            dirY = (float)Math.Sin(ang);
        }
        PaintShot p = new PaintShot();
        p.X = curioX;
        p.Y = curioY;
        p.Vx = dirX * 540f * S;
        p.Vy = dirY * 540f * S;
        // rnd.Next(3) is nonzero two times in three, so Kind 0 shots make up about two thirds and
        // Kind 1 about one third.
        p.Kind = rnd.Next(3) != 0 ? 0 : 1;
        p.C = PaintColors[rnd.Next(PaintColors.Length)];
        // Only Kind 1 spins, at 500 to 900 degrees a second in a random direction. Kind 0 keeps
        // VRot at zero.
        p.VRot = p.Kind == 1 ? (float)((rnd.NextDouble() < 0.5 ? -1 : 1) * (500d + rnd.NextDouble() * 400d)) : 0f;
        p.Life = 3.5f;
        paints.Add(p);
    }

    /// <summary>
    /// Throws n dots of color c in random directions at 40·S to 280·S per second. Each lives 0.5 to
    /// 1.1 seconds and is 1.5·S to 4.5·S in size.
    /// </summary>
    void PaintSplash(float x, float y, Color c, int n) {
        for (int i = 0; i < n; i++) {
            double ang = rnd.NextDouble() * Math.PI * 2d;
            float speed = S * (float)(40d + rnd.NextDouble() * 240d);
            SpawnDot(x, y, (float)Math.Cos(ang) * speed, (float)Math.Sin(ang) * speed, (float)(0.5 + rnd.NextDouble() * 0.6), c, S * (float)(1.5 + rnd.NextDouble() * 3d), 420f * S);
        }
    }

    void DrawPaint(Graphics g) {
        for (int i = 0; i < paints.Count; i++) {
            PaintShot b = paints[i];
            starBrush.Color = b.C;
            if (b.Kind == 0) {
                float c = 5.5f * S;
                // The smaller tail disk sits where the shot was 0.018 seconds earlier. At a speed
                // of 540·S that is about 9.7·S behind.
                float tailX = b.X - b.Vx * 0.018f;
                float tailY = b.Y - b.Vy * 0.018f;
                g.FillEllipse(starBrush, tailX - c * 0.55f, tailY - c * 0.55f, c * 1.1f, c * 1.1f);
                g.FillEllipse(starBrush, b.X - c, b.Y - c, c * 2f, c * 2f);
                starBrush.Color = Color.FromArgb(170, 255, 255, 255);
                // A translucent white oval up and to the left of centre is drawn on top of the
                // blob.
                g.FillEllipse(starBrush, b.X - c * 0.5f, b.Y - c * 0.6f, c * 0.7f, c * 0.5f);
            } else {
                // Kind 1 is drawn along its spin angle Rot, not along its velocity: a brown shaft,
                // a grey ferrule and a five-point head filled in the shot's color.
                g.TranslateTransform(b.X, b.Y);
                g.RotateTransform(b.Rot);
                using (Pen shaft = new Pen(Color.FromArgb(150, 95, 50), 2.6f * S)) {
                    g.DrawLine(shaft, -15f * S, 0f, 3f * S, 0f);
                }
                using (Pen ferrule = new Pen(Color.FromArgb(185, 190, 200), 4f * S)) {
                    g.DrawLine(ferrule, 3f * S, 0f, 8f * S, 0f);
                }
                g.FillPolygon(starBrush, new PointF[] {
                    new PointF(8f * S, -3.5f * S),
                    new PointF(15f * S, -2f * S),
                    new PointF(20f * S, 0f),
                    new PointF(15f * S, 2f * S),
                    new PointF(8f * S, 3.5f * S)
                });
                g.ResetTransform();
            }
        }
    }

    /// <summary>
    /// Builds one square sprite 78·S on a side. It uses a dough ring, a wavy icing ring on top and
    /// 44 sprinkles placed by a fixed-seed Random, so every build gives the same layout.
    /// </summary>
    Bitmap MakeDonut() {
        float s = S;
        int size = (int)(78f * s);
        float mid = size / 2f;
        Bitmap bmp = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
        Random sprinkleRnd = new Random(77);
        using (Graphics g = Graphics.FromImage(bmp)) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath dough = new GraphicsPath()) {
                dough.AddEllipse(mid - 37f * s, mid - 37f * s, 74f * s, 74f * s);
                // GraphicsPath fills with the alternate rule by default, so the inner ellipse cuts
                // a hole of radius 13·S through the dough disk of radius 37·S.
                dough.AddEllipse(mid - 13f * s, mid - 13f * s, 26f * s, 26f * s);
                using (LinearGradientBrush br = new LinearGradientBrush(new RectangleF(0f, 0f, size, size), Color.FromArgb(226, 170, 100), Color.FromArgb(150, 92, 45), 60f)) {
                    g.FillPath(br, dough);
                }
            }
            using (GraphicsPath icing = new GraphicsPath()) {
                PointF[] rim = new PointF[36];
                for (int i = 0; i < rim.Length; i++) {
                    double ang = i * Math.PI * 2d / rim.Length;
                    // The icing edge wobbles between 28.4·S and 33.6·S because sin(i·1.9) varies
                    // around the 36 points. Its hole of radius 16·S is wider than the dough hole,
                    // so a band of dough stays visible inside.
                    float r = (31f + 2.6f * (float)Math.Sin(i * 1.9)) * s;
                    rim[i] = new PointF(mid + (float)Math.Cos(ang) * r, mid + (float)Math.Sin(ang) * r);
                }
                icing.AddClosedCurve(rim);
                icing.AddEllipse(mid - 16f * s, mid - 16f * s, 32f * s, 32f * s);
                using (LinearGradientBrush br = new LinearGradientBrush(new RectangleF(0f, 0f, size, size), Color.FromArgb(255, 170, 205), Color.FromArgb(230, 90, 150), 60f)) {
                    g.FillPath(br, icing);
                }
            }
            Color[] sprinkles = new Color[] { Color.White, Color.FromArgb(250, 225, 60), Color.FromArgb(70, 200, 240), Color.FromArgb(120, 225, 110), Color.FromArgb(180, 110, 240) };
            for (int i = 0; i < 44; i++) {
                double ang = sprinkleRnd.NextDouble() * Math.PI * 2d;
                double tilt = sprinkleRnd.NextDouble() * Math.PI;
                // Sprinkles sit 19·S to 29·S from the centre, mostly on the icing. Each is a
                // round-capped stroke 5.6·S long at a random tilt.
                float r = (float)(19d + sprinkleRnd.NextDouble() * 10d) * s;
                float x = mid + (float)Math.Cos(ang) * r;
                float y = mid + (float)Math.Sin(ang) * r;
                float dx = (float)Math.Cos(tilt) * 2.8f * s;
                float dy = (float)Math.Sin(tilt) * 2.8f * s;
                using (Pen pen = new Pen(sprinkles[sprinkleRnd.Next(sprinkles.Length)], 1.8f * s)) {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    g.DrawLine(pen, x - dx, y - dy, x + dx, y + dy);
                }
            }
        }
        return bmp;
    }

    void UpdateOddities(float dt) {
        oddTimer -= dt;
        if (oddTimer <= 0f) {
            // The first two spawns come 14 seconds apart. Later ones come every 30 to 65 seconds.
            oddTimer = oddCount < 2 ? 14f : (float)(30d + rnd.NextDouble() * 35d);
            Oddity o = new Oddity();
            // Kind cycles 0, 1, 2 through oddCount, but on three Kind 1 turns in four it is
            // replaced by 0 or 2 at even odds.
            o.Kind = oddCount++ % 3;
            if (o.Kind == 1 && rnd.NextDouble() < 0.75) {
                o.Kind = rnd.Next(2) == 0 ? 0 : 2;
            }
            int dir = rnd.Next(2) == 0 ? 1 : -1;
            o.Y = S * (float)(90d + rnd.NextDouble() * 210d);
            // Kind 2 appears in place at 15% to 85% of the width with no speed. The other kinds
            // enter 60·S beyond a random edge, moving at 190·S (Kind 0) or 150·S (Kind 1) per
            // second.
            if (o.Kind == 2) {
                o.X = surf.W * (float)(0.15 + rnd.NextDouble() * 0.7);
            } else {
                o.X = dir > 0 ? -60f * S : surf.W + 60f * S;
                o.Vx = dir * S * (o.Kind == 0 ? 190 : 150);
            }
            oddities.Add(o);
        }
        for (int i = oddities.Count - 1; i >= 0; i--) {
            Oddity o = oddities[i];
            o.T += dt;
            if (o.Kind == 2) {
                o.Rot += 150f * dt;
                o.Spawn -= dt;
                // Between 0.9 and 6.2 seconds of age, a Kind 2 launches a fighter every 0.75
                // seconds, in a random direction and within ±17·S of its centre. No fighter is
                // added while 40 already exist.
                if (o.T > 0.9f && o.T < 6.2f && o.Spawn <= 0f && fighters.Count < 40) {
                    o.Spawn = 0.75f;
                    Fighter f = new Fighter();
                    int dir = rnd.Next(2) == 0 ? 1 : -1;
                    f.Side = dir > 0 ? 0 : 1;
                    f.X = o.X;
                    f.BaseY = o.Y + (float)(rnd.NextDouble() - 0.5) * 34f * S;
                    f.Y = f.BaseY;
                    f.Vx = dir * S * 330f;
                    f.Phase = (float)(rnd.NextDouble() * 6.28);
                    f.FireCd = (float)(0.5 + rnd.NextDouble());
                    fighters.Add(f);
                }
                // Removal at 7.2 seconds matches the fade-out window in DrawOddities.
                if (o.T > 7.2f) {
                    oddities.RemoveAt(i);
                }
            } else {
                o.X += o.Vx * dt;
                // About 14 crumbs a second fall from a ring 28·S around the centre of a Kind 1 and
                // drift partly with it.
                if (o.Kind == 1 && rnd.NextDouble() < dt * 14f) {
                    Color[] crumbs = new Color[] { Color.White, Color.FromArgb(250, 225, 60), Color.FromArgb(70, 200, 240), Color.FromArgb(120, 225, 110), Color.FromArgb(180, 110, 240), Color.FromArgb(255, 110, 170) };
                    double ang = rnd.NextDouble() * Math.PI * 2d;
                    SpawnDot(o.X + (float)Math.Cos(ang) * 28f * S, o.Y + (float)Math.Sin(ang) * 28f * S,
                        o.Vx * 0.25f + (float)(rnd.NextDouble() - 0.5) * 50f * S, -(float)(rnd.NextDouble() * 50d) * S,
                        (float)(1.2 + rnd.NextDouble() * 0.9), crumbs[rnd.Next(crumbs.Length)], S * (float)(1.3 + rnd.NextDouble() * 0.9), 430f * S);
                }
                // For Kind 1, Vx/(39·S) is the angular speed in radians of a wheel of radius 39·S,
                // which is half the 78·S sprite, and 57.3 turns it into degrees. The sprite rolls
                // without slipping. Kind 0 turns at a fixed 130 degrees a second.
                o.Rot += o.Kind == 1 ? o.Vx / (39f * S) * 57.3f * dt : 130f * dt;
                // The 90·S exit margin is wider than the 60·S entry offset, so a new entry is
                // never removed on its first frame.
                if (o.X < -90f * S || o.X > surf.W + 90f * S) {
                    oddities.RemoveAt(i);
                }
            }
        }
    }

    void DrawOddities(Graphics g, double t) {
        for (int i = 0; i < oddities.Count; i++) {
            Oddity o = oddities[i];
            if (o.Kind == 1) {
                g.TranslateTransform(o.X, o.Y);
                g.RotateTransform(o.Rot);
                g.DrawImage(donutSpr, -donutSpr.Width / 2f, -donutSpr.Height / 2f, donutSpr.Width, donutSpr.Height);
                g.ResetTransform();
            } else if (o.Kind == 0) {
                // Twelve 22-degree arcs start 30 degrees apart, leaving 8-degree gaps. Each is
                // drawn as a wide faint glow and then a bright line, cycling RingColors by k
                // modulo its length.
                float r = 36f * S;
                for (int k = 0; k < 12; k++) {
                    Color col = RingColors[k % RingColors.Length];
                    float start = o.Rot + k * 30;
                    using (Pen glow = new Pen(Color.FromArgb(80, col), 11f * S)) {
                        g.DrawArc(glow, o.X - r, o.Y - r, r * 2f, r * 2f, start, 22f);
                    }
                    using (Pen line = new Pen(Color.FromArgb(245, col), 4.5f * S)) {
                        g.DrawArc(line, o.X - r, o.Y - r, r * 2f, r * 2f, start, 22f);
                    }
                }
            } else {
                // fade rises over the first 0.7 seconds and falls over the last 0.7 seconds of the
                // 7.2-second life. At T 0.35, fade is 0.5 and r is 26·S. Math.Max keeps the radius
                // above zero at T 0.
                float fade = Math.Min(1f, Math.Min(o.T, 7.2f - o.T) / 0.7f);
                float r = 52f * S * Math.Max(0.02f, fade);
                using (SolidBrush halo = new SolidBrush(Color.FromArgb((int)(55f * fade), 150, 80, 255))) {
                    g.FillEllipse(halo, o.X - r * 1.35f, o.Y - r * 1.35f, r * 2.7f, r * 2.7f);
                }
                using (SolidBrush inner = new SolidBrush(Color.FromArgb((int)(235f * fade), 16, 8, 45))) {
                    g.FillEllipse(inner, o.X - r, o.Y - r, r * 2f, r * 2f);
                }
                for (int ring = 0; ring < 4; ring++) {
                    // Four rings shrink by 20% each, alternate color and spin direction, and carry
                    // three 75-degree arcs each, rotated 35 degrees further per ring.
                    float rr = r * (1f - ring * 0.2f);
                    Color ringCol = ring % 2 == 0 ? Color.FromArgb(0, 225, 255) : Color.FromArgb(200, 90, 255);
                    using (Pen pen = new Pen(Color.FromArgb((int)(240f * fade), ringCol), (3.4f - ring * 0.5f) * S)) {
                        for (int arc = 0; arc < 3; arc++) {
                            g.DrawArc(pen, o.X - rr, o.Y - rr, rr * 2f, rr * 2f, o.Rot * (ring % 2 == 0 ? 1 : -1) + arc * 120 + ring * 35, 75f);
                        }
                    }
                }
                // The core pulses ±20% at 9 radians a second and also scales with fade.
                float core = 8f * S * fade * (1f + 0.2f * (float)Math.Sin(t * 9d));
                using (SolidBrush centre = new SolidBrush(Color.FromArgb((int)(245f * fade), 225, 245, 255))) {
                    g.FillEllipse(centre, o.X - core, o.Y - core, core * 2f, core * 2f);
                }
            }
        }
    }

    /// <summary>
    /// With no hole, holeTimer counts down and a hole is placed. The next countdown of 240 to 480
    /// seconds starts at once but runs only after this hole is gone.
    /// </summary>
    void UpdateHole(float dt) {
        if (hole == null) {
            holeTimer -= dt;
            if (holeTimer > 0f) {
                return;
            }
            holeTimer = (float)(240d + rnd.NextDouble() * 240d);
            hole = new BlackHole();
            hole.X = surf.W * (float)(0.15 + rnd.NextDouble() * 0.7);
            hole.Y = S * (float)(130d + rnd.NextDouble() * 240d);
            return;
        }
        hole.T += dt;
        hole.Next -= dt;
        // During its first 10 seconds a hole takes up to three ships, one every 2.5 to 4.5
        // seconds. Each is the nearest within 1100·S with State 0, V not 20, not LinerDesign and
        // no Partner.
        if (hole.Next <= 0f && hole.Eaten < 3 && hole.T < 10f) {
            hole.Next = (float)(2.5 + rnd.NextDouble() * 2d);
            Capital victim = null;
            float best = 1100f * S;
            foreach (Capital c in ships) {
                if (c.State == 0 && c.V != 20 && c.V != LinerDesign && c.Partner == null) {
                    float dist = (float)Math.Sqrt((c.X - hole.X) * (c.X - hole.X) + (c.Y - hole.Y) * (c.Y - hole.Y));
                    if (dist < best) {
                        best = dist;
                        victim = c;
                    }
                }
            }
            if (victim != null) {
                // The ship is only set to State 6 with T reset and is not removed here.
                victim.State = 6;
                victim.T = 0f;
                hole.Eaten++;
            }
        }
        // Fighters within 260·S are pulled toward the centre at 330·S per second. BaseY is moved,
        // not Y, and a fighter is removed once its distance, measured before this frame's pull, is
        // under 26·S.
        for (int i = fighters.Count - 1; i >= 0; i--) {
            Fighter f = fighters[i];
            float dx = hole.X - f.X;
            float dy = hole.Y - f.Y;
            float dist = Math.Max(1f, (float)Math.Sqrt(dx * dx + dy * dy));
            if (dist > 260f * S) {
                continue;
            }
            f.X += dx / dist * 330f * S * dt;
            f.BaseY += dy / dist * 330f * S * dt;
            if (dist < 26f * S) {
                fighters.RemoveAt(i);
            }
        }
        if (hole.T >= HoleLife) {
            hole = null;
        }
    }

    void DrawHole(Graphics g, double t) {
        if (hole == null) {
            return;
        }
        // fade ramps over 1.2 seconds at both ends of HoleLife. The disk shrinks toward the 0.02
        // floor, and the rim pen stays at least 1.2 wide.
        float fade = Math.Min(1f, Math.Min(hole.T, HoleLife - hole.T) / 1.2f);
        float r = 42f * S * Math.Max(0.02f, fade);
        using (SolidBrush black = new SolidBrush(Color.FromArgb((int)(255f * fade), 0, 0, 0))) {
            g.FillEllipse(black, hole.X - r, hole.Y - r, r * 2f, r * 2f);
        }
        using (Pen edge = new Pen(Color.FromArgb((int)(235f * fade), 235, 235, 240), Math.Max(1.2f, 1.6f * S))) {
            g.DrawEllipse(edge, hole.X - r, hole.Y - r, r * 2f, r * 2f);
        }
    }

    void UpdateIce(float dt) {
        foreach (Capital liner in ships) {
            // The countdown runs only while IceT is above zero. Once it crosses zero the condition
            // fails, so each arming of IceT launches exactly one comet, starting 760·S ahead of
            // the liner and 130·S above it.
            if (liner.V == LinerDesign && liner.State == 0 && liner.IceT > 0f) {
                liner.IceT -= dt;
                if (liner.IceT <= 0f) {
                    IceComet comet = new IceComet();
                    comet.Target = liner;
                    comet.X = liner.X + liner.Dir * 760 * S;
                    comet.Y = liner.Y - 130f * S;
                    ice.Add(comet);
                }
            }
        }
        for (int i = ice.Count - 1; i >= 0; i--) {
            IceComet comet = ice[i];
            Capital target = comet.Target;
            // A comet whose liner has left State 0 is dropped without effect.
            if (target.State != 0) {
                ice.RemoveAt(i);
                continue;
            }
            // The comet homes each frame on the liner's bow, 42% of the drawn width ahead of its
            // centre along Dir, at 470·S per second. Its trail dots drift back along the path.
            float bowX = target.X + target.Dir * shipSpr[target.V, 0].Width * target.Scale * 0.42f;
            float dx = bowX - comet.X;
            float dy = target.Y - comet.Y;
            float dist = Math.Max(1f, (float)Math.Sqrt(dx * dx + dy * dy));
            comet.X += dx / dist * 470f * S * dt;
            comet.Y += dy / dist * 470f * S * dt;
            comet.Rot += 170f * dt;
            if (rnd.NextDouble() < dt * 45f) {
                SpawnDot(comet.X, comet.Y, -dx / dist * 60f * S, -dy / dist * 60f * S, 0.7f, Color.FromArgb(190, 190, 232, 255), S * (float)(2d + rnd.NextDouble() * 3d), 0f);
            }
            // dist is measured before this frame's move, so impact happens on the frame after the
            // comet comes within 30·S.
            if (dist > 30f * S) {
                continue;
            }
            for (int k = 0; k < 45; k++) {
                double ang = rnd.NextDouble() * Math.PI * 2d;
                float speed = S * (float)(60d + rnd.NextDouble() * 260d);
                SpawnDot(comet.X, comet.Y, (float)Math.Cos(ang) * speed, (float)Math.Sin(ang) * speed, (float)(0.6 + rnd.NextDouble() * 0.7), Color.FromArgb(235, 210, 240, 255), S * (float)(1.5 + rnd.NextDouble() * 3d), 260f * S);
            }
            // Wrecks added after index first are treated as this liner's pieces and are given a
            // slow sinking break-up in place of the motion BreakShip set.
            int first = wrecks.Count;
            BreakShip(target);
            for (int k = first; k < wrecks.Count; k++) {
                Wreck w = wrecks[k];
                // A piece is front when it lies ahead of the centre in the direction of travel.
                // With Dir 1 and a piece at X plus 50, the front piece gets Grav 85, Vx +16·S and
                // VRot +15. A rear piece gets Grav 62, Vx −16·S and VRot −10.
                bool front = (w.X - target.X) * target.Dir > 0f;
                w.Quiet = true;
                w.Grav = front ? 85 : 62;
                w.Vy = S * 12f;
                w.Vx = (front ? 1 : -1) * target.Dir * 16 * S;
                w.VRot = (front ? 1 : -1) * target.Dir * (front ? 15 : 10);
            }
            ice.RemoveAt(i);
        }
    }
}
