using System.Drawing;

/// <summary>Couleurs et polices du launcher : un thème sombre.</summary>
internal static class C
{
    public static readonly Color Fond = Color.FromArgb(16, 18, 24), Panneau = Color.FromArgb(26, 29, 38), PanneauClair = Color.FromArgb(44, 48, 62);
    public static readonly Color Texte = Color.FromArgb(232, 234, 240), TexteDoux = Color.FromArgb(150, 156, 172);
    public static readonly Color Or = Color.FromArgb(222, 178, 84), Bleu = Color.FromArgb(38, 110, 212), Discord = Color.FromArgb(88, 101, 242);
    public static readonly Color Rouge = Color.FromArgb(222, 72, 72), Vert = Color.FromArgb(76, 186, 110);

    public static Font Police(float taille) { return new Font("Segoe UI", taille); }
    public static Font Gras(float taille) { return new Font("Segoe UI", taille, FontStyle.Bold); }
}
