/*
 * Appends timestamped lines to OperLog.txt in the working directory through a queue drained by one
 * background task. The first WriteLog call opens the file, starting afresh past 2 MiB, registers a
 * quit handler and starts the writer; later calls only enqueue. On quit the token is cancelled and
 * the queue drained before the writer is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public class LogMgr
{
    private static object locker = new object();
    private static StreamWriter streamWriter;
    private static Queue<string> logQueue = new Queue<string>();
    private static ManualResetEvent resetEvent=new ManualResetEvent(false);
    public static StreamWriter WriteLog(string logstring)
    {
        lock (locker)
        {
            var logFile = "OperLog.txt";
            if (streamWriter == null)
            {
                FileInfo f=new FileInfo(logFile);
                if (f.Exists && f.Length > (1024 * 1024* 2))
                {
                    File.Delete(logFile);
                    Thread.Sleep(10);
                }
                    FileStream fs = new FileStream(logFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                    fs.Seek(0, SeekOrigin.End);
                    streamWriter = new StreamWriter(fs, Encoding.UTF8);
                    streamWriter.AutoFlush = true;
                    streamWriter.WriteLine();
                    CommonTool.ApplicationHandler.onApplcationQuit.AddListener(() =>
                    {
                        token.Cancel();
                        resetEvent.Set();
                        // The lines still queued are written before the file is closed.
                        writeTask?.Wait();
                        streamWriter?.Close();
                    });
                   
                    // The nested call works because the lock is reentrant and streamWriter is
                    // already set, so it only enqueues, and the line waits until the task below
                    // starts.
                    WriteLog("开始记录");
                if(writeTask==null)
                {
                    token=new CancellationTokenSource();
                    writeTask =Task.Run(WriteTask);
                }
            }
            logstring = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "]    " + logstring;
            lock (logQueue)
            {
                logQueue.Enqueue(logstring);
                resetEvent.Set();

            }
        }
        return streamWriter;
    }

    private static Task writeTask;
    private static CancellationTokenSource token;
    private static async Task WriteTask()
    {
        await Task.Delay(1);
        // Keeps running after cancellation until the queue is empty, so lines enqueued before quit
        // are still written.
        while (!token.IsCancellationRequested || logQueue.Count > 0)
        {
            while (logQueue.Count>0)
            {
                string line;
                lock (logQueue)
                {
                    line = logQueue.Dequeue();
                }
                await streamWriter.WriteLineAsync(line);
                lock (logQueue)
                {
                    if (logQueue.Count == 0)
                    {
                        // The event is reset only while the queue is empty under the lock, so an
                        // enqueue that sets it cannot be missed.
                        resetEvent.Reset();
                    }
                }
            }

            // Blocks its thread until a new line is signalled or the token is cancelled.
            WaitHandle.WaitAny(new WaitHandle[] { resetEvent, token.Token.WaitHandle });
        }
        
    }
}
