using System.Drawing;
using System.Windows.Forms;

/// <summary>Bouton plat de la couleur donnée.</summary>
internal class Bouton : Button
{
    public Bouton(string texte, Color couleur)
    {
        Text = texte;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = couleur;
        ForeColor = Color.White;
        Font = C.Gras(10.5f);
        Cursor = Cursors.Hand;
    }
}
