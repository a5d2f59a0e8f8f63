/*
 * Serves files from one base folder over plain HTTP/1.0. listen polls for pending connections and
 * hands each accepted client to a doCommand on its own thread. It stops when stop clears the
 * shared is_active flag. doCommand reads only the request line and maps its path to a file under
 * the base folder, rejecting paths that resolve outside it. It then writes headers and the body
 * and closes the connection.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Text;

public class DHttpServer
	{
		protected int port;
		TcpListener listener;
		public string basefolder = "";
		bool is_active = true;
		
		
		public DHttpServer(int port,string basefolder)
		{
			this.port = port;
			this.basefolder=basefolder;
		}
		
		public bool active
		{
			get
			{
				return is_active;
			}		
		}
		
		
		public void listen()
		{
			
			try
			{
				listener = new TcpListener(port);
				listener.Start();
				is_active=true;
				while (true)
				{
					// Polling Pending instead of blocking in AcceptTcpClient lets the loop notice
					// stop within about 20 ms when idle; while clients keep arriving, the flag is
					// not checked.
					if (!listener.Pending())
					{
						Thread.Sleep(20); //delay di 20 msec
						if(is_active)
							continue;
						else
							break;
					}
					
					TcpClient clientSocket = listener.AcceptTcpClient();
					doCommand cc = new doCommand(clientSocket,basefolder);
					// One thread per connection; the accept loop does not wait for it, so requests
					// are served concurrently.
					Thread t = new Thread(new ThreadStart(cc.process) );
					t.Start();
				}
				listener.Stop();
			}
			catch (Exception e) {
				Console.WriteLine(e.Message);
			}
			
			// Reached after a normal stop or an exception, so active reads false either way once
			// listen returns.
			listener=null;
			is_active=false;
		}
		
		public void stop()
		{
			is_active=false;
		}

		class doCommand 
		{
			private TcpClient s;
			private string basefolder;
			
			public doCommand(TcpClient s,string basefolder) 
			{
				this.s = s;	
				this.basefolder= basefolder;			
			}

			/// <summary>
			/// Returns one line without its CR and LF, appending each byte as a char, so non-ASCII
			/// bytes are not decoded as UTF-8.
			/// </summary>
			private string read(Stream sin)
			{
				int c;
				StringBuilder sb = new StringBuilder();
				while(true)
				{
					c=sin.ReadByte();
					if (c==10)
						break;
					if (c==13)
						continue;
					if (c==-1)
					{
						Thread.Sleep(1);
						continue;
					}
					sb.Append((char) c);
				}
				return sb.ToString();
			}


			public void process()
			{
				
				Stream input = new BufferedStream(s.GetStream());
				StreamWriter output = new StreamWriter(new BufferedStream(s.GetStream()));
				try 
				{
					
					string request = read(input);
					Console.WriteLine(request);
					
					// Splitting on '?' as well drops the query string: 'GET /a.css?v=1 HTTP/1.0'
					// gives tokens[1] = '/a.css'.
					string[] tokens = request.Split(new char[]{' ','?'});
					doRequest(tokens[1],output);
				} 
				catch (IOException) 
				{
					// the client has gone: no answer can reach it
				}
				catch (Exception e) 
				{
					writeFailure(output,e.ToString());
				}
				try
				{
					output.Flush(); // get rid of buffered data
				}
				catch (IOException) {}
				input = null;
				output = null;
				s.Close();
			}

		
			/// <summary>
			/// Returns the text after the last dot: '/img/logo.PNG' gives 'PNG', and '/README'
			/// gives ''.
			/// </summary>
			public static string FileExt(string s)
			{
				
				int pos = s.LastIndexOf('.');				
				if (pos>=0)
					return s.Substring(pos+1);
				return ("");
			}
		
			
			 public void doRequest(string f,StreamWriter sout)
			 {
				if (f=="/")
					f="/index.html";
				
				
				string ext = FileExt(f).ToUpper();
				
				string ff = basefolder + '/' + f;
				
				if (IsInsideBase(ff) && File.Exists(ff))
				{
					string mime_type="";
					bool isText = false;
					// Unknown extensions hit default and are sent as binary octet-stream; the HTML
					// and HTM cases still match even though they follow default.
					switch(ext)
						{
							case "CSS":
								mime_type = "text/css";
								isText=true;
								break;
							case "JS":
								mime_type = "application/javascript";
								isText=true;
								break;
							case "JSON":
								mime_type = "application/json";
								isText=true;
								break;								
							case "JPEG":
							case "JPG":
							case "JPE":
								mime_type = "image/jpeg";
								break;
							case "ICO":
								mime_type = "image/x-icon";
								break;
							case "PNG":
								mime_type = "image/png";								
								break;
							case "GIF":
							case "GIFF":
								mime_type = "image/gif";
								break;
							case "TIF":
							case "TIFF":
								mime_type = "image/tiff";
								break;
							case "OTF":
								mime_type = "font/otf";
								break;
							case "WOFF":
								mime_type = "font/x-woff";
								break;
							case "SVG":
							case "SVGZ":
								mime_type = "image/svg+xml";
								isText=(ext=="SVG"); // svgz is gzip: sent as it is
								break;
							case "EOT":
								mime_type = "application/vnd.ms-fontobject";
								break;
							case "TTF":
							default:
								mime_type = "application/octet-stream";
								break;
							case "HTML":
							case "HTM":
							    mime_type = "text/html";
								isText=true;
						break;
						}
					sout.WriteLine("HTTP/1.0 200 OK");
					sout.WriteLine("Content-Type: "+mime_type);
					sout.WriteLine("Connection: close");
					sout.WriteLine("");
					
					// Text types are written through the writer's encoding; other types are copied
					// byte for byte to the underlying stream after the headers are flushed.
					if (isText) 
					{
						sout.WriteLine(File.ReadAllText(ff));
					} 
					else 
					{
						sout.Flush(); // headers before the body
						using(FileStream stream = File.Open(ff, FileMode.Open, FileAccess.Read, FileShare.Read))
						{
				            stream.CopyTo(sout.BaseStream);
						    sout.BaseStream.Flush(); // get rid of buffered data
				        }
					}
				}
				else 
				{
					writeFailure(sout,ff);
				}
			 }

			 /// <summary>
			 /// Compares fully resolved paths, so '..' segments in the request cannot escape the
			 /// base folder. The added trailing separator keeps a base of '/srv/web' from accepting
			 /// '/srv/webother/x'.
			 /// </summary>
			 private bool IsInsideBase(string path)
			 {
				string baseFull = Path.GetFullPath(basefolder + '/');
				if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()) && !baseFull.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
					baseFull += Path.DirectorySeparatorChar;
				string full = Path.GetFullPath(path);
				return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
			 }

			 private void writeFailure(StreamWriter sout, string ff)
			 {
				// The path or the exception text goes into the status line itself; no body is
				// sent.
				sout.WriteLine("HTTP/1.0 404 File: "+ff+" not found");
				sout.WriteLine("Connection: close");
				sout.WriteLine("");
			 }
			
			
		}

	}
