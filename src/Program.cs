using System.IO.Compression;
using System.Web;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace CetsBoot
{
    public class Program
    {
        /// <summary>
        /// The process lives as long as the Logon form's message loop.
        /// </summary>
        private static void Main(string[] args)
        {
            #region Logon

            Application.Run(new Logon(args));

            #endregion
        }
    }
}
