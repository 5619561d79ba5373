/*
 * Sends one UTF-8 message to a local pipe named "Echo" and reads one reply, all through Begin/End
 * callbacks. The constructor connects and starts the write, WriteDone starts the read, and
 * GotResponse closes the pipe. Main starts a thousand clients at once, each sending 4000
 * characters.
 */
using System;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace AsyncPipeClient
{
    class AsyncPipeClient
    {
        readonly NamedPipeClientStream m_pipe;

        public AsyncPipeClient(string message)
        {
            m_pipe = new NamedPipeClientStream(".", "Echo", PipeDirection.InOut, PipeOptions.WriteThrough | PipeOptions.Asynchronous);
            m_pipe.Connect();
            // Message mode can only be set once connected. With it, one read returns one whole
            // server message. Only Windows has it: elsewhere a pipe is a socket, with no message mode.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                m_pipe.ReadMode = PipeTransmissionMode.Message;

            byte[] buffer = Encoding.UTF8.GetBytes(message);
            m_pipe.BeginWrite(buffer, 0, buffer.Length, WriteDone, null);
        }

        void WriteDone(IAsyncResult result)
        {
            try
            {
                m_pipe.EndWrite(result);

                byte[] buffer = new byte[4000];
                // The buffer travels as the async state so GotResponse can reach the filled bytes.
                m_pipe.BeginRead(buffer, 0, buffer.Length, GotResponse, buffer);
            }
            catch
            {
                m_pipe.Close();
                throw;
            }
        }

        void GotResponse(IAsyncResult result)
        {
            try
            {
                int read = m_pipe.EndRead(result);
                byte[] buffer = (byte[]) result.AsyncState;
            }
            finally
            {
                // The pipe closes after one exchange, whether or not the read succeeded.
                m_pipe.Close();
            }
        }
    }

    internal class program
    {
        public static void Main()
        {
            string message = new string('a', 4000);

            Task[] all = new Task[1000];
            for (int i = 0; i < all.Length; i++)
                all[i] = Task.Factory.StartNew(() => new AsyncPipeClient(message));

            // This waits only for the constructors, so callbacks may still be running when it
            // returns.
            Task.WaitAll(all);

            Console.ReadKey();
        }
    }
}
