/*
 * Clicks through the Logon window's own controls, first with a wrong password and then the right
 * one, and checks the status text and the stored logon data after each attempt; every test in the
 * assembly runs one at a time.
 */
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CetsBoot.Tests
{
    /// <summary>
    /// Drives the Logon as a user would, against the application server stand-in that
    /// stubs/start runs at 127.0.0.1:8080 (user demo, password secret).
    /// </summary>
    public class LogonTest
    {
        internal const string BaseUrl = "http://127.0.0.1:8080/app/";

        internal static void SignIn(Logon logon, string user, string password)
        {
            // Controls are found by the Name each gets in the Logon constructor, so renaming one
            // breaks this lookup.
            logon.Controls["User"].Text = user;
            logon.Controls["Password"].Text = password;
            ((Button)logon.Controls["LogOn"]).PerformClick();
        }

        [Fact]
        public void WrongPasswordShowsTheErrorAndTheRightOneGetsTheLogonData()
        {
            using (Logon logon = new Logon(new[] { BaseUrl }))
            {
                logon.Show();
                SignIn(logon, "demo", "wrong");
                Assert.Contains("401", logon.Controls["Status"].Text);
                Assert.Null(logon.LogonData);

                // The same window takes a second attempt after a failure; success also downloads
                // the load list, starts its first Program and closes the window.
                SignIn(logon, "demo", "secret");
                Assert.NotNull(logon.LogonData.GetElement("LoadList"));
            }
        }
    }
}
