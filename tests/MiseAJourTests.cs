using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class MiseAJourTests
{
    static readonly string Courant = Application.ExecutablePath, Nouveau = Courant + ".nouveau";

    /// <summary>Démarre Fenetre contre un site qui n'annonce que ce launcher ; rend le nombre de téléchargements.</summary>
    static int Demarrer(string version, string sha256, byte[] build, bool question)
    {
        string adresse = "http://127.0.0.1:" + Outils.PortLibre() + "/";
        int manifestes = 0, telechargements = 0;
        var http = new HttpListener();
        http.Prefixes.Add(adresse);
        http.Start();
        new Thread(() => {
            try
            {
                while (true)
                {
                    var c = http.GetContext();
                    bool fichier = c.Request.Url.AbsolutePath == "/build";
                    byte[] r = fichier ? build : Encoding.UTF8.GetBytes("{\"launcher\":{\"version\":\"" + version + "\",\"url\":\"" + adresse + "build\",\"sha256\":\"" + sha256 + "\"}}");
                    if (fichier) telechargements++; else manifestes++;
                    c.Response.OutputStream.Write(r, 0, r.Length);
                    c.Response.Close();
                }
            }
            catch (HttpListenerException) { }
        }) { IsBackground = true }.Start();
        Environment.SetEnvironmentVariable("LAUNCHER_API", adresse + "api");
        try
        {
            bool demande = false;
            if (question) Outils.AuDialogue(d => { demande = true; d.DialogResult = DialogResult.No; });
            using (var f = Outils.Ouvrir())
            {
                Outils.Attendre(() => question ? demande : manifestes > 0 && (telechargements == 0 || !File.Exists(Nouveau)));
                Thread.Sleep(1000);
            }
        }
        finally { http.Stop(); Environment.SetEnvironmentVariable("LAUNCHER_API", Outils.Adresse + "api"); }
        return telechargements;
    }

    [Fact]
    public void UnLauncherPlusRecentEstTelechargeVerifiePuisSonScriptEcrit()
    {
        string script = Path.Combine(Path.GetTempPath(), "brisarix-maj.cmd");
        byte[] build = File.ReadAllBytes(typeof(Fenetre).Assembly.Location);
        string sha256;
        using (var sha = SHA256.Create()) sha256 = BitConverter.ToString(sha.ComputeHash(build)).Replace("-", "").ToLowerInvariant();
        try
        {
            Assert.Equal(1, Demarrer("1.0.1", sha256, build, true));
            Assert.Equal(build, File.ReadAllBytes(Nouveau));
            string texte = File.ReadAllText(script);
            Assert.Contains("move /y \"" + Nouveau + "\" \"" + Courant + "\"", texte);
            Assert.Contains("start \"\" \"" + Courant + "\"", texte);
            File.Delete(Nouveau);

            Assert.Equal(1, Demarrer("2.0", "0000", build, false));
            Assert.False(File.Exists(Nouveau));

            Assert.Equal(0, Demarrer("1.0.0", sha256, build, false));
        }
        finally { File.Delete(Nouveau); File.Delete(script); }
    }

    [Fact]
    public void LeBandeauDeTitreSePresseSansErreurEtFerme()
    {
        var f = Outils.Ouvrir();
        var titre = f.Controls.OfType<Panel>().Single(p => p.Dock == DockStyle.Top);
        typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(titre, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 300, 20, 0) });
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(titre.Controls.Cast<Control>().Single(c => c.Text == "✕"), new object[] { EventArgs.Empty });
        Assert.True(f.IsDisposed);
    }
}
