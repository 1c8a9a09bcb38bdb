// Stand-in for the Windows shell extension (the Explorer context-menu handler): it sends the tray
// client's explorer pipe "Jalvaria.SyncDrive.Explorer" one request, "BACKUP <folder>" or
// "UNBACKUP <folder>", from its arguments, prints the one-line reply and exits 0 when it is "OK".
// Usage: ShellExtension BACKUP|UNBACKUP <folder> [timeout-ms]

using System;
using System.IO;
using System.IO.Pipes;

namespace ShellExtension
{
    /// <summary>
    /// Entry point of the stand-in shell extension.
    /// </summary>
    internal static class Program
    {
        #region Main

        /// <summary>
        /// Sends the request and prints the reply.
        /// </summary>
        /// <param name="args">The verb (BACKUP or UNBACKUP), the folder, and optionally the connect timeout in ms.</param>
        /// <returns>0 for an "OK" reply, 1 for any other reply, 2 for wrong arguments or no connection.</returns>
        private static int Main(string[] args)
        {
            if (args.Length < 2 || (args[0] != "BACKUP" && args[0] != "UNBACKUP"))
            {
                Console.Error.WriteLine("Usage: ShellExtension BACKUP|UNBACKUP <folder> [timeout-ms]");
                return 2;
            }
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "Jalvaria.SyncDrive.Explorer", PipeDirection.InOut))
                {
                    pipe.Connect(args.Length > 2 ? int.Parse(args[2]) : 5000);
                    StreamWriter writer = new StreamWriter(pipe);
                    writer.AutoFlush = true;
                    writer.WriteLine(args[0] + " " + Path.GetFullPath(args[1]));
                    string reply = new StreamReader(pipe).ReadLine();
                    Console.WriteLine(reply);
                    return reply == "OK" ? 0 : 1;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("No reply from the tray client: " + ex.Message);
                return 2;
            }
        }

        #endregion
    }
}
