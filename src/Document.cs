using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;

namespace CetsBoot
{
    /** 
     * Represents an Xml document, creates errors from exceptions and Xml Errors.
     * Handles string/byte encoding.
     */
    public class Document : Element
    {
        public static bool GZIP = true;
        /// <summary>
        /// Written before output only when the document has no declaration of its own.
        /// </summary>
        private static byte[] _xml = Encoding.ASCII.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
        /**
         * Creates an Xml document mediator.
         */
        public Document()
        {
            OwnerDoc = new XmlDocument();
            OwnerDoc.PreserveWhitespace = true;
            OwnerDoc.AppendChild(OwnerDoc.CreateXmlDeclaration("1.0", "Windows-1252", null));
        }
        /**
         * Creates a document mediator around an existing document.
         */
        public Document(XmlDocument doc)
        {
            OwnerDoc = doc;
            Xml = doc.DocumentElement;
        }
        /**
         * Creates an empty Xml document containing the element root.
         */
        public Document(string tag) : this(tag, "windows-1252") { }
        /**
         * Creates an empty Xml document containing the element root.
         */
        public Document(string tag, string encoding)
        {
            OwnerDoc = new XmlDocument();
            OwnerDoc.PreserveWhitespace = true;
            if (String.Compare(encoding, "utf-8", true) != 0)
                OwnerDoc.AppendChild(OwnerDoc.CreateXmlDeclaration("1.0", encoding, null));
            OwnerDoc.AppendChild(OwnerDoc.CreateElement(tag));
            Xml = OwnerDoc.DocumentElement;
        }
        /**
         * Gets the encoding of the root Element of this document.
         */
        public string GetEncoding()
        {
            XmlDeclaration d = OwnerDoc.FirstChild as XmlDeclaration;
            if (d != null)
                return d.Encoding;
            else
                return "utf-8";
        }
        private string XmlError;
        public Exception Error;
        /**
         * Loads Xml from a Stream, gzipped or otherwise
         */
        public bool Load(Stream from)
        {
            XmlError = "";
            Error = null;
            MemoryStream to = new MemoryStream();
            try
            {
                byte[] buf = new byte[1024];
                while (true)
                {
                    int n = from.Read(buf, 0, buf.Length);
                    if (n <= 0)
                        break;
                    to.Write(buf, 0, n);
                }
                to.Position = 0;
                if (to.ReadByte() == 0x1f && to.ReadByte() == 0x8b)
                {
                    to.Position = 0;
                    OwnerDoc.Load(new GZipStream(to, CompressionMode.Decompress));
                }
                else
                {
                    to.Position = 0;
                    OwnerDoc.Load(to);
                }
                Xml = OwnerDoc.DocumentElement;

                return true;
            }
            catch (XmlException ex)
            {
                Error = ex;
                Console.WriteLine(ex);
                Console.WriteLine("--- BEGIN DATA ---");
                to.Position = 0;
                Stream from2;
                // After an XML error the payload is echoed byte by byte into XmlError and the
                // console, so CreateError can send it back. Each byte becomes one char, so
                // multi-byte text is split.
                if (to.ReadByte() == 0x1f && to.ReadByte() == 0x8b)
                {
                    to.Position = 0;
                    from2 = new GZipStream(to, CompressionMode.Decompress);
                }
                else
                {
                    to.Position = 0;
                    from2 = to;
                }
                while (true)
                {
                    int n = from2.ReadByte();
                    if (n < 0)
                        break;
                    XmlError += ((char)n).ToString();
                    Console.Write((char)n);
                }
                Console.WriteLine("\r\n--- END DATA ---");
                return false;
            }
            catch (Exception ex)
            {
                Error = ex;
                Console.WriteLine(ex);
                return false;
            }
        }
        /**
         * Loads this documents Xml from a file.
         */
        public bool Load(string path)
        {
            FileStream f = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                return Load(f);
            }
            finally
            {
                f.Close();
            }
        }
        /**
         * Loads Xml from a string
         */
        public bool LoadXml(string xml)
        {
            try
            {
                OwnerDoc.LoadXml(xml);
                Xml = OwnerDoc.DocumentElement;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return false;
            }
        }
        /**
         * Saves this document as Pretty Printed formated Xml.
         */
        public void PPrint(string fn)
        {
            FileStream f = null;
            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(fn))))
                    return;
                f = File.Create(fn);
                // Turning whitespace preservation off makes XmlDocument.Save indent the output.
                // The original setting is restored afterwards.
                bool ws = OwnerDoc.PreserveWhitespace;
                OwnerDoc.PreserveWhitespace = false;
                Save(f);
                OwnerDoc.PreserveWhitespace = ws;
            }
            catch
            {
            }
            finally
            {
                if (f != null)
                    f.Close();
            }
        }
        /**
         * Saves this document as a single line.
         */
        public void Print(string fn)
        {
            FileStream f = null;
            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(fn))))
                    return;
                f = File.Create(fn);
                Save(f);
            }
            catch
            {
            }
            finally
            {
                if (f != null)
                    f.Close();
            }
        }

        /**
         * Saves this document as ansi (not gzipped).
         */
        public void Save(Stream to)
        {
            if (!(OwnerDoc.FirstChild is XmlDeclaration))
                to.Write(_xml, 0, _xml.Length);
            OwnerDoc.Save(to);
            // Every save ends with CR LF after the document.
            to.WriteByte(13);
            to.WriteByte(10);
        }
        /**
         * Saves this document as gzipped data.
         */
        public void SaveGzip(Stream to)
        {
            // leaveOpen is true, so closing the gzip stream writes its trailer but keeps the
            // underlying stream open.
            GZipStream gz = new GZipStream(to, CompressionMode.Compress, true);
            Save(gz);
            gz.Close();
        }
        /// <summary>
        /// Builds a Response/Err document with CommError "C". ErrorNr is 1 for XML parse errors and
        /// -1 for anything else.
        /// </summary>
        private Document CreateError(Exception ex, string xmlerror)
        {
            Document doc = new Document("Response");
            Element err = doc.AddElement("Err");
            err.SetAttribute("CommError", "C");
            XmlException xex = ex as XmlException;
            if (xex != null)
            {
                err["ErrorNr"] = "1";
                err["ErrorText"] = xex.Message;
                err["LineNumber"] = xex.LineNumber.ToString();
                err["LinePosition"] = xex.LinePosition.ToString();
                if ((xmlerror != null) && (xmlerror != ""))
                    err.AddCData("ErrorXml", xmlerror);
            }
            else
            {
                err["ErrorNr"] = "-1";
                err["ErrorText"] = ex.Message;
                err.AddCData("ErrorTrace", ex.ToString());
            }
            return doc;
        }
        /**
         * If set, the parser preserve whitespace in all instances.
         * Do not set unless preserve is required, since creating,
         * printing and reading that output consumes disk space and
         * increase process times.
         */
        public void SetPreserveWhiteSpace(bool on)
        {
            OwnerDoc.PreserveWhitespace = on;
        }
        /**
         * Sends this document to url and parses the response as Xml.
         * Sends and receives data as gzipped data, unless otherwise
         * requested.
         */
        public Document DoIO(string url)
        {
            HttpClient http = new HttpClient(url);
            Document doc = DoIO(http);
            http.Close();
            return doc;

        }
        /**
         * Sends this document to url and parses the response as Xml.
         * Sends and receives data as gzipped data, unless otherwise
         * requested.
         */
        public Document DoIO(HttpClient http)
        {
            // Never throws: every failure comes back as an error document. The HttpClient is
            // closed in finally, so DoIO(string) closes it a second time.
            Document resp = new Document();
            try
            {
                // NoGZip is set even when the body is gzipped, and Load detects a gzipped reply by
                // its magic bytes either way.
                http.NoGZip = true;
                if (GZIP)
                    SaveGzip(http.OutputStream);
                else Save(http.OutputStream);

                if (!resp.Load(http.InputStream))
                    return CreateError(resp.Error, resp.XmlError);
                return resp;
            }
            catch (Exception ex)
            {
                return CreateError(ex, "");
            }
            finally
            {
                if (http != null)
                    http.Close();
            }
        }
        /**
         * Accepts numbers prefixed and/or suffixed by +|-.
         * Accepts leading and trailing whitespace.
         * There must be at least one digit in the string.
         * <pre>
         * ToInt(" +0021+ ")==21
         * ToInt(" -0021- ")==-21
         * ToInt(" + 21 ")==0
         * </pre>
         */
        private static Regex Reg_int = new Regex(@"^(\+|(-))?([0-9]+)(\+|(-))?$", RegexOptions.Compiled);
        /// <summary>
        /// Group 2 or group 5 marks a minus sign. More than ten digits, or a value past int range,
        /// makes int.Parse throw.
        /// </summary>
        protected static int ToInt(string num)
        {
            Match m = Reg_int.Match(num.Trim());
            if (!m.Success)
                return 0;
            bool neg = false;
            if (m.Groups[2].Success) neg = true;
            if (m.Groups[5].Success) neg = true;
            string i = m.Groups[3].Value;
            int d = 0;
            if (i.Length > 0)
                d = int.Parse(i);
            return neg ? -d : d;
        }
    }
}
