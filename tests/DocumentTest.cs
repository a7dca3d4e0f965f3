/*
 * Checks that a Document reads back what it writes, both plain and gzip, that broken XML is
 * reported, and that DoIO turns communication failures into an Err document. DoIO is run against a
 * port with no listener and against an HttpListener that answers with text that is not XML.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace CetsBoot.Tests
{
    public class DocumentTest
    {
        [Fact]
        public void WhatSaveAndSaveGzipWriteLoadsBackEqual()
        {
            Document doc = new Document("Response");
            // A non-ASCII value shows that the text encoding survives the round trip.
            doc["Err/ErrorText"] = "Käse";
            foreach (bool gzip in new[] { false, true })
            {
                MemoryStream data = new MemoryStream();
                if (gzip)
                    doc.SaveGzip(data);
                else
                    doc.Save(data);
                // Gzip data starts with the byte 0x1f, so this tells the two formats apart, and
                // Load must read both.
                Assert.Equal(gzip, data.ToArray()[0] == 0x1f);
                data.Position = 0;
                Document loaded = new Document();
                Assert.True(loaded.Load(data));
                Assert.True(doc.Equals(loaded));
            }
        }

        [Fact]
        public void LoadOfBrokenXmlReturnsFalseWithTheError()
        {
            Document doc = new Document();
            // The root element is never closed, so parsing fails.
            Assert.False(doc.Load(new MemoryStream(Encoding.ASCII.GetBytes("<Response>"))));
            Assert.NotNull(doc.Error);
        }

        [Fact]
        public void DoIOAnswersAnErrWhenTheServerCannotBeReached()
        {
            // Nothing listens on the free port, so the connection fails: CommError C and ErrorNr
            // -1.
            Document err = new Document("Logon").DoIO("http://127.0.0.1:" + FreePort() + "/");
            Assert.Equal("C", err.GetElement("Err").GetAttribute("CommError"));
            Assert.Equal("-1", err["Err/ErrorNr"]);
        }

        [Fact]
        public void DoIOAnswersAnErrWithTheDataWhenTheAnswerIsNotXml()
        {
            string url = "http://127.0.0.1:" + FreePort() + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // Serves exactly one request and reads its body to the end before answering, so the
            // client's upload completes.
            Thread server = new Thread(() =>
            {
                HttpListenerContext context = listener.GetContext();
                context.Request.InputStream.CopyTo(Stream.Null);
                byte[] answer = Encoding.ASCII.GetBytes("not xml");
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            });
            server.Start();
            try
            {
                Document err = new Document("Logon").DoIO(url);
                Assert.Equal("C", err.GetElement("Err").GetAttribute("CommError"));
                // An answer that cannot be parsed gives ErrorNr 1, and ErrorXml keeps the raw
                // text.
                Assert.Equal("1", err["Err/ErrorNr"]);
                Assert.Equal("not xml", err["Err/ErrorXml"]);
            }
            finally
            {
                // The 10 s limit keeps a thread that never got a request from blocking the test.
                server.Join(10000);
                listener.Close();
            }
        }

        /// <summary>
        /// Binding port 0 lets the system pick a free port, which is released again before it is
        /// returned.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
