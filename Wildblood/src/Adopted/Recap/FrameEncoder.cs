/*
 * Encodes captured pixel buffers to JPEG on one background thread and adds the results to
 * FrameRing, recycling native pixel buffers through a pool. Start opens a session and Stop closes
 * it. Each call bumps an epoch, and every job and worker carries the epoch it was made under, so
 * anything from an older session is disposed rather than pooled or stored. Callers Rent a buffer,
 * fill it, then Submit it with the Epoch they read. The worker takes jobs through Next, copies the
 * pixels out and returns the buffer before encoding. All shared state sits under one lock, which
 * is also the Monitor the worker waits on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ZalraRia.Wildblood.Adopted.Util;
using Unity.Collections;

namespace ZalraRia.Wildblood.Adopted.Recap;

internal static class FrameEncoder
{
  private static readonly object _lock = new();
  private static readonly Queue<Job> _jobs = [];
  private static readonly Stack<NativeArray<byte>> _pool = [];
  private static Worker? _worker;
  private static long _epoch;
  private static bool _accepting;

  // Set once encoding fails in a session, so the failure is reported only once.
  public static volatile bool Failed;

  internal static long Epoch { get { lock (_lock) return _epoch; } }

  /// <summary>
  /// Counts queued jobs plus the one being encoded, but only if that worker belongs to the current
  /// epoch, so a worker from a stopped session finishing its last job is not counted.
  /// </summary>
  public static int Pending { get { lock (_lock) return _jobs.Count + (_worker?.Busy == true && _worker.Epoch == _epoch ? 1 : 0); } }

  internal static void Start()
  {
    lock (_lock)
    {
      if (_accepting)
        return;
      _accepting = true;
      // Bumping the epoch here too means submits tagged with an epoch from before the last Stop
      // are still rejected after accepting turns true again.
      _epoch++;
      Failed = false;
    }
  }

  internal static void Stop()
  {
    lock (_lock)
    {
      if (!_accepting)
        return;
      _accepting = false;
      _epoch++;
      // Disposes every queued and pooled native buffer; the PulseAll below wakes a waiting worker
      // so Next sees the epoch change and returns null, ending that thread.
      while (_jobs.Count > 0)
        Dispose(_jobs.Dequeue().Pixels);
      while (_pool.Count > 0)
        Dispose(_pool.Pop());
      Monitor.PulseAll(_lock);
    }
  }

  private static void Dispose(NativeArray<byte> buffer)
  {
    if (buffer.IsCreated)
      buffer.Dispose();
  }

  public static NativeArray<byte> Rent(int size)
  {
    lock (_lock)
    {
      // The default array is uncreated, and Return and Submit treat it as nothing to keep.
      if (!_accepting)
        return default;
      while (_pool.Count > 0)
      {
        NativeArray<byte> buffer = _pool.Pop();
        if (buffer.Length == size)
          return buffer;
        // A buffer of a different size would sit in the pool forever
        Dispose(buffer);
      }
      return new NativeArray<byte>(size, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
    }
  }

  // The epoch of the submit decides whether the buffer still belongs to the current session.
  public static void Return(NativeArray<byte> buffer, long epoch)
  {
    if (!buffer.IsCreated)
      return;
    lock (_lock)
    {
      if (_accepting && epoch == _epoch)
        _pool.Push(buffer);
      else
        Dispose(buffer);
    }
  }

  public static void Submit(NativeArray<byte> pixels, int width, int height, float time, float keep, long epoch)
  {
    lock (_lock)
    {
      // Submit owns the pixels from here on: a rejected buffer is disposed, not handed back to the
      // caller.
      if (!_accepting || epoch != _epoch)
      {
        Dispose(pixels);
        return;
      }
      _jobs.Enqueue(new Job { Pixels = pixels, Width = width, Height = height, Time = time, Keep = keep, Epoch = epoch });
      try
      {
        EnsureWorker();
      }
      catch
      {
        // Would never be picked up (memory leak prevention)
        DrainJobs();
        throw;
      }
      Monitor.PulseAll(_lock);
    }
  }

  private static void EnsureWorker()
  {
    // At most one worker exists, tagged with the epoch current at its creation; it exits once that
    // epoch ends.
    if (!_accepting || _worker is not null || _jobs.Count == 0)
      return;
    Worker worker = new() { Epoch = _epoch };
    _worker = worker;
    try
    {
      new Thread(() => Run(worker)) {
        IsBackground = true,
        Name = "Wildblood death recap encoder",
      }.Start();
    }
    catch
    {
      _worker = null;
      throw;
    }
  }

  private static void DrainJobs()
  {
    while (_jobs.Count > 0)
      Dispose(_jobs.Dequeue().Pixels);
  }

  private static Job? Next(Worker worker)
  {
    lock (_lock)
    {
      while (_accepting && _epoch == worker.Epoch && _jobs.Count == 0)
        Monitor.Wait(_lock);
      if (!_accepting || _epoch != worker.Epoch)
        return null;
      worker.Busy = true;
      return _jobs.Dequeue();
    }
  }

  private static void Run(Worker worker)
  {
    try
    {
      for (Job? job; (job = Next(worker)) is not null;)
      {
        try
        {
          byte[] jpeg = JpegCodec.Encode(CopyOut(job, worker), job.Width, job.Height) ?? throw new InvalidOperationException("The encoder returned no picture.");
          if (jpeg.Length == 0)
            throw new InvalidOperationException("The encoder returned no picture.");
          lock (_lock)
            // Only frames of the current session go into the ring
            if (_accepting && _epoch == job.Epoch)
              FrameRing.Add(new Frame { Time = job.Time, Jpeg = jpeg }, job.Keep);
        }
        catch (Exception error)
        {
          lock (_lock)
            if (_accepting && _epoch == job.Epoch && !Failed)
            {
              Failed = true;
              Log.Warn($"Death recap: video encoding stopped for this session ({error.GetType().Name}). Hits remain available.");
            }
        }
        finally
        {
          lock (_lock)
            worker.Busy = false;
        }
      }
    }
    finally
    {
      // If Stop, Start and Submit all happen before an old worker exits, Submit's EnsureWorker
      // sees _worker still set and starts nothing; this call then starts the new session's worker
      // once the old one leaves.
      lock (_lock)
      {
        if (ReferenceEquals(_worker, worker))
          _worker = null;
        worker.Picture = [];
        try
        {
          EnsureWorker();
        }
        catch (Exception error)
        {
          // Without a worker the queued frames would never be drained
          Failed = true;
          DrainJobs();
          Log.Warn($"Death recap worker stopped: {error.GetType().Name}");
        }
      }
    }
  }

  // The pixel buffer goes back to the pool as soon as it is copied, not after encoding.
  private static byte[] CopyOut(Job job, Worker worker)
  {
    try
    {
      // Picture is reused across jobs and reallocated only when the frame's byte count changes.
      if (worker.Picture.Length != job.Pixels.Length)
        worker.Picture = new byte[job.Pixels.Length];
      job.Pixels.CopyTo(worker.Picture);
      return worker.Picture;
    }
    finally { Return(job.Pixels, job.Epoch); }
  }

  /// <summary>
  /// Keep is passed to FrameRing.Add as the history length to retain.
  /// </summary>
  private sealed class Job
  {
    public NativeArray<byte> Pixels;
    public int Width;
    public int Height;
    public float Time;
    public float Keep;
    public long Epoch;
  }

  /// <summary>
  /// Busy marks a job in progress so Pending can count it.
  /// </summary>
  private sealed class Worker
  {
    public long Epoch;
    public bool Busy;
    public byte[] Picture = [];
  }
}
