/*
 * Checks in the background whether a newer app version has been published and raises NeueVersion
 * once for each newer version found. Starten schedules the first check after 20 seconds and
 * repeats it every twelve hours. Each check reads the first line of a text file, compares it
 * numerically with the local Version, and remembers the reported string in gemeldet.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

internal static class Update
{
    public const string Version = "1.0.1";
    private const string VersionUrl = "https://updates.example/version.txt";
    public const string DownloadUrl = "https://updates.example/#download";

    /// <summary>
    /// The static field keeps the timer referenced so it isn't collected while checks are still
    /// due.
    /// </summary>
    private static Timer timer;

    public static event Action<string> NeueVersion;

    public static string Verfuegbar
    {
        get { return gemeldet; }
    }

    public static void Starten()
    {
        try
        {
            // Adds TLS 1.2 to the enabled protocols while keeping those already set.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
        catch { }
        timer = new Timer(_ => Pruefen(), null, TimeSpan.FromSeconds(20), Abstand);
    }

    private static void Pruefen()
    {
        try
        {
            // Appending the current tick count gives every request a distinct URL.
            var request = (HttpWebRequest)WebRequest.Create(VersionUrl + "?v=" + DateTime.UtcNow.Ticks);
            request.UserAgent = "ZaldeRex-Desktop-Themes/" + Version;
            request.Timeout = 15000;
            string text;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                text = reader.ReadToEnd();
            }
            string neueste = text.Trim().Split('\n')[0].Trim();
            Version online, lokal;
            // Comparing as Version is numeric, so "1.0.10" counts as newer than "1.0.9".
            if (!TryParse(neueste, out online) || !TryParse(Version, out lokal))
                return;
            if (online <= lokal || neueste == gemeldet)
                return;
            gemeldet = neueste;
            // Copying the delegate first means a handler removed between the null check and the
            // call can't cause a null call.
            var handler = NeueVersion;
            if (handler != null)
                handler(neueste);
        }
        catch { }
    }

    private static bool TryParse(string s, out Version v)
    {
        v = null;
        // Rejects empty or over-long text; a string like "2" makes the Version constructor throw
        // and returns false.
        if (string.IsNullOrEmpty(s) || s.Length > 20)
            return false;
        try
        {
            v = new Version(s);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static readonly TimeSpan Abstand = TimeSpan.FromHours(12);
    private static string gemeldet = "";
}
