using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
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

        static Logon()
        {
            // Mono's HttpWebRequest completes its requests on the current SynchronizationContext,
            // and HttpClient waits for them on the UI thread, so no such context is installed.
            WindowsFormsSynchronizationContext.AutoInstall = false;
        }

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

            // The news is fetched off the UI thread once the window opens.
            Messaging.LoginMessage += OnLoginMessage;
            Disposed += (sender, e) => Messaging.LoginMessage -= OnLoginMessage;
            Load += (sender, e) => ThreadPool.QueueUserWorkItem(state => Messaging.GetLatest());
        }

        /**
         * Shows the latest login news on the UI thread.
         */
        private void OnLoginMessage(object sender, LoginMessage message)
        {
            BeginInvoke((MethodInvoker)delegate
            {
                News.Text = message.Title + " (" + message.Published.ToShortDateString() + ")" + Environment.NewLine + Environment.NewLine + message.Content;
            });
        }

        /**
         * Signs in at the base URL. An Err answer shows its ErrorText and the window stays.
         * Otherwise every file of the load list is brought into the cache, the files that the
         * list no longer names are cleared, the first Program is started and the window closes.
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

            Element loadList = LogonData.GetElement("LoadList");
            string program = null;
            foreach (Element entry in loadList.GetElements("Program").Concat(loadList.GetElements("Data")))
            {
                string url = entry.GetAttribute("Url");
                string size = entry.GetAttribute("Size");
                HttpClient.AddFileKey(url, entry.GetAttribute("Time"), size == "" ? -1 : long.Parse(size));
                HttpClient http = new HttpClient(url);
                http.OnProgress = OnProgress;
                Status.Text = url;
                int result = http.GetFile();
                if (result < 0)
                {
                    Status.Text = url + ": " + result;
                    return;
                }
                if (program == null && entry.Name == "Program")
                    program = http.CacheFilePath;
            }
            new ClearCache(LogonData, BaseUrl);
            Process.Start(program, string.Join(" ", Args));
            Close();
        }

        /**
         * Shows a download's progress; a length of -1 is unknown.
         */
        private void OnProgress(HttpClient http, int pos, int length)
        {
            if (length < 0)
            {
                Progress.Style = ProgressBarStyle.Marquee;
                return;
            }
            Progress.Style = ProgressBarStyle.Continuous;
            Progress.Maximum = length;
            Progress.Value = pos;
        }
    }
}
