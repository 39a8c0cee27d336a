// Jeu de remplacement : tient lieu du client du jeu (Wow.exe), qui n'est pas reconstruit ici.
// Il note seulement qu'il a été lancé, et dans quel dossier, dans lancement.txt de ce dossier.
using System;
using System.IO;

internal static class Jeu
{
    static void Main()
    {
        File.AppendAllText("lancement.txt", "lancé dans " + Environment.CurrentDirectory + Environment.NewLine);
    }
}
