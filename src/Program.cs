/*
 * Runs MainForm as the application's main window on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace MoJoRemoteHelp
{
    static class Program
    {
        [STAThread]
        static void Main(){Application.Run(new MainForm());}
    }
}
