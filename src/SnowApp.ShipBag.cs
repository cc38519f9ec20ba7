/*
 * Builds a shuffled order of ship designs from a seed, so the same seed always gives the same
 * order. It stores the seed and read position in the registry so the sequence continues after a
 * restart.
 */
using System;
using Microsoft.Win32;

partial class SnowApp
{
    void BuildShipBag()
    {
        shipBag.Clear();
        for (int m = 0; m < ShipDesigns; m++)
        {
            if (m == 21) continue;                    // kommt nicht vor
            if (m == LinerDesign) continue;           // der Luxusliner kommt eigens
            if (m == FireDesign) continue;            // kommt nicht in die Reihe
            shipBag.Add(m);
        }
        // Fisher-Yates shuffle with its own Random, so the order depends only on bagSeed and the
        // design list, not on rnd.
        Random rg = new Random(bagSeed);
        for (int i = shipBag.Count - 1; i > 0; i--)
        {
            int j = rg.Next(i + 1);
            int tmp = shipBag[i];
            shipBag[i] = shipBag[j];
            shipBag[j] = tmp;
        }
    }

    // Reihenfolge und Stelle merken, damit ein Neustart nicht von vorn anfaengt
    void SaveShipBag()
    {
        // Registry errors are swallowed; the position is then simply not stored.
        try
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath))
            {
                k.SetValue("SchiffSeed", bagSeed, RegistryValueKind.DWord);
                k.SetValue("SchiffPos", bagPos, RegistryValueKind.DWord);
            }
        }
        catch { }
    }
}
