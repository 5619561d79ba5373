// A stand-in for the Echo named-pipe server, the other program that AsyncPipeClient talks to.
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace EchoServer
{
    class EchoServer
    {
        static int s_clients;

        static async Task Echo(NamedPipeServerStream pipe, int client)
        {
            using (pipe)
            {
                byte[] buffer = new byte[4096];
                long echoed = 0;
                int read;
                while ((read = await pipe.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await pipe.WriteAsync(buffer, 0, read);
                    echoed += read;
                }
                Console.WriteLine("Client {0} echoed {1} bytes.", client, echoed);
            }
        }

        public static async Task Main()
        {
            while (true)
            {
                // The connected instance lives on while the next one waits: on Linux the pipe's
                // socket goes away with the last instance, and queued clients with it.
                var pipe = new NamedPipeServerStream("Echo", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                                                     PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync();
                _ = Echo(pipe, Interlocked.Increment(ref s_clients));
            }
        }
    }
}
