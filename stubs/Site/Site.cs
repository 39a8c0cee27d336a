// Site de remplacement : tient lieu du site du royaume (son API JSON, la page Discord, les
// téléchargements), que cette machine n'a pas. Il lit ses données dans un dossier de fichiers texte :
// comptes.txt, actualites.txt, serveur.txt, patchs/, et s'ils sont là jeu.txt et launcher/.
// Le serveur de jeu n'est pas reconstruit : serveur.txt tient lieu de son état.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

internal static class Site
{
    static string adresse, donnees;
    static readonly Dictionary<string, string> jetons = new Dictionary<string, string>(); // jeton -> nom du compte
    static readonly Dictionary<string, string> autorises = new Dictionary<string, string>(); // etat Discord -> jeton
    static readonly HashSet<string> attendus = new HashSet<string>();
    static readonly object verrou = new object();

    /// <summary>Site.exe port dossier-de-données</summary>
    static void Main(string[] args)
    {
        adresse = "http://127.0.0.1:" + args[0] + "/";
        donnees = Path.GetFullPath(args[1]);
        var http = new HttpListener();
        http.Prefixes.Add(adresse);
        http.Start();
        Console.WriteLine("Site de remplacement : API " + adresse + "api, données " + donnees);
        while (true) { var c = http.GetContext(); ThreadPool.QueueUserWorkItem(_ => Traiter(c)); }
    }

    static void Traiter(HttpListenerContext c)
    {
        try
        {
            string chemin = Uri.UnescapeDataString(c.Request.Url.AbsolutePath);
            var champs = c.Request.HttpMethod == "POST" ? HttpUtility.ParseQueryString(new StreamReader(c.Request.InputStream).ReadToEnd()) : new NameValueCollection();
            if (chemin.StartsWith("/fichiers/")) Repondre(c, File.ReadAllBytes(Fichier(chemin.Substring(10))), "application/octet-stream");
            else if (chemin == "/discord/login") Repondre(c, Encoding.UTF8.GetBytes(Discord(c.Request.QueryString["launcher"], champs)), "text/html; charset=utf-8");
            else
            {
                string jeton = (c.Request.Headers["Authorization"] ?? "").Replace("Bearer ", "");
                object r;
                lock (verrou) r = Api(c.Request.QueryString, jeton, champs);
                Repondre(c, Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(r)), "application/json; charset=utf-8");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            c.Response.StatusCode = 404;
            c.Response.Close();
        }
    }

    static void Repondre(HttpListenerContext c, byte[] corps, string type)
    {
        c.Response.ContentType = type;
        c.Response.ContentLength64 = corps.Length;
        c.Response.OutputStream.Write(corps, 0, corps.Length);
        c.Response.Close();
    }

    static Dictionary<string, object> D(params object[] cv)
    {
        var d = new Dictionary<string, object>();
        for (int i = 0; i < cv.Length; i += 2) d[(string)cv[i]] = cv[i + 1];
        return d;
    }

