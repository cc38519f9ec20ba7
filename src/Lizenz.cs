/*
 * Keeps the set of licence keys that decide which desktop themes are unlocked. Keys and
 * server-issued tokens are Base32 text checked against one embedded ECDSA public key. Lesen
 * verifies a key offline, while subscription keys also go through AboPruefen, which asks the
 * licence server for a token bound to this licence and this PC. Starten loads the DPAPI-encrypted
 * list from the current user's registry and starts a timer that rechecks every subscription. All
 * access to the list and to the latest-seen clock time goes through the sperre lock, and Geaendert
 * is raised outside it after each change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

static class Lizenz
{
    private const string LizenzServer = "https://screenmood-lizenz.example";
    /// <summary>Shop-Adresse.</summary>
    public const string ShopUrl = "";
    // Öffentlicher Prüfschlüssel. Der zugehörige geheime Teil signiert Schlüssel und Ausweis.
    private const string PruefSchluessel =
        "RUNTMSAAAACRncV4C+xBcm6QXy6qn/Ongh8Nd/lqJU1nqUtua9RIGGMWYfOflpZimT0sWAeLI+9/" +
        "mSTu6dT6+Djav/dQCpg2";
    private const string RegPfad = @"Software\SchneeDesktop";
    /// <summary>
    /// Registry value under HKEY_CURRENT_USER that Laden reads and Speichern writes as a binary
    /// blob.
    /// </summary>
    private const string RegWert = "Lizenzen2";
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    /// <summary>
    /// A theme's position here is its bit in a key's mask (schnee bit 0, dinos bit 9), so
    /// reordering or inserting would change what existing keys unlock.
    /// </summary>
    public static readonly string[] AlleThemes =
        { "schnee", "feuer", "geld", "herbst", "kirsch", "sturm", "fische", "flotte", "neon", "dinos" };

    public static event Action Geaendert;
    /// <summary>
    /// Kept in a static field so the periodic timer stays referenced and is not garbage-collected.
    /// </summary>
    private static System.Threading.Timer timer;
    static readonly TimeSpan PruefAbstand = TimeSpan.FromHours(12);
    /// <summary>
    /// Extra DPAPI entropy: Laden and Speichern must pass the same bytes, or the stored list cannot
    /// be decrypted.
    /// </summary>
    static readonly byte[] Entropie = Encoding.UTF8.GetBytes("ScreenMood-Lizenz-v2");
    static readonly DateTime Tag0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    static readonly DateTime Unix0 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public class Eintrag
    {
        public string Schluessel = "";
        public int Maske;
        public bool Abo;
        public string LizenzId = "";
        public string Ausweis = "";
        /// <summary>
        /// UTC end of the paid period from the last accepted server token; MinValue until one is
        /// accepted, which makes a subscription count as expired.
        /// </summary>
        public DateTime GueltigBis = DateTime.MinValue;
        public string Meldung = "";
        public string Anzeige
        {
            get
            {
                string s = Schluessel ?? "";
                // Long keys show as SM- plus the first five, an ellipsis and the last five
                // characters; keys of ten characters or fewer are shown whole.
                return s.Length > 10 ? "SM-" + s.Substring(0, 5) + "…" + s.Substring(s.Length - 5) : s;
            }
        }
        public string ThemesText { get { return Lizenz.ThemesText(Maske); } }
    }

    private static readonly object sperre = new object();
    private static List<Eintrag> eintraege = new List<Eintrag>();
    /// <summary>
    /// Latest UTC time seen when saving or when a server token was accepted; MinValue means none is
    /// known, which Freigeschaltet treats as a passing clock check.
    /// </summary>
    private static DateTime spaetesteZeit = DateTime.MinValue;
    private static string geraet;

    public static void Starten()
    {
        // Adds TLS 1.2 to the process-wide protocol set for the HTTPS server calls; a failure here
        // is ignored.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        // Loading first means the first timer run, five seconds later, rechecks the stored
        // subscriptions.
        Laden();
        timer = new System.Threading.Timer(delegate { AllePruefen(); }, null,
            TimeSpan.FromSeconds(5), PruefAbstand);
    }

    public static bool Freigeschaltet(string themeId)
    {
        // The index doubles as the mask bit, e.g. herbst at index 3 needs bit value 8; unknown ids
        // unlock nothing.
        int idx = Array.IndexOf(AlleThemes, themeId);
        if (idx < 0) return false;
        DateTime jetzt = DateTime.UtcNow;
        lock (sperre)
        {
            // Wurde die Uhr zurückgedreht, schließt sie ein Abo nicht auf: nur ein
            // kleines Stück zurück darf sie gehen. Größere Sprünge sind Uhrendreherei.
            bool uhrOk = spaetesteZeit == DateTime.MinValue || jetzt >= spaetesteZeit.AddDays(-1);
            foreach (Eintrag e in eintraege)
            {
                if ((e.Maske & (1 << idx)) == 0) continue;
                // A permanent key unlocks as soon as it has the bit; a subscription also needs the
                // clock check and an unexpired token, otherwise the loop moves on to other
                // entries.
                if (!e.Abo) return true;
                if (uhrOk && jetzt < e.GueltigBis) return true;
            }
            return false;
        }
    }

    public static List<Eintrag> Liste()
    {
        // Copies only the list; the Eintrag objects are shared, so AboPruefen's in-place updates
        // show through later.
        lock (sperre) { return new List<Eintrag>(eintraege); }
    }

    /// <summary>Liest einen Schlüssel und trägt ihn ein. fertig(erfolg, meldung).
    /// Bei Abos meldet es sich einmal am Server an (Geräteplatz).</summary>
    public static void Hinzufuegen(string text, Action<bool, string> fertig)
    {
        // Runs on a pool thread, so fertig is called off the UI thread and a Windows Forms caller
        // must marshal back itself; any exception becomes a failure message.
        ThreadPool.QueueUserWorkItem(delegate
        {
            bool erfolg;
            string meldung;
            try { erfolg = HinzufuegenIntern(text, out meldung); }
            catch (Exception ex) { erfolg = false; meldung = "Fehler: " + ex.Message; }
            if (fertig != null) fertig(erfolg, meldung);
        });
    }

    public static void Entfernen(string schluessel)
    {
        lock (sperre)
        {
            // Compares with the stored normalised key, so the argument should be an
            // Eintrag.Schluessel rather than raw typed text; the list is saved and Geaendert
            // raised even when nothing matched.
            eintraege.RemoveAll(delegate(Eintrag x) { return x.Schluessel == schluessel; });
            Speichern();
        }
        Melden();
    }

    public static void JetztPruefen()
    {
        ThreadPool.QueueUserWorkItem(delegate { AllePruefen(); });
    }

    public static string ThemesText(int maske)
    {
        List<string> namen = new List<string>();
        for (int i = 0; i < AlleThemes.Length; i++)
            if ((maske & (1 << i)) != 0) namen.Add(Name(AlleThemes[i]));
        // Eight themes with flotte (bit 7) and dinos (bit 9) both clear means every other theme,
        // e.g. mask 0x17F, which gets the package label instead of a name list.
        if (namen.Count == 8 && (maske & (1 << 7 | 1 << 9)) == 0)
            return "Alles-Paket (8 Themes)";
        return string.Join(", ", namen);
    }

    public static string Name(string id)
    {
        switch (id)
        {
            case "feuer":  return "Feuer";
            case "geld":   return "Geldregen";
            case "herbst": return "Herbstlaub";
            case "kirsch": return "Kirschblüten";
            case "sturm":  return "Sturm";
            case "fische": return "Aquarium";
            case "flotte": return "Raumflotte";
            case "neon":   return "Neon-City";
            case "dinos":  return "Dinos";
            // Also covers schnee and any unknown id.
            default:       return "Schnee";
        }
    }

    /// <summary>Prüft Format und Unterschrift eines Schlüssels, ohne am Netz zu rütteln.</summary>
    public static Eintrag Lesen(string text, out string fehler)
    {
        fehler = "";
        string k = Normalisieren(text);
        byte[] roh = Base32Lesen(k);
        // A key must decode to 12 data bytes plus a 64-byte signature; 76 bytes take 122 Base32
        // characters.
        if (roh == null || roh.Length != 12 + 64)
        {
            fehler = "Das sieht nicht nach einem Lizenzschlüssel aus. Bitte den ganzen Schlüssel aus der E-Mail kopieren.";
            return null;
        }
        byte[] daten = new byte[12], sig = new byte[64];
        Buffer.BlockCopy(roh, 0, daten, 0, 12);
        Buffer.BlockCopy(roh, 12, sig, 0, 64);
        // Byte 0 is the key format version.
        if (daten[0] != 1)
        {
            fehler = "Diese Schlüssel-Version kennt das Programm nicht. Bitte die neueste Version laden.";
            return null;
        }
        if (!SignaturOk(daten, sig))
        {
            fehler = "Dieser Schlüssel ist ungültig.";
            return null;
        }
        Eintrag e = new Eintrag();
        e.Schluessel = k;
        // Bytes 1–2 are the theme mask, big-endian; bit 0 of byte 3 is the subscription flag;
        // bytes 4–9 are the licence id as 12 hex digits, which tokens must repeat.
        e.Maske = (daten[1] << 8) | daten[2];
        e.Abo = (daten[3] & 1) != 0;
        e.LizenzId = Hex(daten, 4, 6);
        // Checked after the signature, so even a correctly signed key with an empty mask is
        // refused.
        if (e.Maske == 0) { fehler = "Dieser Schlüssel schaltet keine Themes frei."; return null; }
        return e;
    }

    private static string Normalisieren(string text)
    {
        StringBuilder sb = new StringBuilder();
        string n = (text ?? "").ToUpperInvariant().Trim();
        // The display prefix is dropped before folding, so SM-AB CD and abcd both give ABCD;
        // dashes and spaces fall out because they are not in the alphabet.
        if (n.StartsWith("SM")) n = n.Substring(2);
        foreach (char c0 in n)
        {
            char c = c0;
            if (c == 'O') c = '0';
            else if (c == 'I' || c == 'L') c = '1';
            if (Alphabet.IndexOf(c) >= 0) sb.Append(c);
        }
        return sb.ToString();
    }

    private static bool SignaturOk(byte[] daten, byte[] sig)
    {
        try
        {
            // The same public key checks both keys and server tokens; any import or format error
            // counts as a bad signature.
            using (CngKey key = CngKey.Import(Convert.FromBase64String(PruefSchluessel),
                                              CngKeyBlobFormat.EccPublicBlob))
            using (ECDsaCng ecdsa = new ECDsaCng(key))
            {
                ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                return ecdsa.VerifyData(daten, sig);
            }
        }
        catch { return false; }
    }

    private static bool HinzufuegenIntern(string text, out string meldung)
    {
        string fehler;
        Eintrag e = Lesen(text, out fehler);
        if (e == null) { meldung = fehler; return false; }
        // The lock is held only for the duplicate test; the server call below runs without it, so
        // Freigeschaltet does not wait on the network.
        lock (sperre)
        {
            if (eintraege.Exists(delegate(Eintrag x) { return x.Schluessel == e.Schluessel; }))
            {
                meldung = "Dieser Schlüssel ist schon eingetragen.";
                return false;
            }
        }
        if (e.Abo)
        {
            // A subscription is added only after the server has answered and issued a valid token;
            // offline (0) or refused (-1) both leave the list unchanged.
            int stand = AboPruefen(e);
            if (stand == 0)
            {
                meldung = "Keine Verbindung zum Lizenzserver. Abos brauchen beim Eintragen einmal Internet.";
                return false;
            }
            if (stand < 0) { meldung = e.Meldung; return false; }
        }
        else e.Meldung = "Dauerhaft freigeschaltet";
        lock (sperre)
        {
            eintraege.Add(e);
            Speichern();
        }
        Melden();
        meldung = "Freigeschaltet: " + e.ThemesText +
            (e.Abo ? " (Abo, aktiv bis " + e.GueltigBis.ToLocalTime().ToString("dd.MM.yyyy") + ")" : "");
        return true;
    }

    private static void AllePruefen()
    {
        // Works on a snapshot copy, so the server calls run without the lock while still updating
        // the shared Eintrag objects.
        List<Eintrag> abos = Liste().FindAll(delegate(Eintrag x) { return x.Abo; });
        if (abos.Count == 0) return;
        foreach (Eintrag e in abos) AboPruefen(e);
        // Speichern expects the lock to be held, as at every other call site.
        lock (sperre) { Speichern(); }
        Melden();
    }

    /// <summary>1 freigeschaltet, 0 offline, -1 abgelaufen/stillgelegt/ungültig.</summary>
    private static int AboPruefen(Eintrag e)
    {
        string antwort;
        if (!Holen(LizenzServer + "/pruefen?schluessel=" + Uri.EscapeDataString(e.Schluessel)
            + "&geraet=" + Geraet(), out antwort))
        {
            // Offline keeps the previous token and expiry, so a paid subscription keeps working
            // until GueltigBis.
            if (e.GueltigBis > DateTime.UtcNow)
                e.Meldung = "Offline – bezahlt bis " + e.GueltigBis.ToLocalTime().ToString("dd.MM.yyyy");
            return 0;
        }
        antwort = antwort.Trim();
        // The expected answer is a word and a Base32 token separated by a space, e.g. OK followed
        // by the token.
        string[] teile = antwort.Split(' ');
        string wort = teile[0];
        if (wort == "ZUVIELE") { e.Meldung = "Dieses Abo läuft schon auf zu vielen PCs."; return -1; }
        if (wort == "UNBEKANNT") { e.Meldung = "Diesen Schlüssel kennt der Lizenzserver nicht."; return -1; }
        // Unknown words or a missing token are treated like being offline (0), not as a refusal.
        if ((wort != "OK" && wort != "ENDE") || teile.Length < 2)
        {
            e.Meldung = "Lizenzserver: unerwartete Antwort.";
            return 0;
        }
        DateTime bis;
        // A token that fails the checks also yields 0 and leaves the stored token and expiry
        // untouched.
        if (!AusweisOk(teile[1], e, out bis))
        {
            e.Meldung = "Antwort des Lizenzservers ist ungültig.";
            return 0;
        }
        e.Ausweis = teile[1];
        e.GueltigBis = bis;
        lock (sperre)
        {
            DateTime jetzt = DateTime.UtcNow;
            // A verified server answer moves the latest-known time forward, which tightens the
            // clock check in Freigeschaltet.
            if (jetzt > spaetesteZeit) spaetesteZeit = jetzt;
        }
        if (wort == "OK" && bis > DateTime.UtcNow)
        {
            e.Meldung = "Abo aktiv – verlängert sich automatisch (bezahlt bis "
                + bis.ToLocalTime().ToString("dd.MM.yyyy") + ")";
            return 1;
        }
        e.Meldung = bis > DateTime.UtcNow
            ? "Abo gekündigt – läuft noch bis " + bis.ToLocalTime().ToString("dd.MM.yyyy")
            : "Abo beendet";
        // ENDE still counts as unlocked while the paid period lasts; only a past expiry gives -1.
        return bis > DateTime.UtcNow ? 1 : -1;
    }

    /// <summary>Der Ausweis muss vom Lizenzserver unterschrieben sein.</summary>
    private static bool AusweisOk(string text, Eintrag e, out DateTime bis)
    {
        bis = DateTime.MinValue;
        byte[] roh = Base32Lesen(Normalisieren(text));
        // A token decodes to 15 data bytes plus a 64-byte signature.
        if (roh == null || roh.Length != 15 + 64) return false;
        byte[] daten = new byte[15], sig = new byte[64];
        Buffer.BlockCopy(roh, 0, daten, 0, 15);
        Buffer.BlockCopy(roh, 15, sig, 0, 64);
        if (daten[0] != 2) return false;
        if (Hex(daten, 1, 6) != e.LizenzId) return false;            // Ausweis gilt für diesen Schlüssel
        if (Hex(daten, 11, 4) != Geraet().Substring(0, 8)) return false; // und für diesen PC
        if (!SignaturOk(daten, sig)) return false;                    // echt vom Lizenzserver?
        // Bytes 7–10 are a big-endian count of seconds since Unix0, e.g. 00 01 51 80 is 86400, one
        // day after it.
        uint sek = ((uint)daten[7] << 24) | ((uint)daten[8] << 16) | ((uint)daten[9] << 8) | daten[10];
        bis = Unix0.AddSeconds(sek);
        return true;
    }

    /// <summary>Kennung dieses PC, gebildet aus der MachineGuid.</summary>
    public static string Geraet()
    {
        // Computed once and cached for the process lifetime.
        if (geraet != null) return geraet;
        string guid = "";
        try
        {
            // Reads the 64-bit registry view so a 32-bit process sees the same MachineGuid.
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                                                              RegistryView.Registry64))
            using (RegistryKey k = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                if (k != null) guid = k.GetValue("MachineGuid") as string ?? "";
        }
        catch { }
        // Fallback when the GUID is missing or unreadable, so the id then depends on machine and
        // user name.
        if (guid == "") guid = Environment.MachineName + "|" + Environment.UserName;
        using (SHA256 sha = SHA256.Create())
            geraet = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes("ScreenMood|" + guid)), 0, 8);
        return geraet;
    }

    private static void Melden()
    {
        // Copying the delegate first keeps a concurrent unsubscribe from nulling it between the
        // check and the call; handlers run on whichever thread made the change.
        Action a = Geaendert;
        if (a != null) try { a(); } catch { }
    }

    private static bool Holen(string url, out string antwort)
    {
        antwort = "";
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.UserAgent = "ScreenMood-Desktop-Themes";
            req.Timeout = 15000;
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException we)
            {
                // HTTP error statuses still carry a response: below 500 its body is read as a
                // normal answer, e.g. a 404 body is parsed like any other, while 5xx or no
                // response counts as offline.
                resp = we.Response as HttpWebResponse;
                if (resp == null) return false;
                if ((int)resp.StatusCode >= 500) { resp.Close(); return false; }
            }
            using (resp)
            using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                antwort = r.ReadToEnd();
            return true;
        }
        catch { return false; }
    }

    // ---------- Base32 ----------
    public static string Base32(byte[] daten)
    {
        StringBuilder sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (byte b in daten)
        {
            // High bits are shifted out of buffer, but only the lowest unread ones are used; e.g.
            // byte FF gives Z (11111), then its last three bits padded with two zeros give W.
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    private static byte[] Base32Lesen(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        List<byte> liste = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (char c in text)
        {
            int wert = Alphabet.IndexOf(c);
            if (wert < 0) return null;
            // At most 12 bits are pending at once, so keeping 16 is enough; leftover bits short of
            // a byte are dropped, e.g. 122 characters give 610 bits and 76 bytes.
            buffer = ((buffer << 5) | wert) & 0xFFFF;
            bits += 5;
            if (bits >= 8) { liste.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
        }
        return liste.ToArray();
    }

    private static string Hex(byte[] b, int start, int anzahl)
    {
        StringBuilder sb = new StringBuilder();
        // Two lower-case hex digits per byte, e.g. bytes 0A FF give 0aff; LizenzId and device ids
        // are compared in this form.
        for (int i = start; i < start + anzahl; i++) sb.Append(b[i].ToString("x2"));
        return sb.ToString();
    }

    // ---------- Speicher ----------
    // Der Windows-Datenschutz (DPAPI) verschlüsselt die Liste an diesen Windows-Nutzer.
    private static void Laden()
    {
        try
        {
            // A missing key or value leaves the list empty; a decryption or parse error is
            // swallowed the same way.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegPfad))
            {
                byte[] blob = k == null ? null : k.GetValue(RegWert) as byte[];
                if (blob == null) return;
                byte[] roh = ProtectedData.Unprotect(blob, Entropie, DataProtectionScope.CurrentUser);
                string[] zeilen = Encoding.UTF8.GetString(roh).Split('\n');
                List<Eintrag> liste = new List<Eintrag>();
                DateTime spaet = DateTime.MinValue;
                foreach (string z in zeilen)
                {
                    string[] f = z.Split('|');
                    // The T line restores the latest-known clock time from UTC ticks.
                    if (f.Length == 2 && f[0] == "T")
                    {
                        spaet = new DateTime(long.Parse(f[1]), DateTimeKind.Utc);
                        continue;
                    }
                    // Also skips the empty line after the final newline.
                    if (f.Length < 2) continue;
                    string fehler;
                    // Each stored key is verified again, so one that no longer passes is silently
                    // dropped.
                    Eintrag e = Lesen(f[0], out fehler);
                    if (e == null) continue;
                    // Den gespeicherten Ausweis beim Start sofort prüfen, damit die Themes
                    // schon vor dem ersten Bild richtig sind.
                    if (e.Abo && f[1] != "")
                    {
                        DateTime bis;
                        // The stored token must still match this licence and this PC and carry a
                        // valid signature; otherwise the subscription starts expired until the
                        // next server check.
                        if (AusweisOk(f[1], e, out bis)) { e.Ausweis = f[1]; e.GueltigBis = bis; }
                    }
                    e.Meldung = e.Abo
                        ? (e.GueltigBis > DateTime.UtcNow
                            ? "Abo – bezahlt bis " + e.GueltigBis.ToLocalTime().ToString("dd.MM.yyyy")
                            : "Abo – wird geprüft …")
                        : "Dauerhaft freigeschaltet";
                    liste.Add(e);
                }
                // Replaced in one step under the lock, so readers never see a half-loaded list.
                lock (sperre) { eintraege = liste; spaetesteZeit = spaet; }
            }
        }
        catch { }
    }

    /// <summary>Die Liste inkl. des jeweils gültigen Ausweises verschlüsseln und speichern.
    /// Die spätestbekannte Zeit geht mit rein: so bleibt sie auch ohne Web gewahrt.</summary>
    private static void Speichern()
    {
        // Callers hold sperre, since this reads the list and writes spaetesteZeit.
        try
        {
            DateTime jetzt = DateTime.UtcNow;
            if (jetzt > spaetesteZeit) spaetesteZeit = jetzt;
            StringBuilder sb = new StringBuilder();
            // Format: a T|ticks line, then one key|token line per entry, with an empty token for
            // permanent keys.
            sb.Append("T|").Append(spaetesteZeit.Ticks).Append('\n');
            foreach (Eintrag e in eintraege)
                sb.Append(e.Schluessel).Append('|').Append(e.Ausweis ?? "").Append('\n');
            byte[] roh = ProtectedData.Protect(Encoding.UTF8.GetBytes(sb.ToString()),
                                               Entropie, DataProtectionScope.CurrentUser);
            // Any failure is ignored; the in-memory list stays as it is and is written again on
            // the next save.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPfad))
                k.SetValue(RegWert, roh, RegistryValueKind.Binary);
        }
        catch { }
    }
}
