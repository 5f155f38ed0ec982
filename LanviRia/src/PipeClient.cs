/*
 * Connects to a named pipe on the local machine in one direction only: MonitorPipe reads and logs
 * the core's lines, while ConfigureForWriting followed by SendMessage sends lines to it. Both
 * paths connect on background threads and set the shared Connected flag there, so a sender has to
 * wait for it before sending.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Serilog;

namespace PipeClient
{
    //Client end of the named pipes to the MapleLeaf core
    public class Client
    {
        private NamedPipeClientStream writer;

        public bool Connected { get; private set; }

        public string PipeName { get; set; }

        private string LocalName
        {
            // Keeps what follows the last backslash: \\.\pipe\TestPipe1 gives TestPipe1, and a
            // name with no backslash is kept whole, since -1 + 1 is 0.
            get { return PipeName.Substring(PipeName.LastIndexOf('\\') + 1); }
        }

        //Reads the core's messages in the background, connecting again whenever the core goes away
        public void MonitorPipe()
        {
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        using (var pipe = new NamedPipeClientStream(".", LocalName, PipeDirection.In))
                        {
                            pipe.Connect();
                            Connected = true;
                            var reader = new StreamReader(pipe);
                            string message;
                            // ReadLine returns null once the core closes its end; the loop then
                            // falls through and connects again after a second.
                            while ((message = reader.ReadLine()) != null)
                            {
                                Log.Information("Message from " + LocalName + ": " + message);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Debug("Pipe " + LocalName + ": " + e.Message);
                    }
                    Connected = false;
                    Thread.Sleep(1000);
                }
            }) { IsBackground = true }.Start();
        }

        public void ConfigureForWriting()
        {
            writer = new NamedPipeClientStream(".", LocalName, PipeDirection.Out);
            // The thread connects the stream made in this call, even if a later call replaces
            // writer.
            var pipe = writer;
            new Thread(() =>
            {
                pipe.Connect();
                Connected = true;
            }) { IsBackground = true }.Start();
        }

        public void SendMessage(string message)
        {
            try
            {
                // The newline ends the message, so a reader using ReadLine gets it as one line.
                var bytes = Encoding.UTF8.GetBytes(message + "\n");
                writer.Write(bytes, 0, bytes.Length);
                writer.Flush();
                Log.Debug("Sent " + message + " to " + LocalName);
            }
            catch (Exception e)
            {
                Log.Warning("Could not send " + message + " to " + LocalName + ": " + e.Message);
                // A failed message is dropped, not resent; a new connection is set up in the
                // background for the next one.
                Connected = false;
                ConfigureForWriting();
            }
        }
    }
}
