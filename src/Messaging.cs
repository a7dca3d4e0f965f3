/*
 * Fetches the first entry of a login news feed and passes it to subscribers of the LoginMessage
 * event. GetLatest takes the first item from GetPage and raises the event with a null sender.
 * GetPage turns any read or parse failure into a trace warning and an empty list, so no event is
 * raised then.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel.Syndication;
using System.Xml;

namespace CetsBoot
{
    public static class Messaging
    {
        private const string BlogUrl = "https://loginnews.example/feeds/posts/default";
        private const int PageSize = 1;

        public static EventHandler<LoginMessage> LoginMessage;

        public static void GetLatest()
        {
            var message = GetPage().FirstOrDefault();
            if (message != null)
            {
                OnLoginMessage(message);
            }
        }

        private static IList<LoginMessage> GetPage()
        {
            try
            {
                // With PageSize 1, the query asks for one entry starting at index 1.
                using (var xmlReader = XmlReader.Create(string.Format("{0}?start-index={1}&max-results={2}", BlogUrl, 1, PageSize)))
                {
                    var feed = SyndicationFeed.Load(xmlReader);
                    return feed.Items.Select(i => new LoginMessage(i)).ToList();
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Failed: " + ex.Message);
            }

            return new List<LoginMessage>();
        }

        private static void OnLoginMessage(LoginMessage message)
        {
            if (message == null)
            {
                return;
            }

            // Subscribers run synchronously on the calling thread.
            LoginMessage?.Invoke(null, message);
        }
    }
}
