// Stand-in for the game's update server and its APM server, on 127.0.0.1: GET serves the files of a
// folder (query strings ignored), and each POST's form body is printed and kept as an APM record,
// its fields decoded.
// It answers proxied requests too ("GET http://host/path"), so it serves as a run's HTTP_PROXY:
// the launcher's APM address then lands here. Anything but plain HTTP (a TLS hello) is closed at once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

public class StandInServer
{
	public string folder;
	public readonly List<string> apmRecords = new List<string>();
	readonly TcpListener listener;

	public StandInServer(string folder, int port)
	{
		this.folder = folder;
		listener = new TcpListener(IPAddress.Loopback, port);
		listener.Start();
		new Thread(Accept) { IsBackground = true }.Start();
	}

	static void Main(string[] args)
	{
		if (args.Length < 2)
		{
			Console.Error.WriteLine("usage: Server <folder> <port>");
			Environment.Exit(2);
		}
		new StandInServer(args[0], int.Parse(args[1]));
		Console.WriteLine("stand-in server: " + args[0] + " on 127.0.0.1:" + args[1]);
		Thread.Sleep(Timeout.Infinite);
	}

	void Accept()
	{
		while (true)
		{
			TcpClient client = listener.AcceptTcpClient();
			ThreadPool.QueueUserWorkItem(_ => Serve(client));
		}
	}

	void Serve(TcpClient client)
	{
		using (client)
		using (NetworkStream stream = client.GetStream())
		{
			try
			{
				string head = ReadHead(stream);
				if (head == null)
				{
					return;
				}
				string[] request = head.Split(' ');
				string target = request[1].StartsWith("http") ? new Uri(request[1]).AbsolutePath : request[1].Split('?')[0];
				if (request[0] == "POST")
				{
					Match length = Regex.Match(head, @"Content-Length: *(\d+)", RegexOptions.IgnoreCase);
					var body = new byte[length.Success ? int.Parse(length.Groups[1].Value) : 0];
					for (int read = 0; read < body.Length; )
					{
						read += stream.Read(body, read, body.Length - read);
					}
					string record = string.Join("&", Encoding.UTF8.GetString(body).Split('&').Select(WebUtility.UrlDecode));
					lock (apmRecords)
					{
						apmRecords.Add(record);
					}
					Console.WriteLine("APM " + target + " " + record);
					Answer(stream, "200 OK", Encoding.UTF8.GetBytes("ok"));
					return;
				}
				string file = Path.Combine(folder, Uri.UnescapeDataString(target).TrimStart('/'));
				if (File.Exists(file))
				{
					Answer(stream, "200 OK", File.ReadAllBytes(file));
				}
				else
				{
					Answer(stream, "404 Not Found", new byte[0]);
				}
			}
			catch (IOException)
			{
			}
		}
	}

	// The request line and headers, or null for what is not plain HTTP.
	static string ReadHead(Stream stream)
	{
		var head = new StringBuilder();
		while (!head.ToString().EndsWith("\r\n\r\n"))
		{
			int b = stream.ReadByte();
			if (b < 0 || (head.Length == 0 && (b < 'A' || b > 'Z')))
			{
				return null;
			}
			head.Append((char)b);
		}
		return head.ToString();
	}

	static void Answer(Stream stream, string status, byte[] body)
	{
		byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
		stream.Write(head, 0, head.Length);
		stream.Write(body, 0, body.Length);
	}
}
