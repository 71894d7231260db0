/*
 * Starts the Windows Forms message loop on an ApplicationContext, which is handed to StateMachine
 * before the loop runs.
 */
using System;
using System.Windows.Forms;

namespace EOLTester {
    internal static class Program {
        [STAThread]
        static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            ApplicationContext applicationContext = new ApplicationContext();
            StateMachine stateMachine = new StateMachine(applicationContext);
            Application.Run(applicationContext);
        }
    }
}
