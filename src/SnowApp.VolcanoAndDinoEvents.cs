/*
 * Draws and updates the volcano, lava bombs, dropped food, hearts, footprints, fireflies and
 * flying snatchers, and runs the timed fight, herd and snatch events. Update methods change the
 * shared lists (foods, hearts, prints, fireflies, fights, pteros, dinoDrops, dinos) and per-dino
 * state, while Draw methods only read them and paint. DinoFree is the common gate: a dino that is
 * in a pack, away, in a fight, on a meal, in a chase or looking is skipped by food assignment and
 * fight pairing, so it does one activity at a time. Event timers count down by dt and fire only at
 * zero, then re-arm with a random delay.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

internal partial class SnowApp {
  /// <summary>
  /// Paints back to front: smoke, crater glow, mountain body, crater, then lava streams, so each
  /// later layer covers the earlier ones.
  /// </summary>
  private void DrawVolcano(Graphics g, double t) {
    float topX, topY, baseW, craterH;
    VolcanoGeo(out topX, out topY, out baseW, out craterH);
    // Eruption covers phase 1 and the first 2.5 s of phase 2, and the summit then shakes by up to
    // 1.6*S sideways.
    bool isErupt = (volPhase == 1) || (volPhase == 2 && volPhaseT < 2.5f);
    if (isErupt) topX += (float)(Math.Sin(t * 70) * 1.6) * S;
    // topYc lies craterH above topY; the mountain gradient spans from topYc down to topY.
    float topYc = topY - craterH;

    // Rauch- und Aschewolken
    for (int i = 0; i < smokes.Count; i++) {
      Smoke sm = smokes[i];
      float life = sm.Life / sm.MaxLife;
      // The alpha fades in as MaxLife - Life grows over its first 1/3 unit and scales down once
      // Life/MaxLife drops below 2/3. For example, ash with MaxLife 4 and Life 2 gives 150 * 0.75
      // * 1 = 112.
      int a = (int)((sm.Ash ? 150 : 70) * Math.Min(1f, life * 1.5f) * Math.Min(1f, (sm.MaxLife - sm.Life) * 3f));
      // Ash is dark grey (70) and steam light grey (150), each with a slight warm tint from the
      // lower green and blue.
      int gg = sm.Ash ? 70 : 150;
      // The clamp keeps Color.FromArgb from throwing if Life leaves the 0..MaxLife range.
      using (var b = new SolidBrush(Color.FromArgb(Math.Max(0, Math.Min(255, a)), gg, gg - 5, gg - 10)))
        g.FillEllipse(b, sm.X - sm.R, sm.Y - sm.R, sm.R * 2f, sm.R * 2f);
    }
    // Lava-Glow am Krater
    if (volHeat > 0.02f) {
      // The radius grows from 40*S at zero heat to 70*S at heat 1, and the pulse swings the
      // brightness between 0.7 and 1.0.
      float gr = 40 * S + volHeat * 30 * S;
      float pulse = 0.85f + 0.15f * (float)Math.Sin(t * 13);
      using (var gp = new GraphicsPath()) {
        gp.AddEllipse(topX - gr, topYc - gr * 0.8f, gr * 2, gr * 1.6f);
        using (var br = new PathGradientBrush(gp)) {
          br.CenterColor = Color.FromArgb((int)(150 * volHeat * pulse), 255, 120, 30);
          br.SurroundColors = new Color[] { Color.FromArgb(0, 255, 80, 0) };
          g.FillPath(br, gp);
        }
      }
    }
    // Berggestalt
    using (GraphicsPath mp = new GraphicsPath()) {
      // The left flank is sampled with the parameter running 1→0 and the right flank 0→1, so the
      // two 13-point polylines meet at their parameter-0 ends to form one outline, and CloseFigure
      // closes it along the base.
      int steps = 12;
      PointF[] left = new PointF[steps + 1], right = new PointF[steps + 1];
      for (int i = 0; i <= steps; i++) {
        left[i] = VolcanoSlope(topX, topY, baseW, craterH, -1, 1f - i / (float)steps);
        right[i] = VolcanoSlope(topX, topY, baseW, craterH, 1, i / (float)steps);
      }
      mp.AddLines(left);
      mp.AddLines(right);
      mp.CloseFigure();
      using (var br = new LinearGradientBrush(
               new RectangleF(topX - baseW / 2, topYc, baseW, craterH + 1),
               Color.FromArgb(120, 92, 72), Color.FromArgb(62, 48, 40), 90f))
        g.FillPath(br, mp);
      // Rinnen
      g.SetClip(mp);
      using (var pen = new Pen(Color.FromArgb(70, 30, 20, 15), 2.2f * S))
        for (int i = -3; i <= 3; i++)
          g.DrawLine(pen, topX + i * 7 * S, topYc + 6 * S, topX + i * 28 * S, topY);
      // A translucent black rectangle from 4*S right of the summit shades the right flank.
      using (var br = new SolidBrush(Color.FromArgb(55, 0, 0, 0)))
        g.FillRectangle(br, topX + 4 * S, topYc, baseW / 2, craterH);
      g.ResetClip();
      // The outline is stroked after the clip is reset so the full stroke width shows, and it is
      // never thinner than 1 pixel.
      using (var pen = new Pen(Color.FromArgb(45, 32, 26), Math.Max(1f, 1.1f * S)))
        g.DrawPath(pen, mp);
    }
    // Krater
    {
      float topW = 38 * S;
      // The lava colour moves from dull brown to bright orange and is fully bright once volHeat
      // reaches about 0.77 (1/1.3).
      Color lava = Lerp(Color.FromArgb(70, 40, 30), Color.FromArgb(255, 170, 50),
                        Math.Min(1f, volHeat * 1.3f));
      using (var b = new SolidBrush(Color.FromArgb(50, 36, 30)))
        g.FillEllipse(b, topX - topW / 2, topYc - 4 * S, topW, 9 * S);
      using (var b = new SolidBrush(lava))
        g.FillEllipse(b, topX - topW / 2 + 4 * S, topYc - 2.2f * S, topW - 8 * S, 5 * S);
    }
    // Lavastrom
    if (volFlow > 0.01f) {
      // po is the cooling progress: 0 in phase 2, rising from 0 to 1 over the first 12 s of phase
      // 3, and 1 in any other phase. At 6 s into phase 3, po is 0.5 and glow is 55.
      float po = volPhase == 2 ? 0f : (volPhase == 3 ? Math.Min(1f, volPhaseT / 12f) : 1f);
      Color stream = Lerp(Color.FromArgb(255, 140, 35), Color.FromArgb(85, 40, 30), po);
      int glow = (int)(110f * (1f - po));
      // There are three streams: side offsets of magnitude 10, 3 and 13, flanks left, right and
      // left, and maximum reach 1, 0.75 and 0.55 of the slope.
      float[] radii = { -10, 3, 13f };
      int[] sides = { -1, 1, -1 };
      float[] maxFr = { 1f, 0.75f, 0.55f };
      for (int k = 0; k < 3; k++) {
        // This equals min(volFlow, maxFr[k]). With volFlow 0.6 the reaches are 0.6, 0.6 and 0.55.
        float frac = Math.Min(1f, volFlow / maxFr[k]) * maxFr[k];
        if (frac < 0.02f) continue;
        int steps = 14;
        PointF[] pts = new PointF[steps + 1];
        for (int i = 0; i <= steps; i++) {
          float fr = frac * i / steps;
          PointF sl = VolcanoSlope(topX, topY, baseW, craterH, sides[k], fr * 0.92f);
          // Only the magnitude of radii is used here. The sideways push points against the flank
          // side and shrinks to 40% of its size at the far end, and the sine term adds a wobble of
          // ±2*S.
          float normal = -sides[k] * (radii[k] < 0 ? -radii[k] : radii[k]) * S * (1f - fr * 0.6f) * 0.6f;
          pts[i] = new PointF(
            sl.X + normal + (float)Math.Sin(fr * 14 + k) * 2f * S,
            sl.Y + 3f * S);
        }
        // A wide translucent halo is drawn under the stream while it is hot. It disappears once po
        // passes about 0.955, where glow drops to 5 or below.
        if (glow > 5) {
          using (var p = new Pen(Color.FromArgb(glow, 255, 120, 30), 9f * S)) {
            p.LineJoin = LineJoin.Round; g.DrawLines(p, pts);
          }
        }
        using (var p = new Pen(stream, 4.2f * S)) {
          p.LineJoin = LineJoin.Round; p.StartCap = p.EndCap = LineCap.Round; g.DrawLines(p, pts);
        }
      }
    }
  }

  private static Color Lerp(Color a, Color b, float u) {
    // u is clamped to 0..1, then each channel including alpha is blended linearly and truncated;
    // blending black to white at 0.5 gives 127.
    u = Math.Max(0f, Math.Min(1f, u));
    return Color.FromArgb((int)(a.A + (b.A - a.A) * u), (int)(a.R + (b.R - a.R) * u),
                          (int)(a.G + (b.G - a.G) * u), (int)(a.B + (b.B - a.B) * u));
  }

  private void DrawLavaBombs(Graphics g) {
    for (int i = 0; i < bombs.Count; i++) {
      LavaBomb b = bombs[i];
      // Bombs with a positive Delay are not drawn yet.
      if (b.Delay > 0) continue;
      // Each bomb is drawn as a halo of radius 2.2R, a dark body and an off-centre bright core.
      using (var h = new SolidBrush(Color.FromArgb(100, 255, 120, 30)))
        g.FillEllipse(h, b.X - b.R * 2.2f, b.Y - b.R * 2.2f, b.R * 4.4f, b.R * 4.4f);
      using (var d = new SolidBrush(Color.FromArgb(80, 45, 35)))
        g.FillEllipse(d, b.X - b.R, b.Y - b.R, b.R * 2f, b.R * 2f);
      using (var c = new SolidBrush(Color.FromArgb(255, 170, 50)))
        g.FillEllipse(c, b.X - b.R * 0.5f, b.Y - b.R * 0.6f, b.R * 0.9f, b.R * 0.8f);
    }
  }

  private bool IsNight() {
    // Uses the local clock, so the hours 20–23 and 0–5 count as night.
    int h = DateTime.Now.Hour;  // 20-06 Uhr gilt als Nacht
    return h >= 20 || h < 6;
  }

  private bool DinoFree(Dino d) {
    return !d.Pack && d.Away <= 0 && d.Fight == null && d.Meal == null
        && d.Chase == null && d.LookT <= 0;
  }

  private void UpdateFoods(float dt) {
    // The loop runs backwards so RemoveAt never skips an entry.
    for (int i = foods.Count - 1; i >= 0; i--) {
      DinoFood f = foods[i];
      Win w = FindWin(f.H);
      if (w == null || w.Maximized) { foods.RemoveAt(i); continue; }
      if (!f.Landed) {
        // Unlanded food falls with acceleration 900*S until Drop reaches 0.
        f.Vy += 900 * S * dt;
        f.Drop -= f.Vy * dt;
        if (f.Drop <= 0) { f.Drop = 0; f.Landed = true; }
      }
      // A stale claim is cleared if the eater has left dinos or is now on another meal.
      if (f.Eater != null && (!dinos.Contains(f.Eater) || f.Eater.Meal != f)) f.Eater = null;
      f.Wait += dt;
      if (f.Eater == null) {
        Dino best = null;
        float bd = float.MaxValue;
        // Picks the free dino with the same H and a matching MeatEater result whose Dx is closest
        // to the food's.
        foreach (Dino d in dinos) {
          if (d.H != f.H || !DinoFree(d)) continue;
          if (MeatEater(d.Kind) != f.Meat) continue;
          float dd = Math.Abs(d.Dx - f.Dx);
          if (dd < bd) { bd = dd; best = d; }
        }
        // If nobody matched after 2 s and the food has landed, a random free adult of the right
        // diet from another window is moved here. On a taskbar it is placed 40*S beyond the edge
        // nearer the food, otherwise 30*S inside that edge; with width 1000 and food at Dx 300,
        // that is the left edge.
        if (best == null && f.Wait > 2f && f.Landed) {
          // ist niemand auf diesem Fenster: ein zufaelliger Passender von anderswo kommt herbei
          List<Dino> cand = new List<Dino>();
          foreach (Dino d in dinos)
            if (d.H != f.H && !d.Baby && DinoFree(d) && MeatEater(d.Kind) == f.Meat) cand.Add(d);
          if (cand.Count > 0) {
            best = cand[rnd.Next(cand.Count)];
            best.H = f.H;
            best.Dx = f.Dx < w.R.Width / 2f ? -40 * S : w.R.Width + 40 * S;
            if (!w.Taskbar) best.Dx = f.Dx < w.R.Width / 2f ? 30 * S : w.R.Width - 30 * S;
          }
        }
        if (best != null) {
          // Both links are set together; the check above depends on f.Eater.Meal pointing back to
          // f.
          best.Meal = f; best.Sleeping = false;
          f.Eater = best;
        }
      }
      // Wait keeps growing even while claimed, but only unclaimed food older than 30 s is
      // discarded.
      if (f.Eater == null && f.Wait > 30f) foods.RemoveAt(i);
    }
  }

  private void DrawFood(Graphics g, DinoFood f, Rectangle r) {
    float x = r.Left + f.Dx, y = r.Top - f.Drop;
    // The drawing shrinks from S to 0.45*S as f.Left goes from 1 to 0, and negative Left is
    // treated as 0.
    float sc = S * (0.45f + 0.55f * Math.Max(0f, f.Left));
    if (f.Meat) {
      using (var b = new SolidBrush(Color.FromArgb(245, 240, 225))) {
        // Meat is drawn as a bone shaft and two knobs, then the shaded meat ellipse and a
        // highlight.
        g.FillRectangle(b, x + 2 * sc, y - 6 * sc, 9 * sc, 3 * sc);
        g.FillEllipse(b, x + 9 * sc, y - 8.5f * sc, 4 * sc, 4 * sc);
        g.FillEllipse(b, x + 9 * sc, y - 5 * sc, 4 * sc, 4 * sc);
      }
      using (var b = new LinearGradientBrush(new RectangleF(x - 10 * sc, y - 11 * sc, 14 * sc, 11 * sc),
               Color.FromArgb(205, 95, 70), Color.FromArgb(135, 50, 35), 90f))
        g.FillEllipse(b, x - 10 * sc, y - 11 * sc, 15 * sc, 11 * sc);
      using (var b = new SolidBrush(Color.FromArgb(90, 255, 220, 200)))
        g.FillEllipse(b, x - 7 * sc, y - 9.5f * sc, 6 * sc, 3 * sc);
    } else {
      Color[] cols = { Color.FromArgb(95, 170, 70), Color.FromArgb(60, 135, 50),
                       Color.FromArgb(130, 190, 80) };
      float[] ang = { -35, 0, 35 };
      for (int i = 0; i < 3; i++) {
        // Each leaf is rotated about its base by -35, 0 or 35 degrees. ResetTransform after each
        // leaf is needed because Translate and Rotate add to the current transform.
        g.TranslateTransform(x, y - 2 * sc);
        g.RotateTransform(ang[i]);
        using (var b = new SolidBrush(cols[i]))
          g.FillEllipse(b, -3.5f * sc, -15 * sc, 7 * sc, 15 * sc);
        using (var p = new Pen(Color.FromArgb(120, 30, 70, 25), Math.Max(0.8f, 0.6f * sc)))
          g.DrawLine(p, 0, -1 * sc, 0, -13 * sc);
        g.ResetTransform();
      }
    }
  }

  private void UpdateSmallStuff(float dt) {
    for (int i = hearts.Count - 1; i >= 0; --i) {
      Heart h = hearts[i];
      h.Life -= dt;
      // Hearts rise at 38*S per second and sway sideways on a sine.
      h.Y -= 38 * S * dt;
      h.Phase += dt * 4;
      h.X += (float)Math.Sin(h.Phase) * 12 * S * dt;
      if (h.Life <= 0) hearts.RemoveAt(i);
    }
    for (int i = prints.Count - 1; i >= 0; --i) {
      prints[i].Life -= dt;
      if (prints[i].Life <= 0 || FindWin(prints[i].H) == null) prints.RemoveAt(i);
    }
    // intensity must be 0–2 and gives 14, 24 or 38 fireflies at night; by day the target is 0.
    int want = IsNight() ? new int[] { 14, 24, 38 }[intensity] : 0;
    // At most one firefly is added or removed per frame, with chance dt*4 or dt*2; at dt 0.016
    // that is 6.4% or 3.2%. Removal takes the oldest first.
    if (fireflies.Count < want && rnd.NextDouble() < dt * 4) {
      Firefly f = new Firefly();
      f.X = (float)(rnd.NextDouble() * surf.W);
      f.Y = surf.H * (0.35f + (float)rnd.NextDouble() * 0.55f);
      f.Phase = (float)(rnd.NextDouble() * 6.28);
      fireflies.Add(f);
    } else if (fireflies.Count > want && rnd.NextDouble() < dt * 2) {
      fireflies.RemoveAt(0);
    }
    foreach (Firefly f in fireflies) {
      // The phase speed ranges from 1.5 to 2.5, depending on the fractional part of the phase.
      f.Phase += dt * (1.5f + (f.Phase % 1f));
      f.Vx += (float)(rnd.NextDouble() - 0.5) * 120 * S * dt;
      f.Vy += (float)(rnd.NextDouble() - 0.5) * 120 * S * dt;
      // The random-walk velocity is capped at 32*S.
      float sp = (float)Math.Sqrt(f.Vx * f.Vx + f.Vy * f.Vy), mx = 32 * S;
      if (sp > mx) { f.Vx *= mx / sp; f.Vy *= mx / sp; }
      f.X += f.Vx * dt; f.Y += f.Vy * dt;
      // Fireflies are nudged back into the band from 25% of the height down to H - 50*S, and they
      // wrap horizontally.
      if (f.Y < surf.H * 0.25f) f.Vy += 30 * S * dt;
      if (f.Y > surf.H - 50 * S) f.Vy -= 30 * S * dt;
      if (f.X < 0) f.X += surf.W;
      if (f.X > surf.W) f.X -= surf.W;
    }
  }

  private void DrawHearts(Graphics g) {
    foreach (Heart h in hearts) {
      // Hearts fade out over their last 0.5 s and are built from two circles and a triangle.
      float a = Math.Min(1f, h.Life / 0.5f), s = 5 * S;
      using (var b = new SolidBrush(Color.FromArgb((int)(235 * a), 245, 90, 130))) {
        g.FillEllipse(b, h.X - s, h.Y - s * 0.6f, s * 1.1f, s * 1.1f);
        g.FillEllipse(b, h.X - s * 0.1f, h.Y - s * 0.6f, s * 1.1f, s * 1.1f);
        g.FillPolygon(b, new PointF[] {
          new PointF(h.X - s * 0.95f, h.Y + s * 0.05f),
          new PointF(h.X + s * 0.95f, h.Y + s * 0.05f),
          new PointF(h.X, h.Y + s * 1.1f) });
      }
    }
  }

  private void DrawPrints(Graphics g, IntPtr h, Rectangle r) {
    foreach (Print pr in prints) {
      if (pr.H != h) continue;
      // Prints fade over their last 2.5 s, and the three toe dots sit on the side given by Dir.
      float a = Math.Min(1f, pr.Life / 2.5f);
      float k = S * pr.K;
      float x = r.Left + pr.Dx, y = r.Top - 1.6f * S;
      using (var b = new SolidBrush(Color.FromArgb((int)(110 * a), 70, 50, 35))) {
        g.FillEllipse(b, x - 5 * k, y - 1.6f * k, 10 * k, 3.2f * k);
        for (int i = -1; i <= 1; i++)
          g.FillEllipse(b, x + pr.Dir * 5.5f * k - 1.1f * k, y + i * 1.5f * k - 1.6f * k, 2.2f * k, 1.8f * k);
      }
    }
  }

  private void DrawFireflies(Graphics g) {
    foreach (Firefly f in fireflies) {
      // Brightness follows a sine between 0 and 1, and nearly dark fireflies are skipped.
      float b = 0.5f + 0.5f * (float)Math.Sin(f.Phase * 2.2f);
      if (b < 0.08f) continue;
      using (var br = new SolidBrush(Color.FromArgb((int)(70 * b), 210, 255, 90)))
        g.FillEllipse(br, f.X - 9 * S, f.Y - 9 * S, 18 * S, 18 * S);
      using (var br = new SolidBrush(Color.FromArgb((int)(240 * b), 235, 255, 150)))
        g.FillEllipse(br, f.X - 2 * S, f.Y - 2 * S, 4 * S, 4 * S);
    }
  }

  private void UpdateFights(float dt) {
    fightTimer -= dt;
    // A new fight starts only when none is running. After a failed search the next try comes in 15
    // s, after a success in 70–150 s.
    if (fightTimer <= 0 && fights.Count == 0) {
      fightTimer = 15f;
      List<Dino> cand = new List<Dino>();
      foreach (Dino d in dinos)
        if (!d.Baby && d.Kind != 4 && d.Kind != FireDino && DinoFree(d) && !d.Sleeping) cand.Add(d);
      Dino a = null, b = null;
      // Takes the first pair on the same window that is between 90*S and 900*S apart; the outer
      // loop stops once a is set.
      for (int i = 0; i < cand.Count && a == null; i++)
        for (int j = i + 1; j < cand.Count; j++)
          if (cand[i].H == cand[j].H && Math.Abs(cand[i].Dx - cand[j].Dx) > 90 * S
              && Math.Abs(cand[i].Dx - cand[j].Dx) < 900 * S) {
            a = cand[i]; b = cand[j]; break;
          }
      if (a != null) {
        fightTimer = 70f + (float)(rnd.NextDouble() * 80);
        DinoFight fg = new DinoFight();
        fg.A = a; fg.B = b;
        a.Fight = fg; b.Fight = fg;
        fights.Add(fg);
      }
    }
    for (int fi = fights.Count - 1; fi >= 0; fi--) {
      DinoFight fg = fights[fi];
      Dino a = fg.A, b = fg.B;
      // The fight is abandoned if either dino is gone, they are on different windows, either is
      // away, a is looking, or the approach has taken over 14 s.
      if (!dinos.Contains(a) || !dinos.Contains(b) || a.H != b.H
          || a.Away > 0 || b.Away > 0 || a.LookT > 0
          || (fg.Stage == 0 && fg.T > 14)) {
        a.Fight = null; b.Fight = null; fights.RemoveAt(fi); continue;
      }
      fg.T += dt;
      int dirTo = b.Dx >= a.Dx ? 1 : -1;
      a.FightDir = dirTo; b.FightDir = -dirTo;
      float dist = Math.Abs(b.Dx - a.Dx);
      // The dinos count as met at 0.36 of the sum of their scaled sprite widths.
      float meet = (dinoSpr[a.Kind].Width * a.Scale + dinoSpr[b.Kind].Width * b.Scale) * 0.36f;
      a.Sleeping = b.Sleeping = false;
      switch (fg.Stage) {
        case 0: // laufen aufeinander zu
          a.FightSp = a.Speed * 1.6f; b.FightSp = b.Speed * 1.6f;
          if (dist <= meet) { fg.Stage = 1; fg.T = 0; a.RoarT = 1.2f; b.RoarT = 1.2f; }
          break;
        case 1: // anbruellen
          a.FightSp = b.FightSp = 0;
          if (fg.T > 1.4f) { fg.Stage = 2; fg.T = 0; fg.Hits = 0; }
          break;
        case 2: { // hauen und ausweichen
          // Each 0.85 s round backs off at -110*S for 0.3 s, then lunges at 380*S until within 70%
          // of meet, then holds.
          float vel;
          if (fg.T < 0.3f) vel = -110 * S;
          else if (fg.T < 0.55f) vel = (dist > meet * 0.7f) ? 380 * S : 0;
          else vel = 0;
          a.FightSp = vel; b.FightSp = vel;
          // The hit fires once per round, in the frame whose time crosses 0.55.
          if (fg.T >= 0.55f && fg.T - dt < 0.55f) {
            // der Hieb: mittig im Abstand, Erdpartikel fliegen hoch
            float ix = (a.X + b.X) / 2;
            Blast(ix, a.Y - 18 * S, 14);
            for (int i = 0; i < 14; i++) {
              // Angles lie in (-π, 0], so with y growing downward the dirt flies upward.
              double an = -Math.PI * rnd.NextDouble();
              float sp = S * (float)(40 + rnd.NextDouble() * 120);
              SpawnDot(ix, a.Y - 2 * S, (float)Math.Cos(an) * sp, (float)Math.Sin(an) * sp,
                       0.6f, Color.FromArgb(160, 135, 105), S * 2.5f, 300 * S);
            }
            a.JumpV = -160 * S; a.JumpY = -1f;
            b.JumpV = -160 * S; b.JumpY = -1f;
            fg.Hits++;
          }
          if (fg.T > 0.85f) { fg.T = 0; if (fg.Hits >= 3) fg.Stage = 3; }
          break;
        }
        case 3: { // Entscheidung: einer gewinnt, der andere rennt weg
          // The loser is chosen at random, panics for 3 and faces away from the winner; the winner
          // roars and jumps higher.
          Dino l = rnd.Next(2) == 0 ? a : b, w = (l == a ? b : a);
          a.Fight = null; b.Fight = null;
          l.Panic = 3f; l.Dir = (l.Dx >= w.Dx) ? 1 : -1;
          w.RoarT = 1.1f; w.JumpV = -300 * S; w.JumpY = -1f;
          fights.RemoveAt(fi);
          break;
        }
      }
    }
  }

  private void UpdateHerd(float dt) {
    herdTimer -= dt;
    if (herdTimer > 0) return;
    // Every 150–270 s a herd of five, alternating adult and baby, enters a random taskbar window
    // from off the edge it walks from. Spacing is 120*S after an adult and 70*S after a baby, so
    // the offsets are 0, 120, 190, 310 and 380 times S.
    herdTimer = 150f + (float)(rnd.NextDouble() * 120);
    List<Win> cand = new List<Win>();
    foreach (Win x in wins) if (x.Taskbar) cand.Add(x);
    if (cand.Count == 0) return;
    Win w = cand[rnd.Next(cand.Count)];
    int dir = rnd.Next(2) == 0 ? 1 : -1;
    bool[] who = { false, true, false, true, false };
    float off = 0;
    for (int i = 0; i < who.Length; i++) {
      SpawnDino(w, dir > 0 ? -90 * S : w.R.Width + 90 * S, who[i]);
      // This relies on SpawnDino appending the new dino to the end of dinos.
      Dino d = dinos[dinos.Count - 1];
      if (!who[i]) kindCycle--;
      d.Kind = 2; d.Pack = true; d.Dir = dir;
      d.TurnT = 1000; d.Scale = who[i] ? 0.4f : 0.8f + (float)(rnd.NextDouble() * 0.15);
      d.Speed = S * 32f;
      d.Dx -= dir * off; off += (who[i] ? 70 : 120) * S;
    }
  }

  private void UpdateSnatch(float dt) {
    snatchTimer -= dt;
    if (snatchTimer > 0) return;
    // Every 80–160 s, with a 75% chance when any eligible baby exists, a pterosaur hunts a baby;
    // otherwise one crosses carrying an egg.
    snatchTimer = 80f + (float)(rnd.NextDouble() * 80);
    List<Dino> babies = new List<Dino>();
    foreach (Dino d in dinos)
      if (d.Baby && !d.Pack && d.Away <= 0 && d.Meal == null) babies.Add(d);
    Ptero p = new Ptero();
    p.Snatch = true; p.Scale = 1.1f;
    if (babies.Count > 0 && rnd.NextDouble() < 0.75) {
      p.Target = babies[rnd.Next(babies.Count)];
      // The hunter enters from the screen edge on the target's half.
      int dir = p.Target.X < surf.W / 2 ? 1 : -1;
      p.X = dir > 0 ? -60 * S : surf.W + 60 * S;
      p.Y = 60 * S;
      p.Vx = dir * 260 * S;
    } else {
      int dir = rnd.Next(2) == 0 ? 1 : -1;
      p.Carry = 2;                       // traegt ein Ei
      p.X = dir > 0 ? -60 * S : surf.W + 60 * S;
      p.BaseY = S * (float)(140 + rnd.NextDouble() * 200);
      p.Y = p.BaseY;
      p.Vx = dir * 190 * S;
    }
    pteros.Add(p);
  }

  private bool MoveSnatcher(Ptero p, float dt) {
    p.Phase += dt * 9;
    if (p.Target != null) {
      Dino t = p.Target;
      // If the target is gone or away, the hunter gives up and climbs.
      if (!dinos.Contains(t) || t.Away > 0) { p.Target = null; p.Vy = -150 * S; }
      else {
        float tx = t.X, ty = t.Y - 16 * S;   // knapp ueber dem Baby
        float dx = tx - p.X, dy = ty - p.Y, dd = (float)Math.Sqrt(dx * dx + dy * dy);
        float v = 330 * S;
        // The hunter flies straight at 330*S toward a point 16*S above the baby. Vx does not move
        // it here, but keeps a sign toward the target for later straight flight.
        if (dd > 1f) { p.X += dx / dd * v * dt; p.Y += dy / dd * v * dt; }
        p.Vx = (dx >= 0 ? 1 : -1) * 250 * S;
        // Within 14*S the baby is removed from dinos and its kind and scale are kept for a later
        // drop. Non-pack dinos within 300*S by 150*S roar and wake.
        if (dd < 14 * S) {                   // gepackt
          p.Carry = 1; p.CarryKind = t.Kind; p.CarryScale = t.Scale;
          dinos.Remove(t); p.Target = null; p.Vy = -170 * S;
          foreach (Dino d in dinos)
            if (Math.Abs(d.X - t.X) < 300 * S && Math.Abs(d.Y - t.Y) < 150 * S && !d.Pack) {
              d.RoarT = 0.9f; d.Sleeping = false;
            }
        }
      }
    } else if (p.Carry == 2 && p.Vy == 0) {
      p.X += p.Vx * dt;
      p.Y = p.BaseY + (float)Math.Sin(p.Phase * 0.15f) * 25 * S;  // geradeaus, sanft schwebend
    } else {
      p.X += p.Vx * dt; p.Y += p.Vy * dt;
      // Near the top the climb is damped toward 0 and never turns downward; Vy -220*S stops after
      // 1.1 s.
      if (p.Y < 90 * S) p.Vy = Math.Min(0, p.Vy + 200 * S * dt);
    }
    // Returns whether the pterosaur is still within 110*S of the screen.
    return p.X >= -110 * S && p.X <= surf.W + 110 * S;
  }

  private void DropFromPtero(Ptero p) {
    // Does nothing when nothing is carried; otherwise Carry 2 drops an egg and any other value a
    // baby with the stored kind and scale.
    if (p.Carry == 0) return;
    DropItem d = new DropItem();
    d.X = p.X; d.Y = p.Y + 20 * S;
    d.Egg = (p.Carry == 2);
    d.Kind = p.CarryKind; d.Scale = p.CarryScale;
    dinoDrops.Add(d);
    p.Carry = 0; p.Vy = -220 * S;
    if (p.Vx == 0) p.Vx = 200 * S;   // damit er weiterfliegt
  }
}
