using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace CoreToolKit.Utilities
{
    public class Timer
    {
        /// <summary>
        /// Stays null unless it is assigned elsewhere. The ?. calls skip registration when it is
        /// null.
        /// </summary>
        public static List<Timer> ActiveTimers;
        private readonly Stopwatch _stopwatch = new Stopwatch();

        // variables thread-safe
        private bool _isRunning;
        private object lockIsRunning = new object();

        // Annulation propre
        private CancellationTokenSource TokenAbort;
        private bool _isDisposed = false;

        // --- événement ---
        public delegate void TickEventHandler();
        public event TickEventHandler Tick;

        // --- propriétés ---
        public bool Perpetual { get; set; }     // Effectue timer 'Tick' à l'infini, en boucle sur 'Interval', ?Perpetual---> Interval+Tick+Interval+Tick...
        public TimeSpan Interval { get; set; }  // temps d'une pause, Interval doit être modifié avant le début du timer
        public TimeSpan Elapsed { get { return _stopwatch.Elapsed; } }
        public bool IsRunning
        {
            get{ lock (lockIsRunning) { return _isRunning; } }
            private set { lock (lockIsRunning) { _isRunning = value; } }
        }

        /// <summary>Démarre le timer</summary>
        public void Start()
        {
            // A cancelled source means the old run was aborted and is only leaving its wait.
            if (IsRunning && TokenAbort?.IsCancellationRequested == false) { return; }

            _stopwatch.Restart();

            // Cancels any previous run loop before a fresh token source replaces it.
            Abort();
            CancellationTokenSource tokenAbort = new CancellationTokenSource();
            CancellationToken token = tokenAbort.Token;
            // Under the lock, so a finishing earlier run sees either its own source or this one.
            lock (lockIsRunning) { TokenAbort = tokenAbort; }
            // An Abort that comes before the run loop has started must still cancel this run.
            _isDisposed = false;
            ActiveTimers?.Add(this);

#pragma warning disable CS4014
            // Start has already restarted the stopwatch, so the first wait counts from here. Later
            // perpetual rounds restart it from zero.
            _ = Task.Run(() => { RunTimer(token, tokenAbort); });
#pragma warning restore CS4014
        }



        /// <summary>Annule le timer, le tick n'est pas exécuté, s'il n'a pas encore démarré</summary>
        public void Abort()
        {
            if (!_isDisposed)
            {
                try
                {
                    TokenAbort?.Cancel();
                    TokenAbort?.Dispose();
                    ActiveTimers?.Remove(this);
                }
                catch (ObjectDisposedException)
                {
                    // Déjà libéré, pas besoin de logger
                }
            }
        }


        /// <summary>Relance le comptage au temps 0</summary>
        public void Reset()
        {
            // Elapsed is compared with Interval on every poll, so restarting pushes back the
            // pending Tick by the time already elapsed.
            _stopwatch.Restart();
        }


        private void RunTimer(CancellationToken token, CancellationTokenSource tokenAbort)
        {
            _isDisposed = false;

            // Lancer le timer tant qu'il n'y a pas eu de cancelation
            while (!token.IsCancellationRequested) 
            {
                // initialisation, ne rentre pas dans la boucle
                if (!_stopwatch.IsRunning) { _stopwatch.Restart(); }

                // attendre tant que le Timer 'Interval' n'a pas passé
                while (_stopwatch.Elapsed < Interval && _stopwatch.IsRunning)
                {
                    try
                    {
                        IsRunning = true;
                        // Waiting on the token's handle in 1 ms steps lets cancellation end the
                        // wait almost at once.
                        token.WaitHandle.WaitOne(1);
                    }
                    catch (OperationCanceledException) { break; }
                    catch (ObjectDisposedException) { break; }
                }

                // Nouvelle Tick
                // Once a newer Start has replaced this run's source, the stopwatch is the new run's.
                lock (lockIsRunning) { if (TokenAbort != tokenAbort) { break; } _stopwatch.Stop(); }
                // A cancelled wait falls through to here, but this check keeps Tick from firing.
                if (!token.IsCancellationRequested) { Tick?.Invoke(); }
                IsRunning = false;

                // Si pas perpetual Sortie de boucle
                if (!Perpetual) { break; }
            }
            // Only reached when a non-perpetual run finishes on its own. The run then cancels and
            // disposes its own token source.
            if (!token.IsCancellationRequested)
            {
                try
                {
                    tokenAbort.Cancel();
                    tokenAbort.Dispose();
                }
                catch { }
            }
            lock (lockIsRunning)
            {
                // A newer Start owns the shared state once it has replaced this run's source.
                if (TokenAbort != tokenAbort) { return; }
                IsRunning = false;
                // After this, Abort does nothing until a new run starts.
                _isDisposed = true;
                ActiveTimers?.Remove(this);
            }
        }

    }
}
