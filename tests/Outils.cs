using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Le site de remplacement sur une copie de ses données, des réglages temporaires, et Fenetre ouverte comme Main l'ouvre.</summary>
internal static class Outils
{
    public static readonly string Temp = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string Donnees = Path.Combine(Temp, "donnees");
    public static readonly string Adresse;

    static Outils()
    {
        string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/Site/donnees");
        foreach (string f in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            string copie = Donnees + f.Substring(source.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(copie));
            File.Copy(f, copie);
        }
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        Adresse = "http://127.0.0.1:" + port + "/";
        var site = Process.Start(new ProcessStartInfo("mono", "Site.exe " + port + " \"" + Donnees + "\"") { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
        AppDomain.CurrentDomain.DomainUnload += (s, e) => site.Kill();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Temp, "config"));
        Environment.SetEnvironmentVariable("LAUNCHER_API", Adresse + "api");
        Attendre(() => { try { new WebClient().DownloadString(Adresse + "api?action=serveur"); return true; } catch (WebException) { return false; } });
    }

    /// <summary>Enregistre ces réglages, puis ouvre Fenetre et attend la fin de Demarrer.</summary>
    public static Fenetre Ouvrir(string jeton = "", string nom = "")
    {
        new Reglages { Jeton = jeton, Nom = nom }.Enregistrer();
        var f = new Fenetre();
        f.Show();
        return f;
    }

    public static Reglages Reglages(Fenetre f) { return Champ<Reglages>(f, "reglages"); }

    /// <summary>Fait tourner la boucle de messages jusqu'à ce que la condition soit vraie.</summary>
    public static void Attendre(Func<bool> condition, int secondes = 20)
    {
        DateTime fin = DateTime.UtcNow.AddSeconds(secondes);
        while (!condition())
        {
            if (DateTime.UtcNow > fin) throw new TimeoutException("condition jamais remplie");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static T Champ<T>(object o, string nom)
    {
        return (T)o.GetType().GetField(nom, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    /// <summary>Clique le lien de ce texte, comme la souris.</summary>
    public static void Cliquer(Control racine, string texte)
    {
        foreach (Control c in racine.Controls)
        {
            var lien = c as LinkLabel;
            if (lien != null && lien.Text == texte)
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(lien, new object[] { new LinkLabelLinkClickedEventArgs(lien.Links[0]) });
            else Cliquer(c, texte);
        }
    }

    public static bool Visible(Fenetre f, string ecran) { return Champ<Panel>(f, ecran).Visible; }
    public static string Texte(Fenetre f, string label) { return Champ<Control>(f, label).Text; }
}
