/*
 * These are xUnit tests for DHttpServer. Each test gets a fresh temp folder with a site subfolder
 * holding index.html and css/main.css, plus an x.txt beside site. Tests either run the server
 * in-process on a background thread through StartServer, or launch the built dll as a child
 * process through Run. They then send raw HTTP/1.0 GETs with Get and check the status line,
 * Content-Type and body. Dispose stops any in-process server and deletes the whole tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

public class ServerTests : IDisposable
	{
		string root = Directory.CreateTempSubdirectory().FullName;
		string site;
		DHttpServer server;

		public ServerTests()
		{
			site = Path.Combine(root, "site");
			Directory.CreateDirectory(Path.Combine(site, "css"));
			File.WriteAllText(Path.Combine(site, "index.html"), "<h1>home</h1>");
			File.WriteAllText(Path.Combine(site, "css", "main.css"), "body {color:red}");
			// x.txt lies outside site so the /../x.txt request can check that climbing out of the
			// folder gives 404.
			File.WriteAllText(Path.Combine(root, "x.txt"), "outside");
		}

		public void Dispose()
		{
			if (server!=null)
				server.stop();
			Directory.Delete(root, true);
		}

		/// <summary>
		/// Port 0 makes the OS choose a free port, which is then released for the server to bind.
		/// </summary>
		static int FreePort()
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint) l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		static string Get(int port, string path)
		{
			TcpClient client = new TcpClient();
			// The server starts on another thread or process, so connects fail until it listens;
			// this retries every 100 ms and rethrows on the 102nd failure, after about ten
			// seconds.
			for (int i=0; !client.Connected; i++)
			{
				try
				{
					client.Connect(IPAddress.Loopback, port);
				}
				catch (SocketException)
				{
					if (i>100)
						throw;
					Thread.Sleep(100);
				}
			}
			using (client)
			{
				NetworkStream ns = client.GetStream();
				byte[] request = Encoding.ASCII.GetBytes("GET "+path+" HTTP/1.0\r\n\r\n");
				ns.Write(request, 0, request.Length);
				MemoryStream ms = new MemoryStream();
				// This reads until the server closes the connection, which is how an HTTP/1.0
				// response ends here. Latin1 maps each byte to one char, so binary bodies survive
				// the round trip.
				ns.CopyTo(ms);
				return Encoding.Latin1.GetString(ms.ToArray());
			}
		}

		int StartServer()
		{
			int port = FreePort();
			server = new DHttpServer(port, site);
			new Thread(new ThreadStart(server.listen)).Start();
			return port;
		}

		static Process Run(params string[] args)
		{
			ProcessStartInfo psi = new ProcessStartInfo("dotnet");
			psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "dHttpServer.dll"));
			foreach (string a in args)
				psi.ArgumentList.Add(a);
			// Redirected input lets a test type quit or close stdin; Finish closes it, allows ten
			// seconds to exit, then returns all output.
			psi.RedirectStandardInput = true;
			psi.RedirectStandardOutput = true;
			return Process.Start(psi);
		}

		static string Finish(Process p)
		{
			p.StandardInput.Close();
			Assert.True(p.WaitForExit(10000));
			return p.StandardOutput.ReadToEnd();
		}

		[Fact]
		public void StartServesIndexAndQuitEndsIt()
		{
			// 1<<23 is 8,388,608 bytes, large enough that the reset below lands while the response
			// is still being sent.
			File.WriteAllText(Path.Combine(site, "big.html"), new string('x', 1<<23));
			int port = FreePort();
			using (Process p = Run(port.ToString(), site))
			{
				Assert.EndsWith("<h1>home</h1>\n", Get(port, "/"));
				using (TcpClient gone = new TcpClient())
				{
					gone.Connect(IPAddress.Loopback, port);
					gone.GetStream().Write(Encoding.ASCII.GetBytes("GET /big.html HTTP/1.0\r\n\r\n"));
					gone.GetStream().ReadByte();
					gone.LingerState = new LingerOption(true, 0); // close with a reset
				}
				// The process must still be running a second after that reset.
				Assert.False(p.WaitForExit(1000));
				p.StandardInput.WriteLine("quit");
				Assert.Contains("Terminated by user", Finish(p));
			}
		}

		[Fact]
		public void RefusedStartsGiveUsageAndExitCode1()
		{
			using (Process p = Run())
			{
				Assert.Contains("dHttpServer <port> <localfolder>", Finish(p));
				Assert.Equal(1, p.ExitCode);
			}
			// Without index.html the folder must be refused.
			File.Delete(Path.Combine(site, "index.html"));
			using (Process p = Run(FreePort().ToString(), site))
			{
				string output = Finish(p);
				Assert.Contains("dHttpServer <port> <localfolder>", output);
				Assert.Contains("Error: Missing File: "+site+"/index.html", output);
				Assert.Equal(1, p.ExitCode);
			}
		}

		[Fact]
		public void TextFilesAreServedWithTheirType()
		{
			int port = StartServer();
			string index = Get(port, "/");
			Assert.StartsWith("HTTP/1.0 200 OK\n", index);
			Assert.Contains("Content-Type: text/html\n", index);
			Assert.EndsWith("\n\n<h1>home</h1>\n", index);
			// The query string must be ignored when mapping the path to a file.
			string css = Get(port, "/css/main.css?v=1");
			Assert.Contains("Content-Type: text/css\n", css);
			Assert.EndsWith("\n\nbody {color:red}\n", css);
		}

		[Fact]
		public void MissingFileAndPathOutsideFolderGive404()
		{
			int port = StartServer();
			Assert.StartsWith("HTTP/1.0 404 ", Get(port, "/missing.html"));
			Assert.StartsWith("HTTP/1.0 404 ", Get(port, "/../x.txt"));
		}

		[Fact]
		public void BinaryFileFollowsTheHeaders()
		{
			// The bytes include CR, LF, zero and 0xFF, so any text handling of the body would
			// change them.
			byte[] png = { 0x89, (byte) 'P', (byte) 'N', (byte) 'G', 0x0D, 0x0A, 0x00, 0xFF };
			File.WriteAllBytes(Path.Combine(site, "pic.png"), png);
			File.WriteAllBytes(Path.Combine(site, "doc.pdf"), png);
			int port = StartServer();
			string text = Get(port, "/pic.png");
			// The body starts after the first blank line, which is two newlines, so +2 skips both.
			int body = text.IndexOf("\n\n")+2;
			Assert.StartsWith("HTTP/1.0 200 OK\n", text);
			Assert.Contains("Content-Type: image/png\n", text.Substring(0, body));
			Assert.Equal(png, Encoding.Latin1.GetBytes(text.Substring(body)));
			text = Get(port, "/doc.pdf");
			body = text.IndexOf("\n\n")+2;
			Assert.Contains("Content-Type: application/octet-stream\n", text.Substring(0, body));
			Assert.Equal(png, Encoding.Latin1.GetBytes(text.Substring(body)));
		}
	}
