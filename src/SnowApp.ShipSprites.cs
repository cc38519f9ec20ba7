/*
 * Lazily creates each design's sprite pair, normal and mirrored, and picks the next design to
 * show. Generated designs count toward a cache limit, and ones no ship uses are released.
 * NextShipDesign returns two fixed designs once each. After that it loads the stored bag state on
 * first use, walks the shuffled bag and reshuffles with a new seed when the bag runs out, saving
 * the position after every pick.
 */

partial class SnowApp
{
    void EnsureShipSprite(int v)
    {
        if (shipSpr[v, 0] != null) return;
        shipSpr[v, 0] = MakeShip(v);
        shipSpr[v, 1] = (System.Drawing.Bitmap)shipSpr[v, 0].Clone();
        shipSpr[v, 1].RotateFlip(System.Drawing.RotateFlipType.RotateNoneFlipX);

        // Only generated designs from 22 up, except 47, the liner and the fire design, count
        // toward the limit.
        if (v >= 22 && v != 47 && v != LinerDesign && v != FireDesign)
        {
            loadedGenerated.Add(v);
            if (loadedGenerated.Count > 40)
            {
                // Above 40 loaded, every design not used by a ship is freed except the one just
                // made. The loop walks backwards so RemoveAt skips nothing.
                for (int k = loadedGenerated.Count - 1; k >= 0; k--)
                {
                    int id = loadedGenerated[k];
                    if (id == v) continue;
                    bool used = false;
                    foreach (Capital cc in ships) if (cc.V == id) { used = true; break; }
                    if (used) continue;
                    shipSpr[id, 0].Dispose();
                    shipSpr[id, 1].Dispose();
                    shipSpr[id, 0] = null;
                    shipSpr[id, 1] = null;
                    loadedGenerated.RemoveAt(k);
                }
            }
        }
    }

    int NextShipDesign()
    {
        if (!newCarShown)
        {
            newCarShown = true;
            return 20;
        }
        if (!ringShown)
        {
            ringShown = true;
            return 47;
        }

        // A negative bagPos means the stored state has not been read yet. A zero seed means
        // nothing was stored, so a fresh one from 1 up is drawn.
        if (bagPos < 0)
        {
            bagSeed = 0;
            bagPos = 0;
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegPath))
                {
                    bagSeed = (int)k.GetValue("SchiffSeed", 0);
                    bagPos = (int)k.GetValue("SchiffPos", 0);
                }
            }
            catch { }
            if (bagSeed == 0) bagSeed = rnd.Next(1, int.MaxValue);
            BuildShipBag();
        }
        // A used-up bag, or a stored position past its end, starts a new shuffle.
        if (bagPos >= shipBag.Count)
        {
            bagSeed = rnd.Next(1, int.MaxValue);
            bagPos = 0;
            BuildShipBag();
        }
        int pick = shipBag[bagPos++];
        SaveShipBag();
        return pick;
    }
}
