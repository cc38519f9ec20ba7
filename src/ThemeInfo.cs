/*
 * Holds one theme's id, name, description, availability, accent colour, optional text and an
 * int-to-Bitmap icon factory.
 */
using System;
using System.Drawing;

// --- Themen-Metadaten -------------------------------------------------------
class ThemeInfo
{
    public string Id, Name, Desc;
    public bool Available;
    public Func<int,Bitmap> Icon;
    public Color Accent;
    public string ExtraText; // optionaler Zusatztext
}
