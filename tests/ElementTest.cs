/*
 * Checks Element's path indexer, renaming, attribute copying and removal, and insertion next to a
 * named element, by comparing the XML that ToString gives.
 */
using Xunit;

namespace CetsBoot.Tests
{
    public class ElementTest
    {
        [Fact]
        public void IndexerCreatesAMissingPathAndRemovesTheChildWhenSetEmpty()
        {
            Document doc = new Document("Root");
            // Setting a path creates every missing element on it: A, then B inside A.
            doc["A/B"] = "x";
            Assert.Equal("<Root><A><B>x</B></A></Root>", doc.ToString());
            doc["A/B"] = "y";
            Assert.Equal("y", doc["A/B"]);
            // An empty value removes B. A is left with no children and serializes as an open and a
            // close tag.
            doc["A/B"] = "";
            doc["A/C"] = "z";
            Assert.True(doc.RemoveChild("A/C", 0));
            Assert.Equal("<Root><A></A></Root>", doc.ToString());
            // An empty value on A removes A itself.
            doc["A"] = "";
            Assert.Null(doc.GetElement("A"));
        }

        [Fact]
        public void RenameKeepsThePlaceAndCopyDocumentAttributesLeavesTheRootItsOwn()
        {
            Document doc = new Document("Root");
            doc.SetAttribute("version", "2");
            Element a = doc.AddElement("A");
            doc.AddElement("B");
            // Rename returns the element, which keeps its place before B; copying the root's
            // attributes onto the root itself adds nothing.
            a.Rename("C").CopyDocumentAttributes();
            doc.GetElement("/Root").CopyDocumentAttributes();
            Assert.Equal("<Root version=\"2\"><C version=\"2\" /><B /></Root>", doc.ToString());
        }

        [Fact]
        public void SetAttributeWithABlankValueRemovesTheAttribute()
        {
            Document doc = new Document("Root");
            doc.SetAttribute("name", "value");
            Assert.Equal("value", doc.GetAttribute("name"));
            // A value of only spaces counts as blank.
            doc.SetAttribute("name", "  ");
            Assert.Empty(doc.Attributes);
        }

        [Fact]
        public void InsertElementByNamePutsTheElementAfterOrBeforeTheNamedOneOrAtTheEnd()
        {
            Document doc = new Document("Root");
            Element a = doc.AddElement("A");
            doc.AddElement("B");
            doc.InsertElementByName(new Document("After").GetElement("/After"), a, true);
            doc.InsertElementByName(new Document("Before").GetElement("/Before"), a, false);
            // The anchor is not a child of doc, so the element is added at the end.
            doc.InsertElementByName(new Document("End").GetElement("/End"), new Document("Other"), true);
            Assert.Equal("<Root><Before /><A /><After /><B /><End /></Root>", doc.ToString());
        }
    }
}