    static Dictionary<string, object> Api(NameValueCollection q, string jeton, NameValueCollection champs)
    {
        string[] compte;
        switch (q["action"])
        {
            case "connexion":
                compte = Compte(0, champs["nom"]);
                if (compte == null || compte[1].Length == 0 || compte[1] != champs["mdp"]) return D("ok", false, "erreur", "Nom de compte ou mot de passe incorrect.");
                return D("ok", true, "jeton", NouveauJeton(compte[0]), "nom", compte[0]);
            case "moi":
                compte = jetons.ContainsKey(jeton) ? Compte(0, jetons[jeton]) : null;
                if (compte == null) return D("ok", false, "erreur", "Session expirée : reconnectez-vous.");
                return D("ok", true, "nom", compte[0], "points", int.Parse(compte[3]), "discord", compte[2]);
            case "deconnexion":
                jetons.Remove(jeton);
                return D("ok", true);
            case "actualites":
                var actualites = new List<object>();
                foreach (string bloc in File.ReadAllText(Path.Combine(donnees, "actualites.txt")).Replace("\r", "").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] l = bloc.Trim('\n').Split(new[] { '\n' }, 3);
                    actualites.Add(D("titre", l[0], "date", l[1], "texte", l.Length > 2 ? l[2] : ""));
                }
                return D("actualites", actualites);
            case "serveur":
                var s = Cles(Path.Combine(donnees, "serveur.txt"));
                return D("en_ligne", s["en_ligne"] == "1", "joueurs", int.Parse(s["joueurs"]));
            case "discord_attente":
                string etat = q["etat"];
                if (attendus.Add(etat)) Console.WriteLine("Page Discord de ce launcher : " + adresse + "discord/login?launcher=" + etat);
                if (!autorises.TryGetValue(etat, out jeton)) return D("pret", false);
                autorises.Remove(etat);
                return D("pret", true, "jeton", jeton, "nom", jetons[jeton]);
            case "manifeste":
                var m = D("fichiers", Fichiers("patchs"));
                if (File.Exists(Path.Combine(donnees, "jeu.txt")))
                {
                    var j = Cles(Path.Combine(donnees, "jeu.txt"));
                    var fichiers = Fichiers("jeu");
                    long taille = 0;
                    foreach (Dictionary<string, object> f in fichiers) taille += (long)f["taille"];
                    m["jeu"] = D("nom", j["nom"], "version", j["version"], "executable", j["executable"], "taille", taille, "fichiers", fichiers);
                }
                string launcher = Path.Combine(donnees, "launcher", "Launcher.exe");
                if (File.Exists(launcher)) m["launcher"] = D("version", AssemblyName.GetAssemblyName(launcher).Version.ToString(), "url", adresse + "fichiers/launcher/Launcher.exe", "sha256", Sha256(launcher));
                return m;
        }
        return D("ok", false, "erreur", "Action inconnue.");
    }

    /// <summary>Tient lieu de la page d'autorisation de Discord : le nom Discord saisi est celui du joueur.</summary>
    static string Discord(string etat, NameValueCollection champs)
    {
        string nom = champs["discord"];
        if (string.IsNullOrEmpty(nom))
            return "<form method=\"post\"><p>Autoriser le launcher avec votre compte Discord</p><input type=\"hidden\" name=\"launcher\" value=\"" + HttpUtility.HtmlAttributeEncode(etat)
                + "\"><label>Nom Discord <input name=\"discord\"></label> <button>Autoriser</button></form>";
        lock (verrou)
        {
            string[] compte = Compte(2, nom);
            // Au premier passage, le compte de jeu est créé, sans mot de passe, au nom Discord.
            if (compte == null)
            {
                compte = new[] { nom, "", nom, "0" };
                File.AppendAllText(Path.Combine(donnees, "comptes.txt"), string.Join(";", compte) + "\n");
            }
            autorises[champs["launcher"]] = NouveauJeton(compte[0]);
        }
        return "<p>Connexion autorisée : revenez au launcher.</p>";
    }

    /// <summary>comptes.txt : une ligne nom;mot de passe;nom Discord;points par compte.</summary>
    static string[] Compte(int colonne, string valeur)
    {
        foreach (string l in File.ReadAllLines(Path.Combine(donnees, "comptes.txt")))
        {
            string[] c = l.Split(';');
            if (c.Length == 4 && c[colonne].Length > 0 && string.Equals(c[colonne], valeur, StringComparison.OrdinalIgnoreCase)) return c;
        }
        return null;
    }

    static string NouveauJeton(string nom)
    {
        byte[] o = new byte[16];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(o);
        string jeton = BitConverter.ToString(o).Replace("-", "").ToLowerInvariant();
        jetons[jeton] = nom;
        return jeton;
    }

    static Dictionary<string, string> Cles(string fichier)
    {
        var d = new Dictionary<string, string>();
        foreach (string l in File.ReadAllLines(fichier)) { int p = l.IndexOf('='); if (p > 0) d[l.Substring(0, p)] = l.Substring(p + 1); }
        return d;
    }

    /// <summary>Le dossier des fichiers de patchs/, jeu (celui que jeu.txt nomme) ou launcher/.</summary>
    static string Dossier(string cle)
    {
        return Path.Combine(donnees, cle == "jeu" ? Cles(Path.Combine(donnees, "jeu.txt"))["dossier"] : cle);
    }

    static string Fichier(string chemin)
    {
        int p = chemin.IndexOf('/');
        return Path.Combine(Dossier(chemin.Substring(0, p)), chemin.Substring(p + 1));
    }

    /// <summary>Chaque fichier du dossier, avec sa taille, son sha256 et son adresse sur ce site.</summary>
    static List<object> Fichiers(string cle)
    {
        string dossier = Path.GetFullPath(Dossier(cle));
        var l = new List<object>();
        foreach (string f in Directory.GetFiles(dossier, "*", SearchOption.AllDirectories))
        {
            string chemin = f.Substring(dossier.Length).TrimStart('/', '\\').Replace('\\', '/');
            l.Add(D("chemin", chemin, "taille", new FileInfo(f).Length, "sha256", Sha256(f), "url", adresse + "fichiers/" + cle + "/" + chemin));
        }
        return l;
    }

    static string Sha256(string f)
    {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(f))).Replace("-", "").ToLowerInvariant();
    }
}
