/*
 * Wraps a WMI event query in a ManagementEventWatcher and relays each arrival to subscribers of a
 * parameterless EventArrived event, dropping the WMI event data. Subscribers may be added or
 * removed from any thread. Start and Stop toggle the watcher under a lock, log any exception and
 * return false for it. Dispose stops and then disposes the watcher.
 */
using System;
using System.Management;
using System.Threading;

namespace CalbeTor.Utils.Listeners;

public class WmiRegistryEventListener : IDisposable
{
    public event Action? EventArrived
    {
        // Lock-free add: combine with a snapshot and publish only if the field still holds that
        // snapshot, otherwise retry with the newer value so concurrent subscriptions are not lost.
        add
        {
            Action? current = _eventArrivedDelegate;
            Action? previous;
            do
            {
                previous = current;
                var combined = (Action?)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref _eventArrivedDelegate, combined, previous);
            } while (current != previous);
        }
        remove
        {
            Action? current = _eventArrivedDelegate;
            Action? previous;
            do
            {
                previous = current;
                var reduced = (Action?)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref _eventArrivedDelegate, reduced, previous);
            } while (current != previous);
        }
    }

    public bool HasStarted { get; set; }

    private readonly object _lock = new();

    private Action? _eventArrivedDelegate;

    private readonly ManagementEventWatcher _eventWatcher;

    public WmiRegistryEventListener(string query)
    {
        _eventWatcher = new ManagementEventWatcher(query);
        _eventWatcher.EventArrived += OnEventArrived;
    }

    private void OnEventArrived(object sender, EventArrivedEventArgs eventArgs)
    {
        // Reading the field once into a local means a concurrent unsubscribe cannot make it null
        // between the check and the call.
        var invocationList = _eventArrivedDelegate;
        if (invocationList is null) 
            return;
        invocationList();
    }

    public bool Start()
    {
        lock (_lock)
        {
            // Returns true when already running, so a repeated Start does not start the watcher
            // again.
            if (HasStarted) 
                return true;
            try
            {
                _eventWatcher?.Start();
                HasStarted = true;
                return true;
            }
            catch (Exception e)
            {
                Log.Instance.Error(GetType(), e.ToString());
                return false;
            }
        }
    }
    
    public bool Stop()
    {
        lock (_lock)
        {
            if (!HasStarted) 
                return true;
            try
            {
                _eventWatcher?.Stop();
                HasStarted = false;
                return true;
            }
            catch (Exception e)
            {
                Log.Instance.Error(GetType(), e.ToString());
                return false;
            }
        }
    }
    
    public void Dispose()
    {
        Stop();
        _eventWatcher?.Dispose();
    }
}
