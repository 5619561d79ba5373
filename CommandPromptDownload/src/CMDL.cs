/*
 * Downloads a URI into a given folder from the console, naming the file after the URI's last path
 * segment. Main checks the arguments and asks before replacing an existing file. It then starts
 * DownloadFile, which wraps WebClient's event-based download in a Task. Progress events redraw two
 * counters and a bar at rows fixed relative to where the download began. One continuation per
 * final task state prints the outcome and sets a shared flag that ends Main's key-polling loop,
 * where pressing 'c' cancels through the token source.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.ComponentModel;

namespace CommandPromptDownload
{
    class CMDL
    {
        /// <summary>
        /// Turns the WebClient completion event into a Task via a TaskCompletionSource. The task's
        /// result is true only on success. Cancellation can arrive from the token callback or from
        /// the event's Cancelled flag, and the TrySet calls let whichever comes first decide the
        /// outcome while later ones are ignored.
        /// </summary>
        static Task<bool> DownloadFile(Uri uri, string filename, CancellationToken token, DownloadProgressChangedEventHandler progresshandler = null)
        {
            var tcs = new TaskCompletionSource<bool>();
            var wc = new WebClient();
            var registration = token.Register(() =>
            {
                wc.CancelAsync();
                tcs.TrySetCanceled();
            });
            // Declared as null first so the lambda can refer to itself when it unsubscribes.
            AsyncCompletedEventHandler downloadHandler = null;
            downloadHandler = (sender, args) =>
            {
                if (args.Cancelled)
                    tcs.TrySetCanceled();
                else if (args.Error != null)
                    tcs.TrySetException(args.Error);
                else
                    tcs.TrySetResult(true);

                // Unhooks the handler so the WebClient no longer holds a reference to this task's
                // completion source, then releases the token registration and the WebClient.
                wc.DownloadFileCompleted -= downloadHandler;
                registration.Dispose();
                wc.Dispose();
            };

            wc.DownloadFileCompleted += downloadHandler;
            if (progresshandler != null)
                wc.DownloadProgressChanged += progresshandler;

            // An exception thrown while starting the download faults the returned task instead of
            // reaching the caller.
            try
            {
                wc.DownloadFileAsync(uri, filename);
            }
            catch (Exception exc)
            {
                tcs.TrySetException(exc);
            }

            return tcs.Task;
        }

        /// <summary>
        /// Maps a single byte through code page 437 and returns the one character it decodes to.
        /// </summary>
        private static char
        GetAsciiChar(byte b)
        {
            return Encoding.GetEncoding(437)
                           .GetChars(new byte[] { b })[0];
        }

        public static void
        Main(string[] args)
        {
            var tokenSource = new CancellationTokenSource();
            var downloadToken = tokenSource.Token;

            // At least two arguments are required: the URI, then the target folder. Any further
            // arguments are ignored.
            if (args.Length > 1)
            {
                try
                {
                    var uri = new Uri(args[0]);
                    bool ok = false;
                    string filename = uri.Segments[uri.Segments.Length - 1],
                           path;

                    // Joins with exactly one backslash, so both "C:\dl" and "C:\dl\" yield
                    // "C:\dl\b.zip".
                    if (args[1].EndsWith("\\"))
                        path = args[1] + filename;
                    else
                        path = args[1] + "\\" + filename;

                    if (System.IO.File.Exists(path))
                    {
                        Console.Write("File '{0}' already exists. Overwrite (y/n)?",
                                      filename);
                        // Any key other than y or Y leaves ok false, so nothing is downloaded and
                        // Main returns.
                        var ch = Char.ToUpper(Console.ReadKey().KeyChar);
                        Console.WriteLine();
                        if (ch == 'Y')
                        {
                            try
                            {
                                // If deletion fails, a message is printed and ok stays false,
                                // which skips the download.
                                System.IO.File.Delete(path);
                                ok = true;
                            }
                            catch
                            {
                                Console.WriteLine("Can not access the file.");
                            }
                        }
                    }
                    else
                        ok = true;

                    if (ok)
                    {
                        // ok is reused from here on as the "download finished" flag, which the
                        // continuations set and the polling loop reads.
                        ok = false;

                        Console.WriteLine("Downloading '{0}'", filename);
                        Console.WriteLine("Press 'c' to cancel download.");

                        var width = Console.WindowWidth;
                        // Captured before the labels are written, so origTop is the "Total Bytes"
                        // row, origTop+1 the "Bytes received" row and origTop+2 the bar row.
                        var origTop = Console.CursorTop;
                        var origLeft = Console.CursorLeft;
                        var chWait = GetAsciiChar(176);
                        var chDone = GetAsciiChar(219);
                        var sync = new Object();
                        var ch = ' ';

                        Console.WriteLine("Total Bytes to receive: ");
                        Console.WriteLine("Bytes received: ");
                        // Draws a full-width background bar that progress events overwrite from
                        // column 0.
                        Console.WriteLine(new string(chWait, width));

                        var download = DownloadFile(uri,
                                                    path,
                                                    downloadToken,
                                                    (obj, progressArgs) =>
                                                    {
                                                        // Progress events may arrive on other threads. The
                                                        // lock keeps each cursor move paired with its write,
                                                        // and lockTaken ensures Exit runs only if Enter
                                                        // succeeded.
                                                        bool lockTaken = false;
                                                        try
                                                        {
                                                            Monitor.Enter(sync,
                                                                          ref lockTaken);

                                                            // The offsets 24 and 16 are the lengths of the label
                                                            // texts "Total Bytes to receive: " and "Bytes
                                                            // received: ", so the numbers land right after them.
                                                            Console.SetCursorPosition(origLeft + 24,
                                                                                      origTop);
                                                            Console.Write("{0}",
                                                                          progressArgs.TotalBytesToReceive);
                                                            Console.SetCursorPosition(origLeft + 16,
                                                                                      origTop + 1);
                                                            Console.Write("{0}\t\t{1}%",
                                                                          progressArgs.BytesReceived,
                                                                          progressArgs.ProgressPercentage);
                                                            Console.SetCursorPosition(0,
                                                                                      origTop + 2);
                                                            // Bar length scales percent to window width. For
                                                            // example, 45% of an 80-column window gives
                                                            // 45*80/100 = 36 filled characters.
                                                            Console.Write(new string(chDone,
                                                                                      progressArgs.ProgressPercentage * width / 100));
                                                        }
                                                        finally
                                                        {
                                                            if (lockTaken)
                                                                Monitor.Exit(sync);
                                                        }
                                                    });

                        // Only one of these three continuations runs, chosen by the task's final
                        // state. Each writes two rows below the bar.
                        download.ContinueWith(ant =>
                        {
                            Console.SetCursorPosition(1,
                                                      origTop + 4);
                            Console.WriteLine("File was downloaded completely.");
                            ok = true;
                        }, TaskContinuationOptions.OnlyOnRanToCompletion);

                        download.ContinueWith(ant =>
                        {
                            Console.SetCursorPosition(1,
                                                      origTop + 4);
                            // ant.Exception is the task's AggregateException wrapping the download
                            // error.
                            Console.WriteLine("There was some problem ({0}).", ant.Exception);
                            ok = true;
                        }, TaskContinuationOptions.OnlyOnFaulted);

                        download.ContinueWith(ant =>
                        {
                            Console.SetCursorPosition(1,
                                                      origTop + 4);
                            Console.WriteLine("Download was canceled.");
                            ok = true;
                        }, TaskContinuationOptions.OnlyOnCanceled);

                        // Busy-polls the keyboard until a continuation sets ok. Only lowercase 'c'
                        // cancels, and ReadKey(true) keeps the key from being echoed.
                        while (true)
                        {
                            if (Console.KeyAvailable)
                            {
                                ch = Console.ReadKey(true).KeyChar;
                                if (ch == 'c')
                                    tokenSource.Cancel();
                            }

                            if (ok)
                            {
                                break;
                            }
                        }
                    }
                }
                catch (UriFormatException)
                {
                    Console.WriteLine("Bad URI.");
                }
            }
            else
            {
                // Reached when fewer than two arguments are given.
                Console.WriteLine("Usage: cmdl.exe uri downloaddir");
            }
        }
    }
}
