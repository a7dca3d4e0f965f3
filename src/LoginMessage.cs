/*
 * Holds one login news item copied from a syndication feed entry, marked for data contract and
 * binary serialization under the CETS.Login.UI namespace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel.Syndication;

namespace CetsBoot
{
    [DataContract(Namespace = "CETS.Login.UI")]
    [Serializable]
    public class LoginMessage
    {
        public LoginMessage()
        {
        }

        public LoginMessage(SyndicationItem syndicationItem)
        {
            Id = syndicationItem.Id;
            // Only the DateTime part of each DateTimeOffset is kept, so the offset is dropped.
            Published = syndicationItem.PublishDate.DateTime;
            Updated = syndicationItem.LastUpdatedTime.DateTime;
            Title = syndicationItem.Title.Text;
            // Content stays null when the entry's content is not text content, even though the
            // contract marks it required.
            Content = (syndicationItem.Content as TextSyndicationContent)?.Text;
            // Tags keeps only the category names, in feed order.
            Tags = syndicationItem.Categories.Select(i => i.Name).ToList();
        }

        [DataMember(IsRequired = true)]
        public string Id { get; set; }

        [DataMember(IsRequired = true)]
        public DateTime Published { get; set; }

        [DataMember(IsRequired = true)]
        public DateTime Updated { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string Title { get; set; }

        [DataMember(IsRequired = true)]
        public string Content { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public IList<string> Tags { get; set; }
    }
}
