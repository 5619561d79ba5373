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

        static NamedPipeServerStream NewInstance() =>
            new NamedPipeServerStream("Echo", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                                      PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        public static async Task Main()
        {
            var pipe = NewInstance();
            while (true)
            {
                await pipe.WaitForConnectionAsync();
                // The next instance waits before this one is served: on Linux the pipe's socket
                // goes away with the last instance, and the clients queued on it with it.
                var connected = pipe;
                pipe = NewInstance();
                _ = Echo(connected, Interlocked.Increment(ref s_clients));
            }
        }
    }
}
