using System.Drawing;
using System.Windows.Forms;

/// <summary>Champ de saisie avec sa légende, de la largeur de la carte de connexion.</summary>
internal class Champ : Panel
{
    public readonly TextBox Saisie;

    public Champ(string legende, bool secret)
    {
        Size = new Size(320, 50);
        Controls.Add(new Label { Text = legende, Font = C.Police(9f), ForeColor = C.TexteDoux, Location = new Point(0, 0), AutoSize = true });
        Saisie = new TextBox { Location = new Point(0, 22), Width = 320, BackColor = C.PanneauClair, ForeColor = C.Texte, BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = secret };
        Controls.Add(Saisie);
    }
}
