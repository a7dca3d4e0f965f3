/*
 * Downloads HTTP resources into a disk cache using conditional requests, and can also send POST
 * bodies. The static constructor reads the cache roots from the registry and sets process-wide
 * ServicePointManager options. Each HttpClient creates its request lazily. Taking OutputStream
 * makes the request a POST; otherwise reading the response sends a GET. InStream and OutStream
 * route every network read and write through Wait, so Abort and the overall timeout apply
 * throughout. GetFile checks the shared FileKeys table (URL to expected time and size) to decide
 * whether a cached file is current, downloads it if not, and returns 2 when cached, 1 when not
 * modified, 0 when downloaded, or a negative error code.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Collections;
using System.Net.Security;
using System.Windows.Forms;
using System.Globalization;

namespace CetsBoot {
public class HttpClient {

	/// <summary>
	/// Runs once before first use. The per-user cache root defaults to LocalApplicationData when
	/// the registry gives none, and both roots get a trailing separator so that Path.Combine treats
	/// them as directories.
	/// </summary>
	static HttpClient() {
		RegistryKey hklm = Registry.LocalMachine.OpenSubKey(@"Software\DradeRo");
		if (hklm != null) {
			GlobalCachePath = (string)hklm.GetValue("GlobalCachePath");
			hklm.Close();
			if (GlobalCachePath != null) {
				GlobalCachePath = Path.GetFullPath(GlobalCachePath + "/");
			}
		}

		RegistryKey hkcu = Registry.CurrentUser.OpenSubKey(@"Software\DradeRo");
		if (hkcu != null) {
			CachePath = (string)hkcu.GetValue("CachePath");
			hkcu.Close();
		}
		if (CachePath == null) {
			CachePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/DradeRo/Cache";
		}
		CachePath = Path.GetFullPath(CachePath + "/");

		// These settings apply to every HttpWebRequest in the process, not just to this class.
		ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
		ServicePointManager.DefaultConnectionLimit = 16;
		ServicePointManager.Expect100Continue = false;
		ServicePointManager.UseNagleAlgorithm = false;
		// A certificate is accepted only when SSL policy validation reports no errors.
		ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckCert);
	}

	/// <summary>
	/// Incremented under a lock on the type each time a request is created, so concurrent clients
	/// get distinct IDs for their log lines.
	/// </summary>
	private static int CurrentID;

	public static Hashtable Credentials = Hashtable.Synchronized(new Hashtable());
	/// <summary>
	/// Maps absolute URLs, compared case-insensitively, to the expected last-modified time and
	/// size. AddFileKey and GetFile fill it, and IsCached reads it.
	/// </summary>
	private static SortedList FileKeys = SortedList.Synchronized(new SortedList(CaseInsensitiveComparer.DefaultInvariant));

	public static string GlobalCachePath = null;
	public static string CachePath = null;

	/// <summary>
	/// In seconds; the constructor converts it to milliseconds.
	/// </summary>
	public static int DefaultTimeout = 600;

	public string Url {
		get { return _Uri.AbsoluteUri; }
	}
	private Uri _Uri;
	private string[] _Cred;
	private readonly int _Timeout;
	private HttpWebRequest _Request;
	private HttpWebResponse _Response;
	private OutStream _RequestStream;
	private InStream _ResponseStream;
	private Stream _InputStream;
	private FileKey Key;
	private int StartTicks;
	private int ID;

	public bool Abort = false;
	public bool NoGZip = false;
	public ProgressHandler OnProgress = null;
	public string CacheFilePath;

	public HttpClient(string url)
	: this (url, DefaultTimeout) {
	}

	public HttpClient(string url, int timeout) {
		_Uri = new Uri(url);
		// Measured from StartTicks, so the limit covers the whole exchange, not each call; 600
		// gives 600000 ms.
		_Timeout = timeout * 1000;
	}

	/// <summary>
	/// The early return makes repeated calls harmless. Closing the response also closes its network
	/// stream.
	/// </summary>
	public void Close() {
		if (_Request == null) return;
		_Request = null;

		if (_RequestStream != null) {
			_RequestStream.Close();
		}

		if (_Response != null) {
			_Response.Close();
			if (_ResponseStream != null) {
				Console.WriteLine("{0} {1} {2}s closed.", TimeStamp, _ResponseStream.Pos, (Environment.TickCount - StartTicks) / 1000.0);
			} else {
				Console.WriteLine("{0} {1}s closed.", TimeStamp, (Environment.TickCount - StartTicks) / 1000.0);
			}
		}
	}

	private static bool CheckCert(object target, X509Certificate cert, X509Chain chain, SslPolicyErrors errors) {
		return errors == SslPolicyErrors.None;
	}

	/// <summary>
	/// Polls every 200 ms instead of blocking, so that Abort set from another thread, or an overrun
	/// of _Timeout, aborts the request and throws IOException or TimeoutException on the next poll.
	/// </summary>
	internal void Wait(IAsyncResult ar) {
		while (true) {
			if (ar.AsyncWaitHandle.WaitOne(200, false)) return;
			if (Abort) {
				_Request.Abort();
				throw new IOException("operation aborted");
			}
			if (Environment.TickCount - StartTicks > _Timeout) {
				_Request.Abort();
				throw new TimeoutException();
			}
		}
	}

	private HttpWebRequest Request {
		get {
			// Creating the request assigns a fresh ID and restarts the timeout clock. The Basic
			// Authorization header is sent up front whenever credentials match the URL's scheme,
			// host and port.
			if (_Request == null) {
				lock (typeof(HttpClient)) {
					ID = ++CurrentID;
				}
				_Request = (HttpWebRequest)HttpWebRequest.Create(_Uri);
				_Request.UserAgent = "HttpClient.net 2.0.2";
				if (!NoGZip) {
					_Request.Headers["Accept-Encoding"] = "gzip";
				}
				_Cred = (string[])Credentials[MakeKey(_Uri)];
				if (_Cred != null) {
					_Request.Headers["Authorization"] = "Basic " + _Cred[2];
				}
				_Request.Timeout = _Timeout;
				StartTicks = Environment.TickCount;
			}
			return _Request;
		}
	}

	public Stream OutputStream {
		get {
			// Must be used before Response or InputStream, since Response sends a GET when no
			// request stream exists.
			if (_RequestStream == null) {
				Request.Method = "POST";
				_Request.ContentType = "application/octet-stream";
				IAsyncResult ar = _Request.BeginGetRequestStream(null, null);
				Wait(ar);
				_RequestStream = new OutStream(this, _Request.EndGetRequestStream(ar));
			}
			return _RequestStream;
		}
	}

	public void Write(byte[] buf, int off, int len) {
		OutputStream.Write(buf, off, len);
	}

	private HttpWebResponse Response {
		get {
			if (_Response == null) {
				// For a POST, the body has to be closed before the response can be requested; the
				// log records the bytes written.
				if (_RequestStream != null) {
					_RequestStream.Close();
					Console.WriteLine("{0} {1} {2} {3} {4}", TimeStamp, _RequestStream.Pos, _Request.Method, _Uri, _Cred == null ? "-" : _Cred[0]);
					_RequestStream = null;
				} else {
					Request.Method = "GET";
					Console.WriteLine("{0} {1} {2} {3}", TimeStamp, _Request.Method, _Uri, _Cred == null ? "-" : _Cred[0]);
				}
				// Lets the UI process pending messages before waiting.
				Application.DoEvents();
				IAsyncResult ar = _Request.BeginGetResponse(null, null);
				Wait(ar);
				_Response = (HttpWebResponse)_Request.EndGetResponse(ar);
				Console.WriteLine("{0} {1} {2} {3}s", TimeStamp, ContentLength, LastModifiedUtc.ToString("r"), (Environment.TickCount - StartTicks) / 1000.0);
			}
			return _Response;
		}
	}

	public Stream InputStream {
		get {
			if (_InputStream == null) {
				_ResponseStream = new InStream(this, Response.GetResponseStream());
				// InStream sits below GZipStream, so its Pos counts compressed bytes.
				if (string.Compare(_Response.ContentEncoding, "gzip", true) == 0) {
					_InputStream = new System.IO.Compression.GZipStream(_ResponseStream, System.IO.Compression.CompressionMode.Decompress);
				} else {
					_InputStream = _ResponseStream;
				}
			}
			return _InputStream;
		}
	}

	public int Read(byte[] buf, int off, int len) {
		return InputStream.Read(buf, off, len);
	}

	public int ReadByte() {
		return InputStream.ReadByte();
	}

	// Progress event handler: 
	//   pos = current position, length = content length, or -1
	public delegate void ProgressHandler(HttpClient http, int pos, int length);

	// Returns number of bytes moved.
	// pos = 0 at start, length = ContentLength, if known
	public int WriteTo(Stream stream) {
		// This is -1 for gzip responses, and progress listeners then receive -1. For a 2500-byte
		// body read in 1024-byte chunks, the calls are (0,L), (1024,L), (2048,L), (2500,L) and
		// finally (2500,2500), which signals completion.
		int length = (int)ContentLength;
		int pos = 0;
		if (OnProgress != null) {
			OnProgress(this, pos, length);
		}
		byte[] buf = new byte[1024];
		while (true) {
			int n = Read(buf, 0, buf.Length);
			if (n <= 0) break;
			pos += n;
			if (OnProgress != null) {
				OnProgress(this, pos, length);
			}
			stream.Write(buf, 0, n);
		}
		if (OnProgress != null) {
			OnProgress(this, pos, pos);
		}
		return pos;
	}

	private long ContentLength {
		// For gzip the header length describes the compressed bytes, so it is reported as unknown.
		get { return string.Compare(Response.ContentEncoding, "gzip", true) == 0 ? -1 : Response.ContentLength; }
	}

	private DateTime LastModifiedUtc {
		get { return Response.LastModified.ToUniversalTime(); }
	}

	private string TimeStamp {
		// For ID 42 this gives, for example, "14:03:07.125 002A".
		get { return string.Format("{0:HH:mm:ss.fff} {1:X4}", DateTime.Now, ID); }
	}

	private void CopyToExplorerCache() {
		// Skipped for non-http schemes, in Terminal Server sessions, and when no FileKey is known.
		if (SystemInformation.TerminalServerSession || _Uri.Scheme != "http" || Key == null) return;
		WinInet.CommitFile(_Uri.AbsoluteUri, Key.Time, CacheFilePath);
	}

	public void MoveToGlobalCache() {
		if (GlobalCachePath == null) return;

		string path = Path.GetFullPath(Path.Combine(GlobalCachePath, _Uri.Host) + _Uri.AbsolutePath);
		try {
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.Copy(CacheFilePath, path, true);
			File.Delete(CacheFilePath);
			CacheFilePath = path;
		} catch (Exception ex) {
			Console.WriteLine("{0}", ex);
		}
	}

	public string GetLocalCacheFilePath() {
		// AbsolutePath excludes the query, so URLs that differ only by query share one file.
		return Path.GetFullPath(Path.Combine(CachePath, _Uri.Host) + _Uri.AbsolutePath);
	}

	/// <summary>
	/// With no key, it returns false and leaves CacheFilePath at the local path for the download. A
	/// matching global copy wins and the local duplicate is deleted; a matching local copy is
	/// promoted to the global cache.
	/// </summary>
	public bool IsCached() {
		Key = GetFileKey(_Uri.AbsoluteUri);
		if (Key == null) {
			CacheFilePath = GetLocalCacheFilePath();
			return false;
		}
		if (GlobalCachePath != null) {
			CacheFilePath = Path.GetFullPath(Path.Combine(GlobalCachePath, _Uri.Host) + _Uri.AbsolutePath);
			if (Key.Compare(CacheFilePath)) {
				try { 
					File.Delete(GetLocalCacheFilePath());
					CopyToExplorerCache();
				} catch { }
				return true;
			}
		}
		CacheFilePath = GetLocalCacheFilePath();
		if (Key.Compare(CacheFilePath)) {
			CopyToExplorerCache();
			MoveToGlobalCache();
			return true;
		}
		return false;
	}

	public int GetFile() {
		if (IsCached()) {
			return 2;
		}
		// Size -2 marks a URL known to be missing, so no request is made.
		if (Key != null && Key.Size == -2) { // certain 404
			return -404;
		}

		FileStream fs = null;
		try {
			string path;
			if (GlobalCachePath != null) {
				path = Path.Combine(GlobalCachePath, _Uri.Host) + _Uri.AbsolutePath;
				try {
					File.Delete(GetLocalCacheFilePath());
				} catch { }
			} else {
				path = GetLocalCacheFilePath();
			}
			// Only sent when no key is known. A 304 reply arrives as a WebException and is handled
			// below.
			if (Key == null && File.Exists(path)) {
				Request.IfModifiedSince = File.GetLastWriteTime(path).AddSeconds(1);
				Console.WriteLine("{0} If-Modified-Since: {1}", TimeStamp, Request.Headers["If-Modified-Since"]);
			}

			// Reading LastModifiedUtc sends the request here. The key takes the server's length,
			// and -1 for gzip means only the time is checked.
			Key = new FileKey(LastModifiedUtc, ContentLength);
			FileKeys[_Uri.AbsoluteUri] = Key;
			Directory.CreateDirectory(Path.GetDirectoryName(CacheFilePath));
			fs = new FileStream(CacheFilePath, FileMode.Create, FileAccess.Write);
			WriteTo(fs);
			fs.Close();
			fs = null;
			// Stamping the file with Last-Modified lets later Compare calls against the key
			// succeed.
			File.SetLastWriteTimeUtc(CacheFilePath, LastModifiedUtc);
			CopyToExplorerCache();
			MoveToGlobalCache();
			return 0;
		} catch (WebException ex) {
			_Response = ex.Response as HttpWebResponse;
			if (_Response == null) {
				Console.WriteLine("{0} {1}", TimeStamp, ex);
				return -2;
			}
			Console.WriteLine("{0} {1}", TimeStamp, _Response.StatusDescription);
			// A 304 key has size -1, so only the time is checked. If the file does not match, it
			// is deleted and the request state is reset. The retry then finds a key, so it sends a
			// plain GET without If-Modified-Since.
			if (_Response.StatusCode == HttpStatusCode.NotModified) {
				Key = new FileKey(LastModifiedUtc, -1);
				FileKeys[_Uri.AbsoluteUri] = Key;
				if (GlobalCachePath != null) {
					CacheFilePath = Path.GetFullPath(Path.Combine(GlobalCachePath, _Uri.Host) + _Uri.AbsolutePath);
				}
				if (!Key.Compare(CacheFilePath)) {
					File.Delete(CacheFilePath);
					_Response.Close();
					_Request = null;
					_Response = null;
					_ResponseStream = null;
					return GetFile();
				}
				CopyToExplorerCache();
				return 1;
			}
			// Other HTTP statuses come back negated; 403 becomes -403. Failures without a response
			// return -2, and other exceptions return -1.
			return -(int)_Response.StatusCode;
		} catch (Exception ex) {
			Console.WriteLine("{0} {1}", TimeStamp, ex);
			return -1;
		} finally {
			// Also closes the file when the write failed partway.
			Close();
			if (fs != null) {
				fs.Close();
			}
		}
	}

	public static void AddFileKey(string url, string stime, long size) {
		if (stime == null) return;
		// A null time is ignored and an empty one means now; otherwise it is parsed with the
		// invariant culture and converted to UTC. Size -1 means only the time is checked.
		DateTime time = stime == "" ? DateTime.Now.ToUniversalTime() : DateTime.Parse(stime, CultureInfo.InvariantCulture).ToUniversalTime();
		FileKeys[url] = new FileKey(time, size);
	}

	public static void RemoveFileKey(string url) {
		FileKeys.Remove(url);
	}

	private class FileKey {
		internal DateTime Time;
		internal long Size;

		internal FileKey(DateTime time, long size) {
			Time = time;
			Size = size;
		}

		internal bool Compare(string path) {
			if (!File.Exists(path)) {
				return false;
			}
			if (!CompareRelaxed(File.GetLastWriteTimeUtc(path))) {
				return false;
			}
			// A negative size means the length is unknown, so only the timestamp decides.
			if (Size < 0) {
				return true;
			}
			return Size == new FileInfo(path).Length;
		}

		// we sometimes observe bogus timestamps that have a different number of seconds
		private bool CompareRelaxed(DateTime t) {
			// The whole seconds may differ by up to one, also across a minute, hour or day.
			long seconds = Time.Ticks / TimeSpan.TicksPerSecond - t.Ticks / TimeSpan.TicksPerSecond;
			// Key 12:00:00.900 against file 12:00:02.100 gives whole seconds 0 and 2, a difference
			// of 2, so the result is false.
			return -1 <= seconds && seconds <= 1;
		}
	}

	private FileKey GetFileKey(string url) {
		return (FileKey)FileKeys[url];
	}

	public static void SetCredentials(string url, string user, string passwd) {
		string[] cred = new string[] {
			user,
			passwd,
			Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + passwd)),
		};
		string key = MakeKey(new Uri(url));
		Credentials[key] = cred;
	}

	private static string MakeKey(Uri uri) {
		return (uri.Scheme + "://" + uri.Host + ":" + uri.Port.ToString()).ToLower();
	}
}

/// <summary>
/// Counts the bytes written in Pos and routes each write through Wait. Close closes only the
/// network stream, not the client.
/// </summary>
internal class OutStream : Stream {
	public int Pos;
	private readonly HttpClient Http;
	private readonly Stream Output;

	public OutStream(HttpClient http, Stream output) {
		Http = http;
		Output = output;
	}

	public override void Close() {
		Output.Close();
	}

	public override bool CanRead { get { return false; } }
	public override bool CanWrite { get { return true; } }
	public override bool CanSeek { get { return false; } }
	public override void Flush() { Output.Flush(); }
	public override long Length { get { return -1; } }
	public override long Position { get { return -1; } set { } }
	public override long Seek(long pos, SeekOrigin origin) { return -1; }
	
	public override int Read(byte[] buf, int off, int len) {
		return -1;
	}

	public override void Write(byte[] buf, int off, int len) {
		IAsyncResult ar = Output.BeginWrite(buf, off, len, null, null);
		Http.Wait(ar);
		Output.EndWrite(ar);
		Pos += len;
	}

	public override void SetLength(long len) { }
}

/// <summary>
/// Close closes the network stream and then the client, once only, since clearing Http turns later
/// calls into no-ops.
/// </summary>
internal class InStream : Stream {
	public int Pos;
	private HttpClient Http;
	private readonly Stream Input;

	public InStream(HttpClient http, Stream input) {
		Http = http;
		Input = input;
	}

	public override void Close() {
		if (Http != null) {
			Input.Close();
			HttpClient http = Http;
			Http = null;
			http.Close();
		}
	}

	public override bool CanRead { get { return true; } }
	public override bool CanWrite { get { return false; } }
	public override bool CanSeek { get { return false; } }
	public override void Flush() { Input.Flush(); }
	public override long Length { get { return -1; } }
	public override long Position { get { return -1; } set { } }

	public override long Seek(long pos, SeekOrigin origin) {
		return -1;
	}

	public override int Read(byte[] buf, int off, int len) {
		IAsyncResult ar = Input.BeginRead(buf, off, len, null, null);
		Http.Wait(ar);
		int r = Input.EndRead(ar);
		// A return of 0 marks the end of the body and adds nothing to Pos.
		if (r > 0) {
			Pos += r;
		}
		return r;
	}

	public override void Write(byte[] buf, int off, int len) { }
	public override void SetLength(long len) { }
}

} // CetsBoot
