using System;
using System.Drawing;
using System.Windows.Forms;

namespace CetsBoot
{
    /**
     * The sign-in window. args[0] is the server's base URL.
     */
    public class Logon : Form
    {
        private readonly string[] Args;
        private readonly string BaseUrl;
        private readonly TextBox User = new TextBox { Name = "User" };
        private readonly TextBox Password = new TextBox { Name = "Password", UseSystemPasswordChar = true };
        private readonly Button LogOn = new Button { Name = "LogOn", Text = "Log on" };
        private readonly Label News = new Label { Name = "News" };
        private readonly ProgressBar Progress = new ProgressBar { Name = "Progress" };
        private readonly Label Status = new Label { Name = "Status" };
        /** The server's answer to the logon: Config and LoadList. */
        internal Document LogonData;

        public Logon(string[] args)
        {
            Args = args;
            BaseUrl = args.Length > 0 ? args[0] : "";
            Text = "CetsBoot";
            ClientSize = new Size(400, 300);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            News.SetBounds(12, 12, 376, 130);
            Controls.Add(new Label { Text = "User name", Bounds = new Rectangle(12, 154, 100, 20) });
            User.SetBounds(120, 152, 268, 20);
            Controls.Add(new Label { Text = "Password", Bounds = new Rectangle(12, 184, 100, 20) });
            Password.SetBounds(120, 182, 268, 20);
            LogOn.SetBounds(288, 212, 100, 26);
            Progress.SetBounds(12, 248, 376, 16);
            Status.SetBounds(12, 270, 376, 20);
            Controls.AddRange(new Control[] { News, User, Password, LogOn, Progress, Status });
            AcceptButton = LogOn;
            LogOn.Click += OnLogOn;
        }

        /**
         * Signs in at the base URL. An Err answer shows its ErrorText and the window stays.
         */
        private void OnLogOn(object sender, EventArgs e)
        {
            HttpClient.SetCredentials(BaseUrl, User.Text, Password.Text);
            Document request = new Document("Logon");
            request["User"] = User.Text;
            Document answer = request.DoIO(BaseUrl);
            Element err = answer.GetElement("Err");
            if (err != null)
            {
                Status.Text = err["ErrorText"];
                return;
            }
            LogonData = answer;
        }
    }
}
