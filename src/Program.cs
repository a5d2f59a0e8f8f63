/*
 * Starts the file server from the command line. It takes port and folder arguments and checks that
 * index.html exists. It then runs listen on a background thread while the console waits for
 * 'quit'.
 */
using System;
using System.IO;

using System.Threading;
class Program
    {
        
        static void Main(String[] args)
        {
			if (args.Length<2)
			{
				WriteHelp("");
				Environment.Exit(1);
				return;
			}
			
			DHttpServer webServer = null;
						
			try
			{
				// A non-numeric port throws here and is reported by WriteHelp.
				int port = Convert.ToInt32 (args[0]);
				string basefolder = args[1];
				if (!File.Exists(basefolder+"/index.html"))
					throw new Exception("Missing File: "+basefolder+"/index.html");				
				Console.WriteLine("dHttpServer [port:{0}  folder: {1}]",port,basefolder);
			
                webServer = new DHttpServer(port,basefolder);

				Thread t = new Thread(new ThreadStart(webServer.listen));            
				t.Start();
				Console.WriteLine("..Started!");
				Console.WriteLine("write 'quit'+<enter> to exit ");
				string s;
				// Also ends when input reaches end of stream, since ReadLine then returns null.
				do
				{
					s=Console.ReadLine();
				}
				while (s!=null && s.ToLower()!="quit");
				webServer.stop();
				webServer=null;
				Console.WriteLine("Terminated by user");
			}
			catch(Exception e)
			{
                WriteHelp(e.Message);
			}
			// Exit ends the process, including client threads still serving; the exit code is 1 on
			// every path.
			Environment.Exit(1);
			return;
        }
		

        static void WriteHelp(string er)
        {
            Console.WriteLine("dHttpServer 1.0  Copyright (c) 2016 Zalsalin SRL ");
            Console.WriteLine();
            Console.WriteLine("dHttpServer <port> <localfolder>");
            Console.WriteLine("            port:   tcp port (8080)");
            Console.WriteLine("            folder: initial folder for web site");		
            Console.WriteLine();
	
			if (!String.IsNullOrEmpty(er))
			{
				Console.WriteLine("Error: " + er);
				Console.WriteLine();
			}
		}
		
	}
