/*
 * Turns on visual styles, then runs MainForm as the app's message loop.
 */
using System.Windows.Forms;

namespace BrileVik.Windows;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new MainForm());
    }
}
