using System;
using System.Windows.Forms;

internal static class Programme
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new Fenetre());
    }
}
