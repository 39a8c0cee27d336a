using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Xunit;

public class CompteTests
{
    static Fenetre Connecter(string nom, string mdp)
    {
        var f = Outils.Ouvrir();
        Outils.Attendre(() => Outils.Visible(f, "ecranConnexion"));
        Outils.Champ<Champ>(f, "chNom").Saisie.Text = nom;
        Outils.Champ<Champ>(f, "chMdp").Saisie.Text = mdp;
        Outils.Champ<Bouton>(f, "btnConnexion").PerformClick();
        return f;
    }

    [Fact]
    public void ConnexionEnregistreLeJetonUnMauvaisMotDePasseMontreLErreurEtUnSiteInjoignableRendLesBoutons()
    {
        using (var f = Connecter("arthas", "frostmourne"))
        {
            Outils.Attendre(() => Outils.Visible(f, "ecranPrincipal"));
            Assert.Equal(32, Reglages.Charger().Jeton.Length);
            Assert.Equal("arthas", Reglages.Charger().Nom);
        }
        using (var f = Connecter("arthas", "faux"))
        {
            Outils.Attendre(() => Outils.Texte(f, "lblErreur") == "Nom de compte ou mot de passe incorrect.");
            Assert.False(Outils.Visible(f, "ecranPrincipal"));
        }
        Environment.SetEnvironmentVariable("LAUNCHER_API", "http://127.0.0.1:" + Outils.PortLibre() + "/api");
        try
        {
            using (var f = Connecter("arthas", "frostmourne"))
                Outils.Attendre(() => Outils.Champ<Bouton>(f, "btnConnexion").Enabled && Outils.Texte(f, "btnConnexion") == "Se connecter");
        }
        finally { Environment.SetEnvironmentVariable("LAUNCHER_API", Outils.Adresse + "api"); }
    }

    [Fact]
    public void DiscordAutoriseDansLeNavigateurConnecteEtCreeLeCompte()
    {
        using (var f = Outils.Ouvrir())
        {
            Outils.Attendre(() => Outils.Visible(f, "ecranConnexion"));
            Outils.Champ<Bouton>(f, "btnDiscord").PerformClick();
            string etat = Outils.Champ<string>(f, "etatDiscord");
            new WebClient().UploadString(Outils.Adresse + "discord/login", "launcher=" + etat + "&discord=Thrall");
            Outils.Attendre(() => Outils.Visible(f, "ecranPrincipal") && Outils.Texte(f, "lblCompte").Contains("Discord : Thrall"));
            Assert.Equal("Thrall", Reglages.Charger().Nom);
        }
    }

    [Fact]
    public void UnJetonEnregistreReprendLaSessionEtUnJetonRefuseEstEfface()
    {
        string jeton;
        using (var f = Connecter("arthas", "frostmourne"))
        {
            Outils.Attendre(() => Outils.Visible(f, "ecranPrincipal"));
            jeton = Reglages.Charger().Jeton;
        }
        using (var f = Outils.Ouvrir(new Reglages { Jeton = jeton, Nom = "arthas" }))
        {
            Outils.Attendre(() => Outils.Texte(f, "lblCompte").Contains("1250 points"));
            Assert.False(Outils.Visible(f, "ecranConnexion"));
        }
        using (var f = Outils.Ouvrir(new Reglages { Jeton = "perime", Nom = "arthas" }))
        {
            Outils.Attendre(() => Reglages.Charger().Jeton == "");
            Outils.Attendre(() => Outils.Visible(f, "ecranConnexion"));
            Assert.Equal("arthas", Outils.Champ<Champ>(f, "chNom").Saisie.Text);
        }
    }

    [Fact]
    public void EcranPrincipalMontreLeCompteLesActualitesEtLEtatDuRoyaume()
    {
        using (var f = Connecter("jaina", "kultiras"))
        {
            Outils.Attendre(() => Outils.Texte(f, "lblServeur").Contains("en ligne · 42 joueur(s)"));
            Assert.Equal("jaina   ·   300 points   ·   Discord : jaina#0042", Outils.Texte(f, "lblCompte"));
            var carrousel = Outils.Champ<Carrousel>(f, "carrousel");
            Assert.Equal("Ouverture du royaume", Outils.Champ<Label>(carrousel, "lblTitre").Text);
            ((Button)carrousel.Controls[5]).PerformClick();
            Assert.Equal("Maintenance hebdomadaire", Outils.Champ<Label>(carrousel, "lblTitre").Text);
            Assert.Equal("2 / 2", Outils.Champ<Label>(carrousel, "lblPosition").Text);
        }
        File.WriteAllText(Path.Combine(Outils.Donnees, "serveur.txt"), "en_ligne=0\njoueurs=0\n");
        try
        {
            using (var f = Connecter("jaina", "kultiras"))
                Outils.Attendre(() => Outils.Texte(f, "lblServeur") == "● cylevo-wotlk : hors ligne");
        }
        finally { File.WriteAllText(Path.Combine(Outils.Donnees, "serveur.txt"), "en_ligne=1\njoueurs=42\n"); }
    }

    [Fact]
    public void DeconnexionEffaceLeJetonQueLeSiteRefuseEnsuite()
    {
        using (var f = Connecter("arthas", "frostmourne"))
        {
            Outils.Attendre(() => Outils.Visible(f, "ecranPrincipal"));
            string jeton = Reglages.Charger().Jeton;
            Outils.Cliquer(f, "Déconnexion");
            Assert.Equal("", Reglages.Charger().Jeton);
            Assert.True(Outils.Visible(f, "ecranConnexion"));
            Assert.Equal("arthas", Outils.Champ<Champ>(f, "chNom").Saisie.Text);
            Outils.Attendre(() => !Api.Vrai(Api.Appel("moi", jeton, null, null), "ok"));
        }
    }
}
