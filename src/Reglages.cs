using System;
using System.Collections.Generic;
using System.IO;

/// <summary>Réglages du joueur, en lignes clé=valeur, dans le dossier du cache des empreintes.</summary>
internal class Reglages
{
    public string Jeton = "", Nom = "", Client = "", Jeu = "";
    public bool Fenetre;

    private static string Fichier()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrisaRix", "reglages.txt");
    }

    public static Reglages Charger()
    {
        var v = new Dictionary<string, string>();
        // Un fichier absent ou illisible donne des réglages vides.
        try { foreach (string l in File.ReadAllLines(Fichier())) { int p = l.IndexOf('='); if (p > 0) v[l.Substring(0, p)] = l.Substring(p + 1); } }
        catch { }
        string s;
        return new Reglages {
            Jeton = v.TryGetValue("jeton", out s) ? s : "",
            Nom = v.TryGetValue("nom", out s) ? s : "",
            Client = v.TryGetValue("client", out s) ? s : "",
            Jeu = v.TryGetValue("jeu", out s) ? s : "",
            Fenetre = v.TryGetValue("fenetre", out s) && s == "1"
        };
    }

    public void Enregistrer()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Fichier()));
        File.WriteAllLines(Fichier(), new[] { "jeton=" + Jeton, "nom=" + Nom, "client=" + Client, "jeu=" + Jeu, "fenetre=" + (Fenetre ? "1" : "0") });
    }
}
