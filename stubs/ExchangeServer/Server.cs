// Stand-in for an Exchange server (EWS and Autodiscover over HTTP, Basic authentication) for stubs/Exchange.WebServices:
// an HttpListener on localhost serving one in-memory mailbox (see Mailbox.cs for the wire format).
// In-process: using (var server = new Server()) { ... server.Url ... }  From a shell: mono ExchangeServer.exe PORT [MAILBOX.xml]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace ExchangeServer;

public sealed class Server : IDisposable
{
	private readonly Mailbox mailbox;
	private readonly HttpListener listener;
	private readonly Thread thread;

	// Port 0 picks a free port; mailboxPath null takes mailbox.xml beside this assembly.
	public Server(int port = 0, string mailboxPath = null)
	{
		mailbox = new Mailbox(mailboxPath ?? DefaultMailboxPath());
		for (int attempt = 1; ; attempt++)
		{
			Port = port != 0 ? port : FreePort();
			listener = new HttpListener();
			listener.Prefixes.Add("http://localhost:" + Port + "/");
			listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
			try
			{
				listener.Start();
				break;
			}
			catch (HttpListenerException) when (port == 0 && attempt < 5)
			{
				listener.Close();
			}
		}
		thread = new Thread(Serve) { IsBackground = true, Name = "ExchangeServer" };
		thread.Start();
	}

	public int Port { get; }
	public Uri Url => new Uri("http://localhost:" + Port + "/EWS/Exchange.asmx");
	public string User => mailbox.Login;
	public string Password => mailbox.Password;
	public string Address => mailbox.Address;

	// When set, Autodiscover requests to any other path and query are redirected (302) here.
	public string AutodiscoverRedirectUrl { get; set; }

	// For tests: hierarchy changes that no EWS call of the client makes.
	public void UpdateFolder(string folderId, string displayName, string parentFolderId)
	{
		mailbox.UpdateFolder(folderId, displayName, parentFolderId);
	}

	public void DeleteFolder(string folderId) => mailbox.DeleteFolder(folderId);

	public void Stop()
	{
		if (listener.IsListening)
		{
			listener.Stop();
			listener.Close();
			thread.Join();
		}
	}

	public void Dispose() => Stop();

	public static void Main(string[] args)
	{
		int port;
		if (args.Length < 1 || !int.TryParse(args[0], out port))
		{
			Console.Error.WriteLine("usage: mono ExchangeServer.exe PORT [MAILBOX.xml]");
			Environment.Exit(2);
			return;
		}
		var server = new Server(port, args.Length > 1 ? args[1] : null);
		Console.WriteLine("EWS at {0} for {1} (login {2})", server.Url, server.Address, server.User);
		Thread.Sleep(Timeout.Infinite);
	}

	// Beside this assembly, or in the application's base directory when the assembly was shadow-copied.
	private static string DefaultMailboxPath()
	{
		string path = Path.Combine(Path.GetDirectoryName(typeof(Server).Assembly.Location), "mailbox.xml");
		return File.Exists(path) ? path : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mailbox.xml");
	}

	private static int FreePort()
	{
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		return port;
	}

	private void Serve()
	{
		while (listener.IsListening)
		{
			try
			{
				HttpListenerContext context = listener.GetContext();
				ThreadPool.QueueUserWorkItem(_ => Handle(context));
			}
			catch (Exception)
			{
				// Stopped, or a connection that failed before it was accepted.
			}
		}
	}

	private void Handle(HttpListenerContext context)
	{
		HttpListenerRequest request = context.Request;
		HttpListenerResponse response = context.Response;
		try
		{
			string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
			string path = request.Url.AbsolutePath.ToLowerInvariant();
			bool ews = path == "/ews/exchange.asmx";
			string redirect = AutodiscoverRedirectUrl;
			if (!ews && path != "/autodiscover/autodiscover.xml")
			{
				Reply(response, 404, "Not Found", null);
			}
			else if (!ews && redirect != null && request.Url.PathAndQuery != new Uri(request.Url, redirect).PathAndQuery)
			{
				response.RedirectLocation = redirect;
				Reply(response, 302, "Found", null);
			}
			else if (!mailbox.Authenticate(request.Headers["Authorization"]))
			{
				response.AddHeader("WWW-Authenticate", "Basic realm=\"localhost\"");
				Reply(response, 401, "Unauthorized", null);
			}
			else
			{
				Reply(response, 200, "OK", ews ? mailbox.Process(XElement.Parse(body)) : Autodiscover(body, request));
			}
		}
		catch (XmlException)
		{
			Reply(response, 400, "Bad Request", null);
		}
		catch (Exception e)
		{
			Console.Error.WriteLine(e);
			Reply(response, 500, "Internal Server Error", null);
		}
	}

	// POST <Autodiscover><Request><EMailAddress>..</EMailAddress></Request></Autodiscover>. Answers <Autodiscover><EwsUrl>http://HOST/EWS/Exchange.asmx</EwsUrl></Autodiscover>
	// or <Autodiscover><Error>..</Error></Autodiscover>.
	private XElement Autodiscover(string body, HttpListenerRequest request)
	{
		string address = (string)XElement.Parse(body).Element("Request")?.Element("EMailAddress") ?? "";
		return new XElement("Autodiscover", mailbox.IsAddress(address)
			? new XElement("EwsUrl", "http://" + request.Url.Authority + "/EWS/Exchange.asmx")
			: new XElement("Error", "The e-mail address '" + address + "' cannot be found."));
	}

	private static void Reply(HttpListenerResponse response, int status, string description, XElement answer)
	{
		try
		{
			byte[] data = Encoding.UTF8.GetBytes(answer == null ? description : answer.ToString(SaveOptions.DisableFormatting));
			response.StatusCode = status;
			response.StatusDescription = description;
			response.ContentType = answer == null ? "text/plain; charset=utf-8" : "text/xml; charset=utf-8";
			response.ContentLength64 = data.Length;
			response.OutputStream.Write(data, 0, data.Length);
			response.Close();
		}
		catch (Exception)
		{
			response.Abort();
		}
	}
}
