using System.IO.Pipes;

namespace JalvaRia.SyncDrive.Domain.DomainModel
{
    /// <summary>
    /// Creates the operating system's named pipes that the shell extension connects to.
    /// </summary>
    public class OSPipeFactory
    {
        /// <summary>
        /// A new server end of the pipe <paramref name="name"/>; at most <paramref name="maxInstances"/>
        /// ends of it can be open at once.
        /// </summary>
        public NamedPipeServerStream CreateServer(string name, int maxInstances)
        {
            return new NamedPipeServerStream(name, PipeDirection.InOut, maxInstances);
        }
    }
}
