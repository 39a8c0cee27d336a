/*
 * Runs a borderless launcher window with two screens that share the same area, a sign-in screen
 * and a main screen, and only one is visible at a time. Signing in by name and password, or
 * through a Discord browser flow, yields a token that is saved in Reglages and checked again at
 * each start through the Api "moi" call. The main screen fetches a manifest and compares each
 * listed file with the local copy by size and SHA-256. It downloads the differences into .part
 * files, moves them into place and then starts the game. Network and disk work runs on background
 * threads through Fond, every control change goes back through Ui, and the travailEnCours flag
 * keeps a check and a download from running at the same time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

/// <summary>Le launcher complet : connexion, vérification, téléchargement, jeu.</summary>
internal class Fenetre : Form
{
    /// <summary>
    /// Loaded once in the constructor and shared by every handler; each change that must persist is
    /// followed by Enregistrer.
    /// </summary>
    private Reglages reglages;
    /// <summary>
    /// Both panels are docked Fill in the same area; AfficherConnexion and AfficherPrincipal switch
    /// their Visible flags so that only one shows.
    /// </summary>
    private Panel ecranConnexion, ecranPrincipal;
    // page connexion
    private Champ chNom, chMdp;
    /// <summary>
    /// Erreur writes here only while the sign-in screen is visible, otherwise it writes to lblEtat.
    /// </summary>
    private Label lblErreur;
    /// <summary>
    /// Both buttons are disabled together during any sign-in attempt, so a password request and a
    /// Discord wait cannot overlap.
    /// </summary>
    private Bouton btnConnexion, btnDiscord;
    // page principale
    private Label lblCompte, lblClient, lblServeur, lblEtat;
    /// <summary>
    /// VerifierFichiers, MettreAJour and the download outcome set its text to match what
    /// ActionPrincipale will do on click: choose, install, update or play.
    /// </summary>
    private Bouton btnJouer;
    private Carrousel carrousel;
    /// <summary>
    /// A Maximum of 1000 lets progress move in tenths of a percent.
    /// </summary>
    private ProgressBar barre;
    private CheckBox chkFenetre;
    private LinkLabel lienDossier;
    /// <summary>
    /// Manifest entries that the last check found missing or different; VerifierFichiers replaces
    /// the whole list, and a complete download empties it.
    /// </summary>
    private List<Dictionary<string, object>> aMettreAJour = new List<Dictionary<string, object>>();
    /// <summary>
    /// Set on the UI thread when a check or download starts and cleared when it ends, so a second
    /// click or a folder change meanwhile does nothing.
    /// </summary>
    private bool travailEnCours;
    /// <summary>
    /// Token of the Discord attempt in progress; the polling loop stops as soon as this no longer
    /// equals its own token, which happens on success, on a new attempt or in RemettreDiscord.
    /// </summary>
    private string etatDiscord;

    /// <summary>
    /// LangueClient tries these in this order, and the first locale whose patch file exists wins.
    /// </summary>
    static readonly string[] Langues = { "enUS", "enGB", "frFR", "deDE", "esES", "esMX", "ruRU" };

    /// <summary>
    /// Used by Deplacer so that the borderless form can be moved by dragging its title strip.
    /// </summary>
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int m, int w, int l);

    /// <summary>
    /// Builds both screens and the title strip before any network call; the token check waits for
    /// the Shown event, so the window is on screen before Demarrer starts background work.
    /// </summary>
    public Fenetre()
    {
        reglages = Reglages.Charger();
        Text = "cylevo-wotlk";
        FormBorderStyle = FormBorderStyle.None;
        ClientSize = new Size(1080, 660);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = C.Fond;
        ForeColor = C.Texte;
        Font = C.Police(10f);
        DoubleBuffered = true;
        // If the icon cannot be read, the default icon stays and the failure is ignored.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // bandeau de titre déplaçable
        var titre = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = C.Panneau };
        // The strip and both labels all forward mouse presses to Deplacer, so a drag anywhere on
        // them moves the window.
        titre.MouseDown += Deplacer;
        var logo = new Label { Text = "CYLEVO-WOTLK", Font = C.Gras(13f), ForeColor = C.Or, Location = new Point(18, 10), AutoSize = true };
        logo.MouseDown += Deplacer;
        var sous = new Label { Text = "Wrath of the Lich King 3.3.5a", Font = C.Police(9f), ForeColor = C.TexteDoux, Location = new Point(150, 15), AutoSize = true };
        sous.MouseDown += Deplacer;
        // Positions 1034 and 988 place the two 46-pixel buttons flush against the right edge of
        // the 1080-pixel client area.
        var fermer = BoutonTitre("✕", 1034);
        fermer.Click += (s, e) => Close();
        var reduire = BoutonTitre("—", 988);
        reduire.Click += (s, e) => WindowState = FormWindowState.Minimized;
        titre.Controls.AddRange(new Control[] { logo, sous, fermer, reduire });

        ConstruireConnexion();
        ConstruirePrincipal();
        // Order matters for docking because WinForms lays out the last added control first, so
        // titre takes its 44-pixel top band and the two Fill screens share what remains.
        Controls.Add(ecranPrincipal);
        Controls.Add(ecranConnexion);
        Controls.Add(titre);

        Shown += (s, e) => Demarrer();
    }

    private Label BoutonTitre(string t, int x)
    {
        var b = new Label { Text = t, Font = C.Police(11f), ForeColor = C.TexteDoux, Size = new Size(46, 44), Location = new Point(x, 0), TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand };
        // The close glyph turns red on hover and the minimise glyph only lighter; both return to
        // transparent when the mouse leaves.
        b.MouseEnter += (s, e) => { b.BackColor = t == "✕" ? C.Rouge : C.PanneauClair; b.ForeColor = Color.White; };
        b.MouseLeave += (s, e) => { b.BackColor = Color.Transparent; b.ForeColor = C.TexteDoux; };
        return b;
    }

    private void Deplacer(object s, MouseEventArgs e)
    {
        // Only a left-button press starts a move; other buttons are ignored.
        if (e.Button != MouseButtons.Left) return;
        ReleaseCapture();
        SendMessage(Handle, 0xA1, 2, 0);
    }

    /// <summary>Exécute sur le thread de l'interface, sans bloquer le launcher s'il est déjà fermé.</summary>
    private void Ui(Action a)
    {
        // Returns silently once the form is disposed; from a worker thread the action is queued
        // with BeginInvoke and not awaited, and a failure to queue is swallowed.
        if (IsDisposed) return;
        if (InvokeRequired) { try { BeginInvoke(a); } catch { } } else a();
    }

    /// <summary>Lance un travail réseau ou disque en arrière plan ; une erreur remonte à l'écran.</summary>
    private void Fond(Action travail)
    {
        // The thread is a background thread, so a pending request does not keep the process alive
        // after Close; any exception not caught inside travail reaches Erreur on the UI thread as
        // its message only.
        new Thread(() => {
            try { travail(); }
            catch (Exception ex) { Ui(() => Erreur(ex.Message)); }
        }) { IsBackground = true }.Start();
    }

    private void Erreur(string m)
    {
        // The target label follows the visible screen; on the main screen the status turns red and
        // stays red until the next Etat call sets a colour.
        if (ecranConnexion.Visible) { lblErreur.Text = m; lblErreur.Visible = true; }
        else { lblEtat.Text = m; lblEtat.ForeColor = C.Rouge; }
    }

    // ---------- page connexion ----------

    private void ConstruireConnexion()
    {
        // The 400 by 470 card starts centred in the 1080 by 616 area below the title strip (340 +
        // 400 + 340 and 73 + 470 + 73).
        ecranConnexion = new Panel { Dock = DockStyle.Fill, BackColor = C.Fond };
        var carte = new Panel { Size = new Size(400, 470), Location = new Point(340, 73), BackColor = C.Panneau };
        carte.Controls.Add(new Label { Text = "Connexion", Font = C.Gras(20f), ForeColor = C.Texte, Location = new Point(38, 30), AutoSize = true });
        carte.Controls.Add(new Label { Text = "Utilisez votre compte de jeu cylevo-wotlk.", ForeColor = C.TexteDoux, Location = new Point(40, 72), AutoSize = true });

        chNom = new Champ("Nom du compte", false) { Location = new Point(40, 108) };
        chMdp = new Champ("Mot de passe", true) { Location = new Point(40, 162) };
        // Return in the password box submits like the button, and SuppressKeyPress keeps the key
        // from reaching the text box.
        chMdp.Saisie.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Connexion(); } };
        lblErreur = new Label { ForeColor = C.Rouge, Location = new Point(40, 214), Size = new Size(320, 36), Visible = false };

        btnConnexion = new Bouton("Se connecter", C.Bleu) { Location = new Point(40, 252), Size = new Size(320, 44) };
        btnConnexion.Click += (s, e) => Connexion();

        carte.Controls.Add(new Label { Text = "ou", ForeColor = C.TexteDoux, Location = new Point(190, 306), AutoSize = true });
        btnDiscord = new Bouton("Continuer avec Discord", C.Discord) { Location = new Point(40, 332), Size = new Size(320, 44) };
        btnDiscord.Click += (s, e) => ConnexionDiscord();

        var creer = new LinkLabel { Text = "Créer un compte", Location = new Point(40, 400), AutoSize = true, LinkColor = C.Or, ActiveLinkColor = C.Or };
        creer.LinkClicked += (s, e) => Ouvrir("https://wow.realm.example/register");
        var oublie = new LinkLabel { Text = "Mot de passe oublié", Location = new Point(228, 400), AutoSize = true, LinkColor = C.TexteDoux, ActiveLinkColor = C.Texte };
        oublie.LinkClicked += (s, e) => Ouvrir("https://wow.realm.example/forgot_password");
        carte.Controls.Add(new Label { Text = "Avec Discord, le compte de jeu est créé au premier passage.", ForeColor = C.TexteDoux, Font = C.Police(8.5f), Location = new Point(40, 432), AutoSize = true });

        carte.Controls.AddRange(new Control[] { chNom, chMdp, lblErreur, btnConnexion, btnDiscord, creer, oublie });
        ecranConnexion.Controls.Add(carte);
        // Centres the card again on every resize, using integer halves of the spare width and
        // height.
        ecranConnexion.Resize += (s, e) => carte.Location = new Point((ecranConnexion.Width - carte.Width) / 2, (ecranConnexion.Height - carte.Height) / 2);
    }

    private static void Ouvrir(string url)
    {
        // Opens the address through the shell; if it cannot start, the failure is ignored and the
        // user sees nothing.
        try { Process.Start(url); } catch { }
    }

    private void Connexion()
    {
        // Only the name is trimmed; the password is sent exactly as typed.
        string nom = chNom.Saisie.Text.Trim(), mdp = chMdp.Saisie.Text;
        // Erreur writes to lblErreur here because this runs only from the sign-in screen.
        if (nom.Length == 0 || mdp.Length == 0) { Erreur("Saisissez votre nom de compte et votre mot de passe."); return; }
        btnConnexion.Enabled = btnDiscord.Enabled = false;
        btnConnexion.Text = "Connexion…";
        lblErreur.Visible = false;
        Fond(() => {
            Dictionary<string, object> d;
            // A request that fails (site unreachable, timeout) is shown like a refusal, so the
            // buttons come back and the user can try again.
            try
            {
                // The device label joins fixed text with the machine name, so a machine named PC1
                // is sent as "Launcher (PC1)".
                d = Api.Appel("connexion", null, new Dictionary<string, string> {
                    { "nom", nom }, { "mdp", mdp }, { "appareil", "Launcher (" + Environment.MachineName + ")" }
                }, null);
            }
            catch (Exception ex) { d = new Dictionary<string, object> { { "erreur", ex.Message } }; }
            // The buttons are restored in every outcome before the reply is read; success needs
            // "ok" to be true, and any other reply shows its "erreur" text.
            Ui(() => {
                btnConnexion.Enabled = btnDiscord.Enabled = true;
                btnConnexion.Text = "Se connecter";
                if (Api.Vrai(d, "ok")) Connecte(Api.Txt(d, "jeton"), Api.Txt(d, "nom"));
                else Erreur(Api.Txt(d, "erreur"));
            });
        });
    }

    private void ConnexionDiscord()
    {
        // Takes 24 bytes from the system random generator and writes them as 48 lowercase hex
        // digits without dashes.
        byte[] o = new byte[24];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(o);
        // L'identifiant de demande ne se devine pas : autorisation croisée empêchée.
        string etat = BitConverter.ToString(o).Replace("-", "").ToLowerInvariant();
        // Stored before the browser opens, so the polling loop and the final check can tell
        // whether this attempt is still the current one.
        etatDiscord = etat;
        Ouvrir("https://wow.realm.example/discord/login?launcher=" + etat);
        btnDiscord.Enabled = btnConnexion.Enabled = false;
        btnDiscord.Text = "En attente du navigateur…";
        lblErreur.Visible = false;
        Fond(() => {
            // Polls every two seconds for up to ten minutes, which is at most about 300 requests;
            // the sleep comes first, so the browser gets time before the first call.
            DateTime fin = DateTime.UtcNow.AddMinutes(10);
            while (DateTime.UtcNow < fin && etatDiscord == etat && !IsDisposed) {
                Thread.Sleep(2000);
                Dictionary<string, object> d;
                // A failed request is skipped and the loop carries on; only a reply with "pret"
                // set to true ends it early.
                try { d = Api.Appel("discord_attente", null, null, "&etat=" + etat); } catch { continue; }
                if (Api.Vrai(d, "pret")) {
                    // Activate brings the launcher back to the front after the user has finished
                    // in the browser.
                    Ui(() => { RemettreDiscord(); Connecte(Api.Txt(d, "jeton"), Api.Txt(d, "nom")); Activate(); });
                    return;
                }
            }
            // Reached on timeout, on disposal or when etatDiscord has changed; the check skips the
            // reset when another attempt has replaced this one or when success has already cleared
            // it.
            Ui(() => { if (etatDiscord == etat) { RemettreDiscord(); Erreur("Connexion Discord annulée ou expirée."); } });
        });
    }

    private void RemettreDiscord()
    {
        // Clearing the token stops any polling loop on its next turn.
        etatDiscord = null;
        btnDiscord.Enabled = btnConnexion.Enabled = true;
        btnDiscord.Text = "Continuer avec Discord";
    }

    private void Connecte(string jeton, string nom)
    {
        // The token and name are written to disk at once, so the next start skips the sign-in
        // screen as long as the server still accepts the token.
        reglages.Jeton = jeton;
        reglages.Nom = nom;
        reglages.Enregistrer();
        // The password box is emptied once sign-in succeeds.
        chMdp.Saisie.Clear();
        AfficherPrincipal();
    }

    // ---------- page principale ----------

    private void ConstruirePrincipal()
    {
        // Padding of 24 on the left and right and 20 on top frames all docked children.
        ecranPrincipal = new Panel { Dock = DockStyle.Fill, BackColor = C.Fond, Visible = false, Padding = new Padding(24, 20, 24, 0) };

        var barreHaut = new Panel { Dock = DockStyle.Top, Size = new Size(1032, 40), BackColor = C.Fond };
        lblCompte = new Label { Font = C.Gras(11f), ForeColor = C.Texte, Location = new Point(0, 8), AutoSize = true };
        lblServeur = new Label { Font = C.Police(9.5f), ForeColor = C.TexteDoux, Location = new Point(360, 11), AutoSize = true, Text = "Royaume : vérification…" };
        var site = new LinkLabel { Text = "Site", AutoSize = true, Location = new Point(812, 11), LinkColor = C.TexteDoux, ActiveLinkColor = C.Texte, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        site.LinkClicked += (s, e) => Ouvrir("https://wow.realm.example");
        var boutique = new LinkLabel { Text = "Boutique", AutoSize = true, Location = new Point(852, 11), LinkColor = C.TexteDoux, ActiveLinkColor = C.Texte, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        boutique.LinkClicked += (s, e) => Ouvrir("https://wow.realm.example/shop");
        var sortie = new LinkLabel { Text = "Déconnexion", AutoSize = true, Location = new Point(924, 11), LinkColor = C.TexteDoux, ActiveLinkColor = C.Rouge, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        sortie.LinkClicked += (s, e) => Deconnexion();
        barreHaut.Controls.AddRange(new Control[] { lblCompte, lblServeur, site, boutique, sortie });

        carrousel = new Carrousel { Dock = DockStyle.Fill };

        var bas = new Panel { Dock = DockStyle.Bottom, Size = new Size(1032, 128), BackColor = C.Fond };
        lblClient = new Label { Location = new Point(0, 20), Size = new Size(640, 20), ForeColor = C.TexteDoux, AutoEllipsis = true };
        lienDossier = new LinkLabel { Text = "Choisir le dossier du jeu…", Location = new Point(0, 44), AutoSize = true, LinkColor = C.Or, ActiveLinkColor = C.Or };
        lienDossier.LinkClicked += (s, e) => ChoisirClient();
        chkFenetre = new CheckBox { Text = "Mode fenêtré", Location = new Point(240, 43), AutoSize = true, ForeColor = C.TexteDoux, Checked = reglages.Fenetre };
        // Each toggle is saved at once; Jouer reads this flag when it writes gxWindow.
        chkFenetre.CheckedChanged += (s, e) => { reglages.Fenetre = chkFenetre.Checked; reglages.Enregistrer(); };
        lblEtat = new Label { Location = new Point(0, 74), Size = new Size(640, 20), ForeColor = C.TexteDoux, AutoEllipsis = true };
        // Hidden except while MettreAJour runs.
        barre = new ProgressBar { Location = new Point(0, 98), Size = new Size(640, 8), Style = ProgressBarStyle.Continuous, Maximum = 1000, Visible = false };
        btnJouer = new Bouton("JOUER", C.Bleu) { Size = new Size(260, 64), Location = new Point(772, 30), Font = C.Gras(16f), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        btnJouer.Click += (s, e) => ActionPrincipale();
        bas.Controls.AddRange(new Control[] { lblClient, lienDossier, chkFenetre, lblEtat, barre, btnJouer });

        // The Fill carousel is added first and the docked bars after it, so bas and barreHaut are
        // laid out first, the 8-pixel spacer sits under barreHaut, and the carousel takes the
        // rest.
        ecranPrincipal.Controls.Add(carrousel);
        ecranPrincipal.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8, BackColor = C.Fond });
        ecranPrincipal.Controls.Add(barreHaut);
        ecranPrincipal.Controls.Add(bas);
    }

    /// <summary>
    /// Starts the launcher self-update check in parallel, then decides which screen to show.
    /// </summary>
    private void Demarrer()
    {
        VerifierMiseAJourLauncher();
        // With no saved token, the sign-in screen shows at once and no request is made.
        if (reglages.Jeton.Length == 0) { AfficherConnexion(); return; }
        Fond(() => {
            Dictionary<string, object> d;
            // A network failure shows sign-in with the error but keeps the token, so the next
            // start tries it again; a reply without "ok" clears the saved token.
            try { d = Api.Appel("moi", reglages.Jeton, null, null); }
            catch (Exception ex) { Ui(() => { AfficherConnexion(); Erreur(ex.Message); }); return; }
            if (Api.Vrai(d, "ok")) Ui(AfficherPrincipal); else Ui(() => { reglages.Jeton = ""; reglages.Enregistrer(); AfficherConnexion(); });
        });
    }

    private void AfficherConnexion()
    {
        ecranPrincipal.Visible = false;
        ecranConnexion.Visible = true;
        // The saved name is filled in; focus goes to the password box if a name exists, otherwise
        // to the name box.
        chNom.Saisie.Text = reglages.Nom;
        (reglages.Nom.Length > 0 ? chMdp.Saisie : chNom.Saisie).Focus();
    }

    /// <summary>
    /// Shows the main screen at once, then loads the account, news and realm status on one worker
    /// thread while VerifierFichiers runs its own check in parallel.
    /// </summary>
    private void AfficherPrincipal()
    {
        ecranConnexion.Visible = false;
        ecranPrincipal.Visible = true;
        lblCompte.Text = reglages.Nom;
        MajClient();
        Fond(() => {
            // The token is checked again here; if the server refuses it, the token is cleared and
            // the user goes back to sign-in with the server's error.
            var moi = Api.Appel("moi", reglages.Jeton, null, null);
            if (!Api.Vrai(moi, "ok")) { Ui(() => { reglages.Jeton = ""; reglages.Enregistrer(); AfficherConnexion(); Erreur(Api.Txt(moi, "erreur")); }); return; }
            // Builds "name · N points" and adds the Discord name only when the reply contains a
            // non-empty one.
            Ui(() => lblCompte.Text = Api.Txt(moi, "nom") + "   ·   " + Api.Txt(moi, "points") + " points"
                + (Api.Txt(moi, "discord").Length > 0 ? "   ·   Discord : " + Api.Txt(moi, "discord") : ""));

            // These requests run one after another, so an exception in one skips the ones after
            // it, and its message reaches lblEtat through Fond.
            var act = Api.Appel("actualites", null, null, null);
            var liste = new List<Dictionary<string, object>>();
            object items;
            // Only an ArrayList under "actualites" is used, and each element is cast to a
            // dictionary; any other value leaves the carousel with an empty list.
            if (act.TryGetValue("actualites", out items) && items is ArrayList)
                foreach (object o in (ArrayList)items) liste.Add((Dictionary<string, object>)o);
            Ui(() => carrousel.Charger(liste));

            var s = Api.Appel("serveur", null, null, null);
            Ui(() => {
                // With en_ligne true and joueurs 12, the label reads "en ligne · 12 joueur(s)" in
                // green; otherwise it reads "hors ligne" in red.
                bool enLigne = Api.Vrai(s, "en_ligne");
                lblServeur.Text = "● cylevo-wotlk : " + (enLigne ? "en ligne · " + Api.Txt(s, "joueurs") + " joueur(s)" : "hors ligne");
                lblServeur.ForeColor = enLigne ? C.Vert : C.Rouge;
            });
        });
        VerifierFichiers();
    }

    private void Deconnexion()
    {
        // The token is copied before it is cleared so the background logout request can still send
        // it; the local sign-out neither waits for nor depends on the reply.
        string j = reglages.Jeton;
        reglages.Jeton = "";
        reglages.Enregistrer();
        Fond(() => Api.Appel("deconnexion", j, new Dictionary<string, string>(), null));
        AfficherConnexion();
    }

    // ---------- client WoW / fichiers ----------

    private Dictionary<string, object> jeu; // manifeste du jeu à installer, null si client existant
    /// <summary>
    /// A managed install (the manifest has a game entry) uses reglages.Jeu; otherwise the user's
    /// own client folder in reglages.Client is used.
    /// </summary>
    private string DossierJeu() { return jeu != null ? reglages.Jeu : reglages.Client; }
    /// <summary>
    /// For a managed install the executable name comes from the manifest entry; otherwise it is
    /// fixed.
    /// </summary>
    private string ExecutableJeu() { return jeu != null ? Api.Txt(jeu, "executable") : "Wow.exe"; }
    /// <summary>
    /// Returns the first locale whose Data\&lt;loc&gt;\patch-&lt;loc&gt;-3.MPQ exists, so a folder
    /// holding Data\frFR\patch-frFR-3.MPQ gives frFR; returns null for an empty path or when
    /// nothing matches.
    /// </summary>
    private static string LangueClient(string d)
    {
        if (string.IsNullOrEmpty(d)) return null;
        foreach (string l in Langues)
            if (File.Exists(Path.Combine(d, "Data", l, "patch-" + l + "-3.MPQ"))) return l;
        return null;
    }

    /// <summary>
    /// An empty path is invalid; a managed install needs only its executable, while a user client
    /// also needs a recognised locale file.
    /// </summary>
    private bool ClientValide(string d)
    {
        if (d.Length == 0) return false;
        if (jeu != null) return File.Exists(Path.Combine(d, ExecutableJeu()));
        return File.Exists(Path.Combine(d, "Wow.exe")) && LangueClient(d) != null;
    }

    private void MajClient()
    {
        // The windowed-mode box shows only for a user client, because Jouer writes Config.wtf only
        // in that case.
        chkFenetre.Visible = jeu == null;
        lienDossier.Text = jeu != null ? "Changer le dossier d'installation…" : "Choisir le dossier du jeu…";
        string d = DossierJeu();
        // There are three cases: a valid folder shows its path, a managed game not yet installed
        // shows its name and download size in gold, and otherwise no client is chosen.
        if (ClientValide(d)) { lblClient.Text = (jeu != null ? Api.Txt(jeu, "nom") + " " + Api.Txt(jeu, "version") + " : " : "Jeu : ") + d; lblClient.ForeColor = C.TexteDoux; }
        else if (jeu != null) { lblClient.Text = Api.Txt(jeu, "nom") + " n'est pas encore installé (" + Mo(Convert.ToInt64(jeu["taille"])) + ")."; lblClient.ForeColor = C.Or; }
        else { lblClient.Text = "Aucun client WoW 3.3.5a sélectionné."; lblClient.ForeColor = C.Or; }
    }

    /// <summary>
    /// Uses binary units, so 1610612736 bytes gives 1.5 Go and 5242880 gives 5.0 Mo; the decimal
    /// mark follows the current culture.
    /// </summary>
    private static string Mo(long o) { return o >= 1024L * 1024 * 1024 ? (o / 1024.0 / 1024 / 1024).ToString("0.0") + " Go" : (o / 1024.0 / 1024).ToString("0.0") + " Mo"; }

    private void ChoisirClient()
    {
        // For a managed install any folder picked in the dialog is saved, and VerifierFichiers
        // works out what to download; the user-client branch below validates the folder before
        // saving it.
        if (jeu != null)
        {
            // The default managed folder is <system drive>\Jeux\<game name> (the file-system root
            // where there is no system drive, as under Mono), with any character other than
            // letters, digits, '-' or a space taken out of the name.
            string parDefaut = string.IsNullOrEmpty(reglages.Jeu)
                ? Path.Combine(Path.GetPathRoot(Path.GetFullPath(Environment.SystemDirectory + Path.DirectorySeparatorChar)), "Jeux", Regex.Replace(Api.Txt(jeu, "nom"), @"[^\w\- ]", ""))
                : reglages.Jeu;
            // The default folder is preselected only if it already exists; otherwise the dialog
            // opens with no selection.
            using (var dialogue = new FolderBrowserDialog {
                Description = "Dossier d'installation de " + Api.Txt(jeu, "nom") + " (un dossier vide ou une installation existante)",
                SelectedPath = Directory.Exists(parDefaut) ? parDefaut : "", ShowNewFolderButton = true
            })
            {
                // Cancelling leaves the settings untouched.
                if (dialogue.ShowDialog(this) != DialogResult.OK) return;
                reglages.Jeu = dialogue.SelectedPath;
                reglages.Enregistrer();
            }
            MajClient();
            VerifierFichiers();
            return;
        }
        using (var dialogue = new FolderBrowserDialog
        {
            Description = "Dossier de World of Warcraft 3.3.5a (celui qui contient Wow.exe)",
            SelectedPath = reglages.Client
        })
        {
            if (dialogue.ShowDialog(this) != DialogResult.OK) return;
            string d = dialogue.SelectedPath;
            // Each rejection is shown on the status line and nothing is saved, so the previous
            // folder stays.
            if (!File.Exists(Path.Combine(d, "Wow.exe"))) { Erreur("Wow.exe est introuvable dans ce dossier."); return; }
            if (LangueClient(d) == null) { Erreur("Client WoW 3.3.5a non reconnu (aucun Data\\<langue>\\patch-<langue>-3.MPQ)."); return; }
            reglages.Client = d;
            reglages.Enregistrer();
            MajClient();
            VerifierFichiers();
        }
    }

    /// <summary>
    /// Hashes the whole file and returns lowercase hex without dashes, the form compared with the
    /// manifest strings by plain string equality.
    /// </summary>
    private static string Sha256(string f)
    {
        using (FileStream fs = File.OpenRead(f))
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
    }

    // Empreinte mémorisée taille + date : seuls les fichiers neufs ou modifiés sont relus.
    private static Dictionary<string, string> empreintes;
    /// <summary>
    /// Guards the shared empreintes dictionary, which several worker threads can read and fill.
    /// </summary>
    private static readonly object verrouEmpreintes = new object();
    /// <summary>
    /// The cache file sits in the user's roaming application data folder.
    /// </summary>
    private static string FichierEmpreintes()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrisaRix", "empreintes.txt");
    }

    /// <summary>
    /// The key joins the lowercase path, the length and the UTC write time in ticks, so any change
    /// of size or date misses the cache and forces a fresh hash.
    /// </summary>
    private static string Empreinte(string f)
    {
        FileInfo fi = new FileInfo(f);
        string cle = f.ToLowerInvariant() + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
        lock (verrouEmpreintes)
        {
            // Loaded on first use; a missing or unreadable file leaves the cache empty.
            if (empreintes == null)
            {
                empreintes = new Dictionary<string, string>();
                try
                {
                    string[] lignes = File.ReadAllLines(FichierEmpreintes());
                    // Each line is split at its last '=', because the path part of the key may
                    // itself contain '='; lines with no '=', or with '=' as their first character,
                    // are skipped.
                    foreach (string l in lignes) { int p = l.LastIndexOf('='); if (p > 0) empreintes[l.Substring(0, p)] = l.Substring(p + 1); }
                }
                catch { }
            }
            string e;
            if (empreintes.TryGetValue(cle, out e)) return e;
        }
        // The hash is computed outside the lock so a long read does not hold up other threads; two
        // callers may then hash the same file, and the second write stores the same value.
        string h = Sha256(f);
        lock (verrouEmpreintes) { empreintes[cle] = h; }
        return h;
    }

    private static void EnregistrerEmpreintes()
    {
        // Writes every entry, old and new, as key=hash lines; a write failure is ignored and only
        // means files are hashed again on the next run.
        lock (verrouEmpreintes)
        {
            if (empreintes == null) return;
            List<string> lignes = new List<string>();
            foreach (KeyValuePair<string, string> kv in empreintes) lignes.Add(kv.Key + "=" + kv.Value);
            try { File.WriteAllLines(FichierEmpreintes(), lignes.ToArray()); } catch { }
        }
    }

    /// <summary>
    /// Touches controls directly, so it must run on the UI thread; worker code reaches it through
    /// Ui.
    /// </summary>
    private void Etat(string t, Color c) { lblEtat.Text = t; lblEtat.ForeColor = c; }

    /// <summary>
    /// The flag is set here on the UI thread before the worker starts, so only one check or
    /// download runs at a time.
    /// </summary>
    private void VerifierFichiers()
    {
        if (travailEnCours) return;
        travailEnCours = true;
        btnJouer.Enabled = false;
        btnJouer.Text = "VÉRIFICATION";
        Etat("Vérification des fichiers…", C.TexteDoux);
        Fond(() => {
            List<Dictionary<string, object>> a = new List<Dictionary<string, object>>();
            string echec = null;
            Dictionary<string, object> j = null;
            bool valide = false;
            try
            {
                // The manifest decides the mode: a "jeu" dictionary means a managed install,
                // otherwise its top-level "fichiers" list describes the user's client.
                Dictionary<string, object> m = Api.Appel("manifeste", null, null, null);
                object mj;
                if (m.TryGetValue("jeu", out mj) && mj is Dictionary<string, object>) j = (Dictionary<string, object>)mj;
                // jeu is updated on the UI thread, but the worker keeps using its own j because
                // that update runs later.
                Ui(() => { jeu = j; MajClient(); });
                string d = j != null ? reglages.Jeu : reglages.Client;
                // A managed install needs its folder to exist and a user client needs Wow.exe;
                // when this is false no file is compared and the list stays empty.
                valide = d.Length > 0 && (j != null ? Directory.Exists(d) : File.Exists(Path.Combine(d, "Wow.exe")));
                object fs = j != null ? j["fichiers"] : (m.TryGetValue("fichiers", out mj) ? mj : null);
                string langue = j == null ? LangueClient(d) : null;
                if (valide && fs is ArrayList)
                {
                    foreach (object o in (ArrayList)fs)
                    {
                        var f = (Dictionary<string, object>)o;
                        // For a user client, files under Data/<locale>/ are kept only for the
                        // installed locale: with frFR, Data/deDE/... is skipped, while
                        // Data/frFR/... and paths without a locale folder are checked.
                        Match lg = Regex.Match(Api.Txt(f, "chemin"), @"^Data/([a-z]{2}[A-Z]{2})/");
                        if (j == null && lg.Success && lg.Groups[1].Value != langue) continue;
                        // Manifest paths use '/', which becomes a Windows separator under the game
                        // folder.
                        string local = Path.Combine(d, Api.Txt(f, "chemin").Replace('/', '\\'));
                        // The checks stop at the first mismatch: a missing file, then the size,
                        // then the cached or freshly computed SHA-256.
                        long taille = Convert.ToInt64(f["taille"]);
                        // Taille différente = différent, sans même lire le fichier.
                        if (!File.Exists(local) || new FileInfo(local).Length != taille || Empreinte(local) != Api.Txt(f, "sha256"))
                            a.Add(f);
                    }
                    EnregistrerEmpreintes(); // une seule écriture, pas une par fichier
                }
            }
            catch (Exception ex) { echec = ex.Message; }
            // The outcomes in order are: the check failed, the folder is not usable, files need
            // downloading (INSTALLER while the folder is not yet a valid game folder), or
            // everything matches.
            Ui(() => {
                travailEnCours = false;
                aMettreAJour = a;
                btnJouer.Enabled = true;
                MajClient();
                if (echec != null) { btnJouer.Text = "JOUER"; Etat("Vérification impossible (" + echec + ") : le jeu peut ne pas être à jour.", C.Rouge); }
                else if (!valide) { btnJouer.Text = jeu != null ? "INSTALLER" : "CHOISIR LE JEU"; Etat(jeu != null ? "Cliquez sur INSTALLER pour télécharger " + Api.Txt(jeu, "nom") + "." : "Indiquez où se trouve votre client World of Warcraft 3.3.5a.", C.Or); }
                else if (a.Count > 0) { long t = 0; foreach (var f in a) t += Convert.ToInt64(f["taille"]); btnJouer.Text = ClientValide(DossierJeu()) ? "METTRE À JOUR" : "INSTALLER"; Etat(a.Count + " fichier(s) à télécharger (" + Mo(t) + ").", C.Or); }
                else { btnJouer.Text = "JOUER"; Etat("Le jeu est à jour.", C.Vert); }
            });
        });
    }

    /// <summary>
    /// Chooses the click's action in order: pick a folder when none is set or the user client is
    /// invalid, download pending files, check again while the folder still fails ClientValide, or
    /// else start the game.
    /// </summary>
    private void ActionPrincipale()
    {
        if (DossierJeu().Length == 0 || (jeu == null && !ClientValide(DossierJeu())))
        {
            ChoisirClient();
        }
        else if (aMettreAJour.Count > 0)
        {
            MettreAJour();
        }
        else if (!ClientValide(DossierJeu()))
        {
            // Reached when nothing is pending but the folder still fails ClientValide, so the
            // check runs again instead of starting the game.
            VerifierFichiers();
        }
        else Jouer();
    }

    private void MettreAJour()
    {
        // Ignored while a check or download is running.
        if (travailEnCours) return;
        // The update is refused while any running process has the executable's name without its
        // extension.
        string proc = Path.GetFileNameWithoutExtension(ExecutableJeu());
        if (Process.GetProcessesByName(proc).Length > 0) { Etat("Fermez le jeu avant la mise à jour.", C.Rouge); return; }
        // Works on a copy, so the UI thread can replace or clear the field during the download.
        var liste = new List<Dictionary<string, object>>(aMettreAJour);
        string racine = DossierJeu();
        long total = 0;
        foreach (var f in liste) total += Convert.ToInt64(f["taille"]);
        try
        {
            // The folder is created first, so an unusable path fails here with its message; free
            // space must cover the total plus 100 MiB, so 2 GiB of files needs 2 GiB + 100 MiB
            // free.
            Directory.CreateDirectory(racine);
            var lecteur = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(racine)));
            if (lecteur.AvailableFreeSpace < total + 100L * 1024 * 1024)
            {
                Etat("Espace disque insuffisant : " + Mo(total) + " nécessaires sur " + lecteur.Name + ".", C.Rouge);
                return;
            }
        }
        catch (Exception ex) { Etat("Dossier inutilisable : " + ex.Message, C.Rouge); return; }
        // From here the flag stays set until the worker's success or failure branch clears it.
        travailEnCours = true;
        btnJouer.Enabled = false;
        btnJouer.Text = "TÉLÉCHARGEMENT";
        barre.Visible = true;
        barre.Value = 0;
        Fond(() => {
            // fait counts bytes across all files, so progress and speed cover the whole list.
            long fait = 0;
            DateTime debut = DateTime.UtcNow;
            try
            {
                foreach (var f in liste)
                {
                    string chemin = Api.Txt(f, "chemin").Replace('/', '\\');
                    // Server paths are resolved to an absolute path and must stay under the
                    // install folder plus a trailing separator; a "..\" entry, or a sibling folder
                    // whose name merely begins with the same text, is refused.
                    string destination = Path.GetFullPath(Path.Combine(racine, chemin));
                    if (!destination.StartsWith(Path.GetFullPath(racine).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Chemin refusé : " + chemin);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    string provisoire = destination + ".part";

                    var req = (HttpWebRequest)WebRequest.Create(Api.Txt(f, "url"));
                    req.UserAgent = "BrisaRix";
                    // Allows 30 s to get the response and 60 s for each read from the stream.
                    req.Timeout = 30000;
                    req.ReadWriteTimeout = 60000;
                    using (var rep = req.GetResponse())
                    using (Stream flux = rep.GetResponseStream())
                    using (FileStream fs = File.Create(provisoire))
                    {
                        byte[] tampon = new byte[64 * 1024];
                        int n;
                        DateTime dernier = DateTime.MinValue;
                        while ((n = flux.Read(tampon, 0, tampon.Length)) > 0)
                        {
                            fs.Write(tampon, 0, n);
                            fait += n;
                            // Progress is posted at most every 200 ms rather than once per 64 KiB
                            // block.
                            if ((DateTime.UtcNow - dernier).TotalMilliseconds > 200)
                            {
                                dernier = DateTime.UtcNow;
                                // Average speed since the batch started; the divisor is at least
                                // one second.
                                double vit = fait / Math.Max(1, (DateTime.UtcNow - debut).TotalSeconds);
                                // fait is copied because the lambda runs later on the UI thread
                                // while this loop keeps adding to it.
                                long fait2 = fait;
                                Ui(() => {
                                    // For example, 50 MiB done of 200 MiB gives 50 × 1000 / 200 =
                                    // 250, a quarter of the bar; total is raised to at least 1 so
                                    // the division never uses zero.
                                    barre.Value = (int)Math.Min(barre.Maximum, fait2 * barre.Maximum / Math.Max(1, total));
                                    Etat("Téléchargement… " + Mo(fait2) + " / " + Mo(total) + "  ·  " + Mo((long)vit) + "/s", C.TexteDoux);
                                });
                            }
                        }
                    }
                    // A hash mismatch deletes the .part file and stops the whole batch; files
                    // already moved into place stay.
                    if (Sha256(provisoire) != Api.Txt(f, "sha256"))
                    {
                        File.Delete(provisoire);
                        throw new Exception("Fichier corrompu pendant le téléchargement (" + Path.GetFileName(destination) + "), réessayez.");
                    }
                    // The old file is deleted first because File.Move does not overwrite an
                    // existing target.
                    if (File.Exists(destination)) File.Delete(destination);
                    File.Move(provisoire, destination);
                }
                // Runs only for a user client; a managed install keeps its folder as it is.
                if (jeu == null)
                {
                    // Le cache du client est vidé après la mise à jour.
                    try { string cache = Path.Combine(racine, "Cache"); if (Directory.Exists(cache)) Directory.Delete(cache, true); } catch { }
                }
                Ui(() => {
                    travailEnCours = false;
                    barre.Visible = false;
                    // Clears the field, not the worker's copy, so the next click starts the game.
                    aMettreAJour.Clear();
                    btnJouer.Enabled = true;
                    btnJouer.Text = "JOUER";
                    MajClient();
                    Etat("Le jeu est à jour.", C.Vert);
                });
            }
            catch (Exception ex)
            {
                // On failure aMettreAJour is left as it was, so the next click downloads the whole
                // list again, including files already replaced.
                Ui(() => { travailEnCours = false; barre.Visible = false; btnJouer.Enabled = true; btnJouer.Text = ClientValide(DossierJeu()) ? "METTRE À JOUR" : "INSTALLER"; Etat(ex.Message, C.Rouge); });
            }
        });
    }

    /// <summary>
    /// Prepares a user client's settings, then starts the executable from its own folder and
    /// minimises the launcher.
    /// </summary>
    private void Jouer()
    {
        string d = DossierJeu();
        try
        {
            // Only a user client's files are rewritten; a managed game is started as it is.
            if (jeu == null)
            {
                // realmlist forcée dans Data\<langue>.
                File.WriteAllText(Path.Combine(d, "Data", LangueClient(d) ?? "enUS", "realmlist.wtf"), "set realmlist wow.realm.example\r\n", new UTF8Encoding(false));

                // Config.wtf : royaume, compte et mode fenêtré.
                string wtf = Path.Combine(d, "WTF");
                // Config.wtf is edited line by line, so the user's other settings are kept.
                Directory.CreateDirectory(wtf);
                string cfg = Path.Combine(wtf, "Config.wtf");
                var lignes = new List<string>(File.Exists(cfg) ? File.ReadAllLines(cfg) : new string[0]);
                Dictionary<string, string> reglagesCfg = new Dictionary<string, string>
                {
                    { "realmList", "wow.realm.example" }, { "accountName", reglages.Nom },
                    { "gxWindow", reglages.Fenetre ? "1" : "0" }, { "gxMaximize", "0" }
                };
                foreach (var kv in reglagesCfg)
                {
                    // Quotes are stripped from each value so it cannot end the quoted field; an
                    // account name abc becomes SET accountName "abc".
                    string ligne = "SET " + kv.Key + " \"" + kv.Value.Replace("\"", "") + "\"";
                    // An existing SET line for the key, matched without regard to case, is
                    // replaced in place; otherwise the line is appended.
                    int idx = lignes.FindIndex(l => Regex.IsMatch(l, "^SET " + kv.Key + " ", RegexOptions.IgnoreCase));
                    if (idx >= 0) lignes[idx] = ligne; else lignes.Add(ligne);
                }
                File.WriteAllLines(cfg, lignes.ToArray());
            }

            // The path is resolved to a full path and must begin with the game folder's full path
            // before it is started.
            string exe = Path.GetFullPath(Path.Combine(d, ExecutableJeu()));
            if (!exe.StartsWith(Path.GetFullPath(d), StringComparison.OrdinalIgnoreCase)) throw new Exception("exécutable refusé");
            // The working directory is the executable's own folder, so relative paths used by the
            // game resolve there.
            Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe) });
            Etat("Bon jeu !", C.Vert);
            WindowState = FormWindowState.Minimized;
        }
        catch (Exception ex) { Etat("Lancement impossible : " + ex.Message, C.Rouge); }
    }

    // ---------- mise à jour du launcher ----------

    private void VerifierMiseAJourLauncher()
    {
        // Runs at every start in the background, independent of sign-in; any exception from the
        // request, download or file writes reaches Erreur through Fond.
        Fond(() => {
            var m = Api.Appel("manifeste", null, null, null);
            object o;
            if (!m.TryGetValue("launcher", out o) || !(o is Dictionary<string, object>)) return;
            var l = (Dictionary<string, object>)o;
            Version distante;
            // An unparsable remote version ends the check, and an update happens only when the
            // remote version is strictly greater, for example 1.2.0 over 1.1.9.
            if (!Version.TryParse(Api.Txt(l, "version"), out distante)) return;
            if (distante <= System.Reflection.Assembly.GetExecutingAssembly().GetName().Version) return;

            string courant = Application.ExecutablePath;
            // The new exe is saved beside the current one with a .nouveau suffix and is deleted if
            // its hash differs from the manifest.
            string nouveau = courant + ".nouveau";
            using (var wc = new WebClient()) wc.DownloadFile(Api.Txt(l, "url"), nouveau);
            if (Sha256(nouveau) != Api.Txt(l, "sha256")) { File.Delete(nouveau); return; }

            // The script has a fixed name in the temp folder, so a later update overwrites it.
            string bat = Path.Combine(Path.GetTempPath(), "brisarix-maj.cmd");
            // The script waits about two seconds (ping -n 3) so this process can exit and release
            // its exe, then swaps in the new file, restarts it and deletes itself. It is written in
            // the OEM code page, which cmd reads, so an accented path stays intact.
            File.WriteAllText(bat,
                "@echo off\r\nping -n 3 127.0.0.1 >nul\r\nmove /y \"" + nouveau + "\" \"" + courant + "\" >nul\r\n" +
                "start \"\" \"" + courant + "\"\r\ndel \"%~f0\"\r\n", Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage));
            // The script runs only if the user answers Yes, and the launcher then closes so the
            // script can replace its file; on No, the downloaded file and the script stay where
            // they are.
            Ui(() => {
                if (MessageBox.Show(this, "Une nouvelle version du launcher (" + distante + ") est prête. Redémarrer maintenant ?", "cylevo-wotlk", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    // Starts cmd hidden and without a console window.
                    Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + bat + "\"") { WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true });
                    Close();
                }
            });
        });
    }
}
