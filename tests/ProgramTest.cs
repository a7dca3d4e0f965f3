using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CetsBoot.Tests
{
    public class ProgramTest
    {
        /// <summary>
        /// Main runs the message loop of a Logon; the test closes it once the loop is idle.
        /// </summary>
        [Fact]
        public void MainOpensTheLogonWindow()
        {
            Form opened = null;
            EventHandler close = (s, e) =>
            {
                if (Application.OpenForms.Count == 0)
                    return;
                opened = Application.OpenForms[0];
                opened.Close();
            };
            Application.Idle += close;
            try
            {
                typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { new[] { "http://127.0.0.1:8080/app/" } });
            }
            finally
            {
                Application.Idle -= close;
            }
            Assert.IsType<Logon>(opened);
        }
    }
}
