/*
 * Delivers inspection results to callbacks grouped by VSResultGeneration, attaching to the vision
 * domain's transaction-complete, reset and setting-load events only while at least one callback is
 * registered. Each event, or a direct NotifySubscribers call, queues a pass on the thread pool
 * that snapshots the subscribers, locks one result per generation on the device, builds a VSResult
 * from the locked revision and calls each subscriber whose last seen original revision differs,
 * then unlocks. _subscriberLock guards the map and start state; _notifyLock keeps passes from
 * overlapping their LockResults and UnlockResults calls.
 */
using System;
using System.Collections.Generic;
using Keyence.VSSdk.Comm.Connection.Data;
using Keyence.VSSdk.Comm.Domain;

namespace Keyence.VSSdk.Infrastructure
{

    internal class ResultTracker
    {
        /// <summary>
        /// Used for both revisions when LockResults returns no entry for a generation, so those
        /// subscribers get a VSResult built with -1.
        /// </summary>
        private const long InvalidRevision = -1;


        private readonly VisionDomain _visionDomain;
        /// <summary>
        /// Read and written only inside _subscriberLock, through Register and Unregister, so the
        /// three handlers are attached at most once.
        /// </summary>
        private bool _isStarted;

        private readonly object _subscriberLock = new object();
        /// <summary>
        /// A generation key stays only while its list has subscribers, since Unregister drops
        /// emptied lists; a Count of zero therefore means nobody is subscribed.
        /// </summary>
        private Dictionary<VSResultGeneration, List<ResultSubscriber>> _subscriberListMap = new Dictionary<VSResultGeneration, List<ResultSubscriber>>();

        private readonly object _notifyLock = new object();

        public ResultTracker(VisionDomain visionDomain)
        {
            _visionDomain = visionDomain;
        }

        /// <summary>
        /// Events are attached only on the move from empty to non-empty, checked before adding.
        /// Registering the same callback twice makes two subscribers, each called in every pass.
        /// </summary>
        public void Register(Action<VSResult> callback, VSResultGeneration generation)
        {
            lock (_subscriberLock)
            {
                var wasEmpty = IsSubscriberListEmpty();

                var subscriber = new ResultSubscriber(callback);
                if (!_subscriberListMap.ContainsKey(generation))
                {
                    _subscriberListMap.Add(generation, new List<ResultSubscriber>());
                }
                _subscriberListMap[generation].Add(subscriber);

                if (wasEmpty)
                {
                    Start();
                }
            }
        }

        /// <summary>
        /// Removes the callback from every generation by delegate equality and drops emptied lists;
        /// once the map is empty the events are detached. An unknown callback changes nothing.
        /// </summary>
        public void Unregister(Action<VSResult> callback)
        {
            lock (_subscriberLock)
            {
                // Keys are collected first because removing from a Dictionary while enumerating it
                // throws.
                var removedGeneration = new List<VSResultGeneration>();
                foreach (var subscriberListEntry in _subscriberListMap)
                {
                    subscriberListEntry.Value.RemoveAll(elem => elem.Callback == callback);
                    if (subscriberListEntry.Value.Count == 0)
                    {
                        removedGeneration.Add(subscriberListEntry.Key);
                    }
                }

                foreach (var item in removedGeneration)
                {
                    _subscriberListMap.Remove(item);
                }

                if (IsSubscriberListEmpty())
                {
                    Stop();
                }
            }
        }

        private void Start()
        {
            if (_isStarted)
            {
                return;
            }

            _visionDomain.SubscribeInspTransactionCompleteEvent(OnTransactionFinished);
            _visionDomain.SubscribeResetEvent(OnResetOrSettingChanged);
            _visionDomain.SubscribeSettingLoadFinishedEvent(OnResetOrSettingChanged);

            _isStarted = true;
        }

        private void Stop()
        {
            if (!_isStarted)
            {
                return;
            }

            _visionDomain.UnsubscribeInspTransactionCompleteEvent(OnTransactionFinished);
            _visionDomain.UnsubscribeResetEvent(OnResetOrSettingChanged);
            _visionDomain.UnsubscribeSettingLoadFinishedEvent(OnResetOrSettingChanged);

            _isStarted = false;
        }

        private void OnTransactionFinished(object sender, EventData eventData)
        {
            NotifySubscribers();
        }

        private void OnResetOrSettingChanged(object sender, EventData eventData)
        {
            NotifySubscribers();
        }

        /// <summary>
        /// Returns at once; the pass runs on the thread pool, so callbacks run off the caller's
        /// thread and their exceptions never reach the caller. forceNotify calls every subscriber
        /// even for a revision it has already seen.
        /// </summary>
        public void NotifySubscribers(bool forceNotify = false)
        {
            System.Threading.Tasks.Task.Run(() => NotifySubscribersCore(forceNotify));
        }

        private void NotifySubscribersCore(bool forceNotify)
        {
            Dictionary<VSResultGeneration, List<ResultSubscriber>> subscriberListMap;
            lock (_subscriberLock)
            {
                // Returning here skips LockResults, so nothing is left locked when there are no
                // subscribers.
                if (IsSubscriberListEmpty())
                {
                    return;
                }

                subscriberListMap = new Dictionary<VSResultGeneration, List<ResultSubscriber>>();

                foreach (var entry in _subscriberListMap)
                {
                    // Copy the list so the lock can be released during the update process.
                    subscriberListMap.Add(entry.Key, new List<ResultSubscriber>(entry.Value));
                }
            }

            // Callbacks run while this lock is held, so a slow callback delays the next pass.
            lock (_notifyLock)
            {
                var requests = new List<LockResultRequest>();
                foreach (var item in subscriberListMap.Keys)
                {
                    // One request per generation in the snapshot, so every generation's result is
                    // locked in a single call.
                    requests.Add(item.ToLockResultRequest());
                }

                var lockedResults = _visionDomain.LockResults(requests);
                try
                {

                foreach (var entry in subscriberListMap)
                {
                    // Looks up the result with a newly built request, so this depends on
                    // ToLockResultRequest giving equal keys for the same generation.
                    var request = entry.Key.ToLockResultRequest();
                    long lockedRevision;
                    long originalRevision;
                    if (lockedResults.TryGetValue(request, out var locked))
                    {
                        lockedRevision = locked.LockedRevision;
                        originalRevision = locked.OriginalRevision;
                    }
                    else
                    {
                        lockedRevision = InvalidRevision;
                        originalRevision = InvalidRevision;
                    }

                    // One VSResult per generation, shared by all its subscribers.
                    var result = new VSResult(_visionDomain, lockedRevision);

                    entry.Value.ForEach(
                        subscriber =>
                        {
                            // ShouldNotify runs before forceNotify is checked, so a forced pass
                            // still records the revision: after a forced call at revision 7, the
                            // next event at 7 is skipped.
                            var isRevisionUpdated = subscriber.ShouldNotify(originalRevision);
                            if (forceNotify || isRevisionUpdated)
                            {
                                subscriber.Call(result);
                            }
                        });
                }

                }
                finally
                {
                    // Runs even if a callback throws, so the device results are always unlocked
                    // after a LockResults call.
                    _visionDomain.UnlockResults();
                }
            }
        }

        /// <summary>
        /// Callers hold _subscriberLock when they call this.
        /// </summary>
        private bool IsSubscriberListEmpty()
        {
            return _subscriberListMap.Count == 0;
        }
    }
}
