namespace RoterFaden.Gliederung;

public static class Zwischenablagebild
{
    private const int BiRgb = 0;
    private const int BiBitfields = 3;           // 16/32-Bit-Fassungen

    public static Bildpunkte? AusDib(byte[] dib)
    {
        // 40 bytes is the smallest header accepted below, so every fixed-offset read that follows
        // stays in range.
        if (dib.Length < 40)                                                return null;

        int groesse = BitConverter.ToInt32(dib, 0);
        int breite = BitConverter.ToInt32(dib, 4);
        int hoehe = BitConverter.ToInt32(dib, 8);                               // <0: von oben nach unten
        short bitTiefe = BitConverter.ToInt16(dib, 14);
        int kompression = BitConverter.ToInt32(dib, 16);

        if (groesse != 40 && groesse != 108 && groesse != 124)              return null;
        // The 32768 limit keeps breite * hoch * 4 below int overflow when the output array is
        // sized.
        if (breite <= 0 || hoehe == 0 || breite > 32768 || Math.Abs(hoehe) > 32768) return null;
        if (bitTiefe != 24 && bitTiefe != 32)                               return null;
        if (kompression != BiRgb && kompression != BiBitfields)             return null;
        if (kompression == BiBitfields && bitTiefe != 32)                   return null;

        // BI_BITFIELDS nach einem 40-Byte-Kopf: die Farbmasken folgen nach dem Kopf (BMP-Weise)
        int pixelBeginn = groesse;
        if (kompression == BiBitfields)
        {
            // The masks are read at offset 40 even for 108- and 124-byte headers, where that is
            // also where they sit.
            if (dib.Length < 40 + 12)                                       return null;
            uint maskeRot = BitConverter.ToUInt32(dib, 40);
            uint maskeGruen = BitConverter.ToUInt32(dib, 44);
            uint maskeBlau = BitConverter.ToUInt32(dib, 48);
            // Standardmasken von 32 Bit (BGRA); andere Anordnungen lesen wir nicht
            if (maskeRot != 0x00FF0000 || maskeGruen != 0x0000FF00 || maskeBlau != 0x000000FF)
                return null;
            // Only a 40-byte header needs the 12 mask bytes skipped; the larger headers hold the
            // masks themselves, so pixels start right after them.
            if (groesse == 40)
                pixelBeginn += 12;                                          // nur bei BITMAPINFOHEADER: Masken liegen nach dem Kopf
        }

        int hoch = Math.Abs(hoehe);
        bool vonUnten = hoehe > 0;                                          // positive Hoehe: Vorlage steht auf dem Kopf

        // Row stride rounds each row up to a multiple of 4 bytes; e.g. width 3 at 24 bits gives
        // (72+31)/32*4 = 12 bytes, of which 9 hold pixels.
        int zeile = ((breite * bitTiefe + 31) / 32) * 4;                    // je Zeile auf 4 Byte, rechts ggfs. Fuellung
        long vorhanden = dib.Length - pixelBeginn;
        // Checked in long so that stride times height cannot overflow before the comparison; every
        // source byte read in the loop lies inside this range.
        if (vorhanden < (long)zeile * hoch)                                 return null;

        byte[] bgra = new byte[breite * hoch * 4];
        bool alphaBenutzt = false;

        for (int reihe = 0; reihe < hoch; reihe++)
        {
            // Bottom-up sources are read from their last stored row so that row 0 of the output is
            // always the top row.
            int quelle = pixelBeginn + (vonUnten ? hoch - 1 - reihe : reihe) * zeile;
            int ziel = reihe * breite * 4;                                  // Zielzeilen stehen von oben nach unten

            for (int r = 0; r < breite; r++)
            {
                // Source pixels are 3 or 4 bytes wide, the output always 4; 24-bit input gets
                // alpha 255.
                int q = quelle + r * (bitTiefe / 8);
                int z = ziel + r * 4;

                bgra[z] = dib[q];                                           // B
                bgra[z + 1] = dib[q + 1];                                   // G
                bgra[z + 2] = dib[q + 2];                                   // R

                if (bitTiefe == 32)
                {
                    bgra[z + 3] = dib[q + 3];
                    if (dib[q + 3] != 0)
                        alphaBenutzt = true;
                }
                else
                {
                    bgra[z + 3] = 255;
                }
            }
        }

        // 32-Bit-Fassungen ohne jede Deckkraft nutzen das Alpha-Byte nicht: sonst
        // bliebe das ganze Bild unsichtbar
        if (bitTiefe == 32 && !alphaBenutzt)
            VollDeckend(bgra);                                              // fehlende Deckkraft auf undurchsichtig aufrechnen

        return new Bildpunkte(breite, hoch, bgra);
    }

    /// <summary>Traegt kein Bildpunkt Deckkraft, wird das Alpha-Byte ueberall auf
    /// undurchsichtig gesetzt. Liefert true, wenn so aufgerechnet wurde.</summary>
    public static bool UnbenutztenAlphaReparieren(byte[] bgra)
    {
        // Returns false on the first nonzero alpha; an empty array also returns false and is left
        // untouched.
        for (int i = 3; i < bgra.Length; i += 4)
            if (bgra[i] != 0)
                return false;
        if (bgra.Length == 0)
            return false;
        VollDeckend(bgra);
        return true;
    }

    private static void VollDeckend(byte[] bgra)
    {
        for (int i = 3; i < bgra.Length; i += 4)
            bgra[i] = 255;
    }

    /// <summary>PNG-Kopf (Signatur 0x89 "PNG")?</summary>
    public static bool IstPng(byte[] daten)
        => daten.Length > 8 && daten[0] == 137 && daten[1] == 80 && daten[2] == 78 && daten[3] == 71;
}
