using System;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using System.Security.Principal;

namespace Resto.Front.Api.RalvoRio
{
    // Runs an HTTP server.
    // Each incoming connection is handed off to a worker thread from a small pool.
    class HttpServer : IDisposable
    {
        readonly HttpListener _listener;
        // The thread that continuously accepts new connections.
        readonly Thread _listenerThread;
        // Additional threads to send data from the queue.
        readonly Thread[] _workers;
        // Signal to notify worker threads of shutdown.
        readonly ManualResetEvent _stop;
        // Signal to notify workers to check the queue.
        readonly ManualResetEvent _ready;
        // Shared list of HttpListenerContext to work on it is the way main thread
        // communicates with worker threads.
        Queue<HttpListenerContext> _queue;

        public event Action<HttpListenerContext> ProcessRequest;

        /// <summary>
        /// maxThreads sets the number of worker threads; zero means requests are queued but never
        /// processed.
        /// </summary>
        public HttpServer(int maxThreads)
        {
            _workers = new Thread[maxThreads];
            _queue = new Queue<HttpListenerContext>();
            _stop = new ManualResetEvent(false);
            _ready = new ManualResetEvent(false);
            _listener = new HttpListener();
            _listenerThread = new Thread(HandleRequests);
        }

        public void Start(int port)
        {
            // Only requests addressed to localhost on this port are accepted.
            _listener.Prefixes.Add(string.Format("http://localhost:{0}/", port));
            _listener.Start();

            _listenerThread.Start();

            for (int i = 0; i < _workers.Length; i++)
            {
                _workers[i] = new Thread(Worker);
                _workers[i].Start();
            }

            PluginContext.Log.Info($"Server on port {port} started!");
        }

        public void Dispose() { Stop(); }

        public void Stop()
        {
            // Set the stop signal before joining, or the listener and worker threads never leave
            // their waits and Join blocks forever.
            _stop.Set();
            _listenerThread.Join();
            foreach (Thread worker in _workers)
                worker.Join();
            // Stopping the listener last makes a pending EndGetContext throw, which ContextReady
            // swallows.
            _listener.Stop();
        }

        void HandleRequests()
        {
            while (_listener.IsListening)
            {
                // One accept is pending at a time; the loop starts the next only after this one
                // completes or stop is signalled.
                var context = _listener.BeginGetContext(ContextReady, null);

                // Index 0 is _stop, so a stop request ends the loop even while an accept is still
                // pending.
                if (0 == WaitHandle.WaitAny(new[] { _stop, context.AsyncWaitHandle }))
                    return;
            }
        }

        void ContextReady(IAsyncResult ar)
        {
            try
            {
                lock (_queue)
                {
                    // EndGetContext throws once the listener is stopped; the catch drops that
                    // connection quietly.
                    _queue.Enqueue(_listener.EndGetContext(ar));
                    // Setting _ready inside the lock keeps it consistent with the queue contents
                    // that workers check.
                    _ready.Set();
                }
            }
            catch { return; }
        }

        void Worker()
        {
            // WaitAny returns the lowest signalled index, so queued work (_ready) wins over _stop
            // and the loop only exits once the queue is drained.
            WaitHandle[] wait = new[] { _ready, _stop };
            while (0 == WaitHandle.WaitAny(wait))
            {
                HttpListenerContext context;
                lock (_queue)
                {
                    if (_queue.Count > 0)
                        context = _queue.Dequeue();
                    else
                    {
                        // The event is reset only when the queue is empty, so a worker cannot
                        // clear a signal while items are still waiting.
                        _ready.Reset();
                        continue;
                    }
                }

                try
                {
                    // Throws NullReferenceException when no handler is attached; the catch below
                    // logs it.
                    ProcessRequest(context);
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                }

            }
        }
    }
}
