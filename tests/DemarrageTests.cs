using Xunit;

public class DemarrageTests
{
    [Fact]
    public void SansJetonOuvreLaConnexionEtRefuseUnMotDePasseVide()
    {
        using (var f = Outils.Ouvrir())
        {
            Outils.Attendre(() => Outils.Visible(f, "ecranConnexion"));
            Assert.False(Outils.Visible(f, "ecranPrincipal"));
            Outils.Champ<Champ>(f, "chNom").Saisie.Text = "arthas";
            Outils.Champ<Bouton>(f, "btnConnexion").PerformClick();
            Assert.Equal("Saisissez votre nom de compte et votre mot de passe.", Outils.Texte(f, "lblErreur"));
            Assert.Equal("Se connecter", Outils.Texte(f, "btnConnexion"));
        }
    }
}
