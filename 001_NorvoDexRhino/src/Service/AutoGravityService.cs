/*
 * Collects, per open Rhino document, the ids of block instances that the user moves and a floor
 * height, then triggers ApplyGravityOnce once the moves pause. Documents are keyed by runtime
 * serial number in two dictionaries that share that key, and the close-document handler and
 * Dispose clear both. A move is queued only when the document is enabled, the objects are not
 * being copied and the transform is a pure translation. Each new id restarts that document's
 * one-shot timer, and its Elapsed handler marshals ApplyGravityOnce onto Rhino's UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using NorvoDex.Core.Utils;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.DocObjects;
using Timer = System.Timers.Timer;

namespace NorvoDex.Rhino.Service;

public sealed partial class AutoGravityService : IAutoGravityService, IDisposable
{
    private readonly ConcurrentDictionary<uint, double> _docFloors = new();
    private readonly ConcurrentDictionary<uint, DocState> _states = new();

    /// <summary>
    /// Accepts any non-null InstanceObject; every other object type is skipped when moves are
    /// queued.
    /// </summary>
    private readonly Func<RhinoObject, bool> _isCargoOrCover;
    private readonly ICargoTransformationService _cargoTransformationService;
    private readonly IDeckNavigationService _deckNavigationService;
    private readonly int _debounceMs;
    private bool _disposed;

    public AutoGravityService(
        ICargoTransformationService cargoTransformationService,
        IDeckNavigationService deckNavigationService,
        int debounceMs = 120)
    {
        // Clamps the delay to at least 50 ms, so 20 becomes 50 while the default stays 120.
        _debounceMs = Math.Max(50, debounceMs);
        _isCargoOrCover = o => o is not null && o is InstanceObject;

        _cargoTransformationService = cargoTransformationService ?? throw new ArgumentNullException(nameof(cargoTransformationService));
        _deckNavigationService = deckNavigationService ?? throw new ArgumentNullException(nameof(deckNavigationService));

        // These are static events, so the service stays referenced until Dispose unsubscribes.
        RhinoDoc.BeforeTransformObjects += OnBeforeTransformObjects;
        RhinoDoc.CloseDocument += OnCloseDocument;
    }

    public bool IsEnabled(RhinoDoc doc) =>
        !_disposed && _states.TryGetValue(doc.RuntimeSerialNumber, out var st) && st.Enabled;

    public void SetEnabled(RhinoDoc doc, bool enabled)
    {
        ThrowIfDisposed();
        var serial = doc.RuntimeSerialNumber;

        // Seeds the floor only on the first enable, so a height set earlier through SetFloor is
        // kept; with no deck heights, FirstOrDefault yields 0.0.
        if (enabled && !_docFloors.ContainsKey(serial))
        {
            _docFloors[serial] = _deckNavigationService.GetDeckHeights(doc).FirstOrDefault();
        }
        
        // Disabling goes through the DocState.Enabled setter, which stops the timer and drops
        // queued ids.
        GetOrCreateState(serial).Enabled = enabled;
    }

    public double GetFloor(RhinoDoc doc) 
        => _docFloors.TryGetValue(doc.RuntimeSerialNumber, out double level) ? level : 0.0;

    public void SetFloor(RhinoDoc doc, double height)
    {
        ThrowIfDisposed();
        // Rejects heights that MathUtils.IsFinite refuses before they reach the floor map.
        if (!MathUtils.IsFinite(height))
            throw new ArgumentOutOfRangeException(nameof(height));

        _docFloors[doc.RuntimeSerialNumber] = height;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(AutoGravityService));
    }

    private DocState GetOrCreateState(uint docSerial)
    {
        return _states.GetOrAdd(docSerial, _ =>
        {
            // Handler captures the doc serial
            ElapsedEventHandler handler = (_, __) => OnDebounceElapsed(docSerial);

            return new DocState(_debounceMs, handler);
        });
    }

    private void OnCloseDocument(object? sender, DocumentEventArgs e)
    {
        if (_disposed) return;
        if (e is null) return;

        // Closing drops both the floor and the state, so a later lookup for this serial starts
        // again from 0.0 and disabled.
        _docFloors.TryRemove(e.DocumentSerialNumber, out _);

        if (_states.TryRemove(e.DocumentSerialNumber, out var st))
        {
            try
            {
                // Errors during disposal are swallowed so that closing the document is never
                // interrupted.
                st.Dispose();
                Logger.Debug($"Dispose state even listener for {e.DocumentSerialNumber}!");
            }
            catch { }
        }
    }

    private void OnBeforeTransformObjects(object? sender, RhinoTransformObjectsEventArgs e)
    {
        if (_disposed) return;
        if (e is null) return;
        // Copies leave the originals in place, so only true moves are queued.
        if (e.ObjectsWillBeCopied) return;

        // Resolves the document from the sender first, then from the first non-null moved object,
        // and finally from the active document.
        var doc = sender as RhinoDoc ?? e.Objects?.FirstOrDefault(o => o != null)?.Document ?? RhinoDoc.ActiveDoc;
        
        if (doc is null)
        {
            Logger.Error("Can not resolve current working document!");
            return;
        }
        
        // Creating the state here is harmless, because a new state starts disabled and returns on
        // the next line.
        var st = GetOrCreateState(doc.RuntimeSerialNumber);
        if (!st.Enabled) return;
        // Rotations, scales and shears are ignored, because only translations are handled.
        if (!IsPureTranslation(e.Transform, doc.ModelAbsoluteTolerance)) return;

        // Recursion check
        lock (st.LockObj)
        {
            // While this flag is set, moves are ignored, so transforms made while gravity is
            // applied do not queue themselves again.
            if (st.IsApplyingGravity) return;
        }

        var movedObjs = e.Objects;
        if (movedObjs is null || movedObjs.Length == 0)
        {
            Logger.Warn("Transform event with no objects catch!");
            return;
        }

        bool add = false;
        
        // Queue moved Obj Id's and restart debounce timer
        lock (st.LockObj)
        {
            foreach (var o in movedObjs)
            {
                if (o == null) continue;
                if (!_isCargoOrCover(o)) continue;

                // The set removes duplicates, so moving an already pending object again does not
                // restart the timer.
                if (st.PendingMovedIds.Add(o.Id))
                    add = true;
            }
            
            if (!add) return;

            // Stop then Start restarts the full interval: with 120 ms, new ids at 0 and 80 ms fire
            // once at 200 ms.
            st.DebounceTimer.Stop();
            st.DebounceTimer.Start();
        }
    }

    private void OnDebounceElapsed(uint docSerial)
    {
        if (_disposed) return;

        // System.Timers raises Elapsed on a thread-pool thread, so the work is sent to the UI
        // thread.
        RhinoApp.InvokeOnUiThread(() =>
        {
            ApplyGravityOnce(docSerial);
        });
    }

    private static bool IsPureTranslation(global::Rhino.Geometry.Transform t, double tol)
    {
        // The lower bound of 1e-6 lets a zero model tolerance still absorb rounding noise.
        tol = Math.Max(tol, 1e-6);

        // Linear part must be identity
        bool linearId =
            Math.Abs(t.M00 - 1.0) <= tol &&
            Math.Abs(t.M11 - 1.0) <= tol &&
            Math.Abs(t.M22 - 1.0) <= tol &&
            Math.Abs(t.M01) <= tol &&
            Math.Abs(t.M02) <= tol &&
            Math.Abs(t.M10) <= tol &&
            Math.Abs(t.M12) <= tol &&
            Math.Abs(t.M20) <= tol &&
            Math.Abs(t.M21) <= tol;

        // Projective part must be 0 0 0 1
        bool persIsAffine =
            Math.Abs(t.M33 - 1.0) <= tol &&
            Math.Abs(t.M30) <= tol &&
            Math.Abs(t.M31) <= tol &&
            Math.Abs(t.M32) <= tol;

        // The translation column is never checked, so a move of (10, 0, 5) passes while a 90° turn
        // about Z fails with M00 = 0.
        return linearId && persIsAffine;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first so that handlers already running return early.
        _disposed = true;

        RhinoDoc.BeforeTransformObjects -= OnBeforeTransformObjects;
        RhinoDoc.CloseDocument -= OnCloseDocument;

        foreach (var kv in _states)
        {
            try
            {
                kv.Value.Dispose();
            }
            catch { }
        }

        _states.Clear();
        _docFloors.Clear();
    }

    private sealed class DocState : IDisposable
    {
        private bool _enabled;

        /// <summary>
        /// Guards PendingMovedIds and the reads of IsApplyingGravity across the event and timer
        /// threads.
        /// </summary>
        public object LockObj { get; } = new();
        public HashSet<Guid> PendingMovedIds { get; } = new();

        public Timer DebounceTimer { get; }

        public bool IsApplyingGravity { get; set; }

        public bool Enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                if (value) return;

                try
                {
                    StopAndClear();
                }
                catch { }
            }
        }

        public DocState(int debounceMs, ElapsedEventHandler handler)
        {
            // AutoReset false makes each Start fire once, and the timer stays idle until the first
            // queued move.
            DebounceTimer = new(debounceMs) { AutoReset = false, Enabled = false };
            DebounceTimer.Elapsed += handler;
        }

        private void StopAndClear()
        {
            DebounceTimer.Stop();
            lock (LockObj)
            {
                PendingMovedIds.Clear();
            }
        }

        public void Dispose()
        {
            StopAndClear();

            DebounceTimer.Dispose();
        }
    }
}
