using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class JeuTests
{
    static string Patch(string chemin) { return Path.Combine(Outils.Donnees, "patchs", chemin); }
    static List<string> AMettreAJour(Fenetre f) { return Outils.Champ<List<Dictionary<string, object>>>(f, "aMettreAJour").Select(x => Api.Txt(x, "chemin")).ToList(); }
    static void Cliquer(Fenetre f) { Outils.Champ<Bouton>(f, "btnJouer").PerformClick(); }

    [Fact]
    public void VerificationListeCeQuiDiffereEtLeTelechargementLeMetEnPlace()
    {
        string client = Outils.Client();
        File.WriteAllText(Path.Combine(client, "Data", "patch-4.MPQ"), "ancien patch\n");
        Directory.CreateDirectory(Path.Combine(client, "Cache"));
        using (var f = Outils.OuvrirConnecte(client))
        {
            // patch-4 n'a pas la même taille, patch-frFR-4 manque, patch-enUS-4 est d'une autre langue.
            Assert.Equal(new[] { "Data/frFR/patch-frFR-4.MPQ", "Data/patch-4.MPQ" }, AMettreAJour(f).OrderBy(c => c));
            Assert.Equal("METTRE À JOUR", Outils.Texte(f, "btnJouer"));
            Assert.StartsWith("2 fichier(s) à télécharger", Outils.Texte(f, "lblEtat"));

            Cliquer(f);
            Outils.Attendre(() => Outils.Texte(f, "lblEtat") == "Le jeu est à jour.");
            Assert.Equal(File.ReadAllText(Patch("Data/frFR/patch-frFR-4.MPQ")), File.ReadAllText(Path.Combine(client, "Data", "frFR", "patch-frFR-4.MPQ")));
            Assert.Equal("patch 4\n", File.ReadAllText(Path.Combine(client, "Data", "patch-4.MPQ")));
            Assert.False(Directory.Exists(Path.Combine(client, "Data", "enUS")));
            Assert.False(Directory.Exists(Path.Combine(client, "Cache")));
            Assert.Equal("JOUER", Outils.Texte(f, "btnJouer"));

            // Même taille, autre contenu : seule l'empreinte le distingue.
            File.WriteAllText(Path.Combine(client, "Data", "patch-4.MPQ"), "patch X\n");
            typeof(Fenetre).GetMethod("VerifierFichiers", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null);
            Outils.Attendre(() => Outils.Verifie(f));
            Assert.Equal(new[] { "Data/patch-4.MPQ" }, AMettreAJour(f));
        }
    }

    [Fact]
    public void TelechargementRefuseUnFichierCorrompuEtUnCheminHorsDuDossier()
    {
        string client = Outils.Client();
        File.WriteAllText(Path.Combine(client, "Data", "patch-4.MPQ"), "ancien patch\n");
        using (var f = Outils.OuvrirConnecte(client))
        {
            File.WriteAllText(Patch("Data/patch-4.MPQ"), "patch 4 modifié après le manifeste\n");
            try
            {
                Cliquer(f);
                Outils.Attendre(() => Outils.Texte(f, "lblEtat").StartsWith("Fichier corrompu"));
                Assert.Equal("ancien patch\n", File.ReadAllText(Path.Combine(client, "Data", "patch-4.MPQ")));
                Assert.False(File.Exists(Path.Combine(client, "Data", "patch-4.MPQ.part")));
            }
            finally { File.WriteAllText(Patch("Data/patch-4.MPQ"), "patch 4\n"); }

            var evade = new Dictionary<string, object>(Outils.Champ<List<Dictionary<string, object>>>(f, "aMettreAJour")[0]);
            evade["chemin"] = "../evade.MPQ";
            typeof(Fenetre).GetField("aMettreAJour", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f, new List<Dictionary<string, object>> { evade });
            Cliquer(f);
            Outils.Attendre(() => Outils.Texte(f, "lblEtat") == "Chemin refusé : ..\\evade.MPQ");
            Assert.False(File.Exists(Path.Combine(client, "..", "evade.MPQ")));
        }
    }

    [Fact]
    public void JouerEcritLesReglagesDuRoyaumeEtLanceLeJeuDansSonDossier()
    {
        string client = Outils.Client();
        foreach (string p in new[] { "Data/frFR/patch-frFR-4.MPQ", "Data/patch-4.MPQ" })
            File.Copy(Patch(p), Path.Combine(client, p));
        Directory.CreateDirectory(Path.Combine(client, "WTF"));
        File.WriteAllLines(Path.Combine(client, "WTF", "Config.wtf"), new[] { "SET realmList \"ancien.example\"", "SET gxResolution \"1024x768\"" });
        using (var f = Outils.OuvrirConnecte(client))
        {
            Assert.Equal("Le jeu est à jour.", Outils.Texte(f, "lblEtat"));
            Outils.Champ<CheckBox>(f, "chkFenetre").Checked = true;
            Assert.True(Reglages.Charger().Fenetre);
            Cliquer(f);
            Assert.Equal("Bon jeu !", Outils.Texte(f, "lblEtat"));
            Assert.Equal("set realmlist wow.realm.example\r\n", File.ReadAllText(Path.Combine(client, "Data", "frFR", "realmlist.wtf")));
            Assert.Equal(new[] { "SET realmList \"wow.realm.example\"", "SET gxResolution \"1024x768\"", "SET accountName \"arthas\"", "SET gxWindow \"1\"", "SET gxMaximize \"0\"" },
                File.ReadAllLines(Path.Combine(client, "WTF", "Config.wtf")));
            string lancement = Path.Combine(client, "lancement.txt");
            Outils.Attendre(() => File.Exists(lancement) && File.ReadAllText(lancement).EndsWith("\n"));
            Assert.Equal("lancé dans " + client, File.ReadAllText(lancement).Trim());
        }
    }

    [Fact]
    public void LeDossierChoisiDoitTenirWowExeEtLePatchDeLangue()
    {
        string client = Outils.Client();
        using (var f = Outils.OuvrirConnecte(""))
        {
            Assert.Equal("CHOISIR LE JEU", Outils.Texte(f, "btnJouer"));
            Outils.ChoisirDossier(Path.Combine(client, "Data"));
            Outils.Cliquer(f, "Choisir le dossier du jeu…");
            Assert.Equal("Wow.exe est introuvable dans ce dossier.", Outils.Texte(f, "lblEtat"));
            File.Delete(Path.Combine(client, "Data", "frFR", "patch-frFR-3.MPQ"));
            Outils.ChoisirDossier(client);
            Cliquer(f);
            Assert.StartsWith("Client WoW 3.3.5a non reconnu", Outils.Texte(f, "lblEtat"));
            Assert.Equal("", Reglages.Charger().Client);
        }
    }

    [Fact]
    public void InstallationGereeDansUnDossierChoisiPuisJouer()
    {
        File.WriteAllLines(Path.Combine(Outils.Donnees, "jeu.txt"), new[] { "nom=Jeu d'essai", "version=1.0", "executable=Wow.exe", "dossier=" + Outils.Client() });
        string dossier = Path.Combine(Outils.Temp, "installation");
        try
        {
            using (var f = Outils.OuvrirConnecte(""))
            {
                Assert.Equal("INSTALLER", Outils.Texte(f, "btnJouer"));
                Outils.ChoisirDossier(dossier);
                Directory.CreateDirectory(dossier);
                Cliquer(f);
                Outils.Attendre(() => Outils.Texte(f, "btnJouer") == "INSTALLER" && Outils.Verifie(f));
                Assert.Equal(dossier, Reglages.Charger().Jeu);
                Assert.StartsWith("2 fichier(s) à télécharger", Outils.Texte(f, "lblEtat"));
                Cliquer(f);
                Outils.Attendre(() => Outils.Texte(f, "lblEtat") == "Le jeu est à jour.");
                Cliquer(f);
                Outils.Attendre(() => File.Exists(Path.Combine(dossier, "lancement.txt")));
                Assert.False(File.Exists(Path.Combine(dossier, "WTF", "Config.wtf")));
            }
        }
        finally { File.Delete(Path.Combine(Outils.Donnees, "jeu.txt")); }
    }
}
