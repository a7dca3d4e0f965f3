/*
 * Checks that an opened Logon shows the newest post of the login news feed, and that a
 * LoginMessage gets no content from an item whose content is not text.
 */
using System;
using System.ServiceModel.Syndication;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CetsBoot.Tests
{
    /// <summary>
    /// The login news, from the feed stand-in that stubs/start runs as https://loginnews.example.
    /// </summary>
    public class NewsTest
    {
        [Fact]
        public void TheOpenedLogonShowsTheNewestPost()
        {
            using (Logon logon = new Logon(new[] { LogonTest.BaseUrl }))
            {
                logon.Show();
                Control news = logon.Controls["News"];
                // The news arrives through BeginInvoke, which runs only while messages are pumped,
                // so DoEvents is called, for up to about 10 s.
                for (int i = 0; i < 100 && news.Text == ""; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(100);
                }
                // The date between the brackets depends on the culture, so only the title and the
                // content are compared.
                Assert.StartsWith("Maintenance on Saturday (", news.Text);
                Assert.EndsWith("The servers are down from 06:00 to 08:00.", news.Text);
            }
        }

        [Fact]
        public void LoginMessageHasNoContentWhenTheItemsContentIsNotText()
        {
            // URL content rather than text content, so LoginMessage has no text to take.
            SyndicationContent link = new UrlSyndicationContent(new Uri("https://loginnews.example/post"), "text/html");
            SyndicationItem item = new SyndicationItem("Title", link, null, "id", DateTimeOffset.Now);
            Assert.Null(new LoginMessage(item).Content);
        }
    }
}
