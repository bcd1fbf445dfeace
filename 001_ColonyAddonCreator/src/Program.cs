/*
 * Turns on visual styles and runs MainForm until its window closes.
 */
using System;
using System.Windows.Forms;

namespace ColonyAddonCreator {
    static class Program {
        [STAThread]
        static void Main() {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
