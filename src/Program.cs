/*
 * Runs the Logon form, given the command-line arguments, as the main window.
 */
using System.Windows.Forms;

namespace CetsBoot
{
    public class Program
    {
        private static void Main(string[] args)
        {
            #region Logon

            Application.Run(new Logon(args));

            #endregion
        }
    }
}
