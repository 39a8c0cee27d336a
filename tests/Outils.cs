using System;
using System.Collections.Generic;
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
    /// <summary>
    /// A new GUID per run keeps runs apart, and the unload handler deletes the whole tree.
    /// </summary>
    public static readonly string Temp = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string Donnees = Path.Combine(Temp, "donnees");
    public static readonly string Adresse;

    static Outils()
    {
        // The path is relative to the build output folder, four levels up.
        string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/Site/donnees");
        foreach (string f in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            // Cutting off the source prefix keeps the relative layout, so source/a/b.txt becomes
            // Donnees/a/b.txt.
            string copie = Donnees + f.Substring(source.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(copie));
            File.Copy(f, copie);
        }
        // PortLibre binds port 0 so the OS picks a free port, then releases it for the site to
        // bind.
        int port = PortLibre();
        Adresse = "http://127.0.0.1:" + port + "/";
        // The data path is quoted so that a temp path with spaces still reaches the site as one
        // argument.
        var site = Process.Start(new ProcessStartInfo("mono", "Site.exe " + port + " \"" + Donnees + "\"") { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
        // On unload, this stops the site and removes every copied file and client folder.
        AppDomain.CurrentDomain.DomainUnload += (s, e) => { site.Kill(); Directory.Delete(Temp, true); };
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Temp, "config"));
        Environment.SetEnvironmentVariable("LAUNCHER_API", Adresse + "api");
        // A WebException means the site is not listening yet, so polling continues until
        // Attendre's 20-second timeout.
        Attendre(() => { try { new WebClient().DownloadString(Adresse + "api?action=serveur"); return true; } catch (WebException) { return false; } });
    }

    public static int PortLibre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Enregistre ces réglages, puis ouvre Fenetre comme Main.</summary>
    public static Fenetre Ouvrir(Reglages r = null)
    {
        (r ?? new Reglages()).Enregistrer();
        var f = new Fenetre();
        f.Show();
        return f;
    }

    /// <summary>Ouvre Fenetre avec une session d'arthas et ce client, et attend la vérification des fichiers.</summary>
    public static Fenetre OuvrirConnecte(string client)
    {
        // The token comes from the "jeton" field of the login response and is saved in the
        // settings before the window opens.
        string jeton = Api.Txt(Api.Appel("connexion", null, new Dictionary<string, string> { { "nom", "arthas" }, { "mdp", "frostmourne" } }, null), "jeton");
        var f = Ouvrir(new Reglages { Jeton = jeton, Nom = "arthas", Client = client });
        Attendre(() => Verifie(f));
        return f;
    }

    /// <summary>
    /// An empty status or the checking message both mean the file check has not finished.
    /// </summary>
    public static bool Verifie(Fenetre f) { return Texte(f, "lblEtat") != "" && Texte(f, "lblEtat") != "Vérification des fichiers…"; }

    /// <summary>Un client de remplacement : Wow.exe et un patch-frFR-3.MPQ vide.</summary>
    public static string Client()
    {
        string d = Path.Combine(Temp, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(d, "Data", "frFR"));
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Wow.exe"), Path.Combine(d, "Wow.exe"));
        File.WriteAllText(Path.Combine(d, "Data", "frFR", "patch-frFR-3.MPQ"), "");
        return d;
    }

    /// <summary>Répond au prochain dialogue modal (boîte de message ou choix de dossier) quand il s'ouvre.</summary>
    public static void AuDialogue(Action<Form> reponse)
    {
        // A WinForms timer ticks on the UI thread even while a modal dialog runs its own loop, and
        // disposing it on the first modal form means the callback answers only once.
        var minuterie = new System.Windows.Forms.Timer { Interval = 100 };
        minuterie.Tick += (s, e) => {
            foreach (Form d in Application.OpenForms)
                if (d.Modal) { minuterie.Dispose(); reponse(d); return; }
        };
        minuterie.Start();
    }

    /// <summary>Choisit ce dossier dans le dialogue de choix de dossier, puis OK.</summary>
    public static void ChoisirDossier(string dossier)
    {
        AuDialogue(d => {
            // The dialog object is read from the modal form's private "owner" field.
            var dialogue = Champ<FolderBrowserDialog>(d, "owner");
            dialogue.SelectedPath = dossier;
            Champ<Button>(dialogue, "okButton").PerformClick();
        });
    }

    /// <summary>Fait tourner la boucle de messages jusqu'à ce que la condition soit vraie.</summary>
    public static void Attendre(Func<bool> condition, int secondes = 20)
    {
        DateTime fin = DateTime.UtcNow.AddSeconds(secondes);
        while (!condition())
        {
            if (DateTime.UtcNow > fin) throw new TimeoutException("condition jamais remplie");
            // DoEvents lets timers, network callbacks and repaints run between checks.
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static T Champ<T>(object o, string nom)
    {
        // Only non-public instance fields of the object's runtime type are found.
        return (T)o.GetType().GetField(nom, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    /// <summary>Clique le lien de ce texte, comme la souris.</summary>
    public static void Cliquer(Control racine, string texte)
    {
        // The search recurses into children of controls that are not matching links, and it clicks
        // every matching link it finds through that link's first Links entry.
        foreach (Control c in racine.Controls)
        {
            var lien = c as LinkLabel;
            if (lien != null && lien.Text == texte)
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(lien, new object[] { new LinkLabelLinkClickedEventArgs(lien.Links[0]) });
            else Cliquer(c, texte);
        }
    }

    /// <summary>
    /// The panel is looked up by its private field name.
    /// </summary>
    public static bool Visible(Fenetre f, string ecran) { return Champ<Panel>(f, ecran).Visible; }
    public static string Texte(Fenetre f, string label) { return Champ<Control>(f, label).Text; }
}
