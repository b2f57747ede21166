/*
 * Serves HTTP requests on localhost with a fixed pool of worker threads. A listener thread issues
 * asynchronous accepts. Each completed context is queued under a lock on _queue, and _ready is
 * signalled. Workers wait on _ready or _stop, dequeue contexts and raise ProcessRequest on their
 * own thread. Handlers should be attached before Start, since workers begin raising the event as
 * soon as requests arrive. Stop signals _stop, waits for all threads and then stops the listener.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Resto.Front.Api.RalvoRio.Logger;

// @formatter:off

namespace Resto.Front.Api.RalvoRio
{
    internal class HttpServer : IDisposable
    {
        private readonly HttpListener _listener;
        private readonly Thread _listenerThread;
        private readonly Thread[] _workers;
        private readonly ManualResetEvent _stop;
        private readonly ManualResetEvent _ready;
        private Queue<HttpListenerContext> _queue;

        private static readonly PluginLogger _logger = new PluginLogger("HttpServer");


        /// <summary>
        /// maxThreads fixes the number of workers; the threads themselves are created in Start.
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

            _logger.Info("Server on port " + port + " started!", "Start");
        }

        public void Dispose()
        {
            Stop();
        }

        public void Stop()
        {
            _stop.Set();
            // The joins wait for any worker to finish its current request before the listener is
            // stopped.
            _listenerThread.Join();
            foreach (Thread worker in _workers)
                worker.Join();
            _listener.Stop();
        }

        private void HandleRequests()
        {
            while (_listener.IsListening)
            {
                var context = _listener.BeginGetContext(ContextReady, null);
                // WaitAny returns index 0 once _stop is set, which ends the loop; otherwise the
                // accept has completed and another is issued.
                if (0 == WaitHandle.WaitAny(new WaitHandle[] { _stop, context.AsyncWaitHandle }))
                    return;
            }
        }

        private void ContextReady(IAsyncResult ar)
        {
            try
            {
                lock (_queue)
                {
                    // Any exception from EndGetContext, for example after the listener has
                    // stopped, is discarded so the callback never throws on the pool thread.
                    _queue.Enqueue(_listener.EndGetContext(ar));
                    _ready.Set();
                }
            }
            catch
            {
            }
        }

        private void Worker()
        {
            // _ready comes first because WaitAny picks the lowest signalled index, so workers keep
            // draining queued requests even after _stop is set.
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
                        // _ready is reset only while holding the lock with an empty queue.
                        // ContextReady sets it under the same lock, so a new request cannot be
                        // missed.
                        _ready.Reset();
                        continue;
                    }
                }
                try
                {
                    ProcessRequest(context);
                }
                catch (Exception e)
                {
                    _logger.Error("Error processing request", e, "Worker");
                }
            }
        }

        /// <summary>
        /// Raised concurrently from several worker threads, once per request; handlers must cope
        /// with parallel calls.
        /// </summary>
        public event Action<HttpListenerContext> ProcessRequest;
    }
}
