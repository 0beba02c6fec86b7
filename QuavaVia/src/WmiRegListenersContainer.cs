using System;
using System.Collections.Generic;
using CalbeTor.Utils.Listeners;

namespace QuavaVia
{
  /// <summary>
  /// Container for WMI registry watchers to make it easy to create/destroy them.
  /// </summary>
  public class WmiRegListenersContainer : IWmiRegListenersContainer
  {
    /// <summary>
    /// Constructor
    /// </summary>
    public WmiRegListenersContainer()
    {
      _listeners = new List<WmiRegistryEventListener>();
    }

    /// <summary>
    /// Add listener to list. No copy is made of the object, so the original will possibly be disposed.
    /// </summary>
    /// <param name="listener"></param>
    public void AddListener(WmiRegistryEventListener listener)
    {
      // Every access to _listeners takes _lock, so adds, removes and the loops below never
      // overlap.
      lock (_lock)
      {
        _listeners.Add(listener);
      }
    }

    /// <summary>
    /// Remove listener from list. 
    /// </summary>
    /// <param name="listener"></param>
    public bool RemoveListener(WmiRegistryEventListener listener)
    {
      lock (_lock)
      {
        // Attempt to remove and return the result
        return _listeners.Remove(listener);
      }
    }

    /// <summary>
    /// Start all listeners.
    /// </summary>
    public void StartAll()
    {
      lock (_lock)
      {
        foreach (var listener in _listeners)
        {
          listener.Start();
        }
      }
    }

    /// <summary>
    /// Stop all listeners.
    /// </summary>
    public void StopAll()
    {
      lock (_lock)
      {
        foreach (var listener in _listeners)
        {
          listener.Stop();
        }
      }
    }

    /// <summary>
    /// Dispose all listeners and clear the list.
    /// </summary>
    public void DisposeAll()
    {
      lock (_lock)
      {
        foreach (var listener in _listeners)
        {
          // Each listener is disposed while still in the list. Clearing afterwards means later
          // StartAll or StopAll calls never reach a disposed listener.
          listener.Dispose();
        }
        _listeners.Clear();
      }
    }

    /// <summary>
    /// Dispose of resources.
    /// </summary>
    public void Dispose()
    {
      DisposeAll();
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Start a specific WMI listener.
    /// </summary>
    /// <param name="listener"></param>
    /// <returns></returns>
    public bool Start(WmiRegistryEventListener listener)
    {
      lock (_lock)
      {
        // Only listeners held by this container are started. For an unknown listener it returns
        // false without touching it.
        if (_listeners.Contains(listener))
        {
          return listener.Start();
        }
      }
      return false;
    }

    /// <summary>
    /// Stop a specific WMI listener.
    /// </summary>
    /// <param name="listener"></param>
    /// <returns></returns>
    public bool Stop(WmiRegistryEventListener listener)
    {
      lock (_lock)
      {
        if (_listeners.Contains(listener))
        {
          return listener.Stop();
        }
      }
      return false;
    }

    /// <summary>
    /// Dispose a specific WMI listener.
    /// </summary>
    /// <param name="listener"></param>
    public void Dispose(WmiRegistryEventListener listener)
    {
      lock (_lock)
      {
        // A listener that was never added is left undisposed.
        if (_listeners.Contains(listener))
        {
          listener.Dispose();
          // Removal uses the result of the Contains check above, so the container drops only what
          // it disposed.
          _listeners.Remove(listener);
        }
      }
    }

    private readonly object _lock = new object();
    private readonly ICollection<WmiRegistryEventListener> _listeners;
  }
}
