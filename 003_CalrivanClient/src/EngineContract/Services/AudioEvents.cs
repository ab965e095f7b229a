/*
 * Plays named, registered sounds as Godot player nodes added as children of this node, and hands
 * back a numbered handle for each one. Each voice is tracked by its id, so later calls act only on
 * players that are still alive and not queued for deletion. Stop fades, volume changes and bus
 * snapshot fades all advance in _Process, which removes a voice once its fade reaches zero. Every
 * public call except the engine callbacks must come from the thread that constructed the node.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Godot;
using Calrivan.Client.EngineContract.Contracts;

namespace Calrivan.Client.EngineContract.Services
{
    /// <summary>Immutable catalogue entry.</summary>
    /// <param name="Stream">Audio resource.</param>
    /// <param name="Bus">Target bus; Master is the final fallback.</param>
    /// <param name="Parameter">Exact game parameter: volume or pitch.</param>
    public sealed record AudioEventDefinition(AudioStream Stream, string Bus = "Master", string Parameter = "volume")
    {
        public const float DefaultUnitSizeM = 10f;
        public float UnitSizeM { get; init; } = DefaultUnitSizeM;
        /// <summary>
        /// Left at zero unless set, and passed straight to the 3D player's MaxDistance.
        /// </summary>
        public float MaxDistanceM { get; init; }
    }

    public partial class AudioEvents : Node, IAudioEvents
    {
        /// <summary>
        /// Captured once at construction; AssertThread compares every later public call against it.
        /// </summary>
        private readonly int _thread = System.Environment.CurrentManagedThreadId;
        /// <summary>
        /// Names are compared ordinally, so lookups are case-sensitive.
        /// </summary>
        private readonly Dictionary<string, AudioEventDefinition> _catalogue = new(StringComparer.Ordinal);
        private readonly Dictionary<string, Dictionary<string, float>> _snapshots = new(StringComparer.Ordinal);
        private readonly Dictionary<long, Voice> _voices = [];
        /// <summary>
        /// Keyed by bus name, so each bus has at most one running fade.
        /// </summary>
        private readonly Dictionary<string, BusFade> _busFades = new(StringComparer.Ordinal);
        /// <summary>
        /// When unset, no position counts as underground and PlayAt never refuses.
        /// </summary>
        public Func<Vector3, bool>? IsUnderground { get; set; }

        /// <summary>
        /// Registering a name that already exists replaces its definition.
        /// </summary>
        public void Register(string name, AudioEventDefinition definition)
        {
            AssertThread();
            ArgumentException.ThrowIfNullOrWhiteSpace(name);
            ArgumentNullException.ThrowIfNull(definition);
            ArgumentNullException.ThrowIfNull(definition.Stream);
            _catalogue[name] = definition;
        }

        /// <summary>
        /// Returns the default handle (id 0) if the node is outside the tree, the event is unknown,
        /// its stream was freed, or the position is refused as underground.
        /// </summary>
        public AudioHandle PlayAt(string eventName, Vector3 position, bool refuseUnderground)
        {
            AssertThread();
            if (!IsInsideTree() || !TryEvent(eventName, out var definition) ||
                (refuseUnderground && IsUnderground?.Invoke(position) == true))
            { return default; }
            var player = new AudioStreamPlayer3D { Stream = definition.Stream, Bus = Bus(definition.Bus), UnitSize = definition.UnitSizeM, MaxDistance = definition.MaxDistanceM };
            AddChild(player);
            // Set after AddChild, because a global position needs the node to be inside the tree.
            player.GlobalPosition = position;
            var handle = AddVoice(player);
            // When playback ends on its own, the voice is dropped from the table and the node is
            // freed.
            player.Finished += () => Remove(handle.Id);
            player.Play();
            return handle;
        }

        /// <summary>
        /// Unlike PlayAt, this applies the definition's named parameter to the new voice before
        /// playback starts.
        /// </summary>
        public AudioHandle Play2D(string eventName, float parameter)
        {
            AssertThread();
            if (!IsInsideTree() || !TryEvent(eventName, out var definition)) { return default; }
            var player = new AudioStreamPlayer { Stream = definition.Stream, Bus = Bus(definition.Bus) };
            AddChild(player);
            var handle = AddVoice(player);
            player.Finished += () => Remove(handle.Id);
            SetParameter(handle, definition.Parameter, parameter);
            player.Play();
            return handle;
        }

        /// <summary>
        /// A fade that is not finite or is zero or less stops the voice at once. Otherwise the fade
        /// starts from the current linear volume and _Process ramps it down to zero.
        /// </summary>
        public void Stop(AudioHandle handle, float fadeSeconds)
        {
            AssertThread();
            if (!TryVoice(handle, out var voice)) { return; }
            if (!float.IsFinite(fadeSeconds) || fadeSeconds <= 0) { Remove(handle.Id); return; }
            voice.FadeDuration = fadeSeconds;
            voice.FadeRemaining = fadeSeconds;
            voice.FadeVolume = Volume(voice.Node);
        }

        public void SetParameter(AudioHandle handle, string name, float value)
        {
            AssertThread();
            // Only the exact strings "volume" and "pitch" have an effect; any other name is
            // ignored.
            if (name == "volume") { SetVolume(handle, value); return; }
            if (name == "pitch") { SetPitch(handle, value); }
        }

        public void SetPitch(AudioHandle handle, float pitchScale)
        {
            AssertThread();
            if (!float.IsFinite(pitchScale) || pitchScale <= 0 || !TryVoice(handle, out var voice)) { return; }
            if (voice.Node is AudioStreamPlayer player) { player.PitchScale = pitchScale; return; }
            if (voice.Node is AudioStreamPlayer3D spatialPlayer) { spatialPlayer.PitchScale = pitchScale; }
        }

        public void SetVolume(AudioHandle handle, float linear)
        {
            AssertThread();
            if (!float.IsFinite(linear) || linear < 0 || !TryVoice(handle, out var voice)) { return; }
            SetVolume(voice.Node, linear);
            // This rescales the fade start so the fade continues from the new level. Example:
            // duration 2, remaining 0.5, linear 0.2 gives FadeVolume 0.8, and the next frame
            // computes 0.8 × 0.5 / 2 = 0.2.
            if (voice.FadeRemaining > 0) { voice.FadeVolume = linear * (float)(voice.FadeDuration / voice.FadeRemaining); }
        }

        /// <summary>
        /// On 3D players the dB value also becomes the MaxDb ceiling. The linear volume is then set
        /// by conversion, so -6 dB becomes about 0.5.
        /// </summary>
        public void SetLevel(AudioHandle handle, float db)
        {
            AssertThread();
            if (!float.IsFinite(db) || !TryVoice(handle, out var voice)) { return; }
            if (voice.Node is AudioStreamPlayer3D spatialPlayer) { spatialPlayer.MaxDb = db; }
            SetVolume(handle, Mathf.DbToLinear(db));
        }

        public void SetPosition(AudioHandle handle, Vector3 position)
        {
            AssertThread();
            if (TryVoice(handle, out var voice) && voice.Node is AudioStreamPlayer3D player) { player.GlobalPosition = position; }
        }

        public void Seek(AudioHandle handle, float seconds)
        {
            AssertThread();
            if (!float.IsFinite(seconds) || seconds < 0 || !TryVoice(handle, out var voice)) { return; }
            if (voice.Node is AudioStreamPlayer player) { player.Seek(seconds); return; }
            if (voice.Node is AudioStreamPlayer3D spatialPlayer) { spatialPlayer.Seek(seconds); }
        }

        public bool IsPlaying(AudioHandle handle)
        {
            AssertThread();
            return TryVoice(handle, out var voice) &&
                (voice.Node is AudioStreamPlayer player ? player.Playing : ((AudioStreamPlayer3D)voice.Node).Playing);
        }

        /// <summary>
        /// Buses the AudioServer does not know are skipped. Any fade already running on a listed
        /// bus is replaced.
        /// </summary>
        public void ApplySnapshot(string snapshotName, float fadeSeconds)
        {
            AssertThread();
            if (snapshotName is null || !_snapshots.TryGetValue(snapshotName, out var buses)) { return; }
            foreach (var bus in buses)
            {
                var busIndex = AudioServer.GetBusIndex(bus.Key);
                if (busIndex < 0) { continue; }
                _busFades.Remove(bus.Key);
                if (!float.IsFinite(fadeSeconds) || fadeSeconds <= 0) { AudioServer.SetBusVolumeLinear(busIndex, bus.Value); }
                else { _busFades[bus.Key] = new BusFade(AudioServer.GetBusVolumeLinear(busIndex), bus.Value, fadeSeconds); }
            }
        }

        public override void _Process(double delta)
        {
            // Keys are copied first because TryVoice and Remove delete entries while the loop
            // runs.
            foreach (var id in new List<long>(_voices.Keys))
            {
                if (!TryVoice(new AudioHandle(id), out var voice) || voice.FadeRemaining <= 0) { continue; }
                // The remaining time is clamped at zero, so the exact comparison below is reliable
                // and the voice is removed on the frame the fade ends.
                voice.FadeRemaining = Math.Max(0, voice.FadeRemaining - delta);
                if (voice.FadeRemaining == 0) { Remove(id); continue; }
                SetVolume(voice.Node, voice.FadeVolume * (float)(voice.FadeRemaining / voice.FadeDuration));
            }
            foreach (var bus in new List<string>(_busFades.Keys))
            {
                var fade = _busFades[bus];
                var busIndex = AudioServer.GetBusIndex(bus);
                if (busIndex < 0) { _busFades.Remove(bus); continue; }
                fade.Elapsed = Math.Min(fade.Duration, fade.Elapsed + delta);
                // Linear interpolation between the two levels. For example, From 1, To 0.5 and
                // Duration 2 at 1 s elapsed gives a bus volume of 0.75.
                AudioServer.SetBusVolumeLinear(busIndex, fade.From + (fade.To - fade.From) * (float)(fade.Elapsed / fade.Duration));
                if (fade.Elapsed == fade.Duration) { _busFades.Remove(bus); }
            }
        }

        public override void _ExitTree()
        {
            foreach (var id in new List<long>(_voices.Keys)) { Remove(id); }
            _busFades.Clear();
        }

        /// <summary>
        /// The counter is static, so ids are unique across all instances. A non-positive result
        /// means the long counter has wrapped around.
        /// </summary>
        private AudioHandle AddVoice(Node player)
        {
            var id = Interlocked.Increment(ref _nextHandle);
            if (id <= 0) { throw new InvalidOperationException("Audio handle space exhausted."); }
            _voices.Add(id, new Voice(player));
            return new AudioHandle(id);
        }

        private bool TryEvent(string name, out AudioEventDefinition definition)
        {
            definition = null!;
            // The stream is checked again because it may have been freed after Register.
            return name is not null && _catalogue.TryGetValue(name, out definition!) && GodotObject.IsInstanceValid(definition.Stream);
        }

        /// <summary>
        /// Entries whose node is gone or queued for deletion are removed here as a side effect, so
        /// stale handles clean themselves up.
        /// </summary>
        private bool TryVoice(AudioHandle handle, out Voice voice)
        {
            if (_voices.TryGetValue(handle.Id, out voice!) && GodotObject.IsInstanceValid(voice.Node) && !voice.Node.IsQueuedForDeletion()) { return true; }
            _voices.Remove(handle.Id);
            voice = null!;
            return false;
        }

        /// <summary>
        /// Unknown ids return silently, so a Finished signal that arrives after Stop does no harm.
        /// </summary>
        private void Remove(long id)
        {
            if (!_voices.Remove(id, out var voice) || !GodotObject.IsInstanceValid(voice.Node)) { return; }
            if (voice.Node is AudioStreamPlayer player) { player.Stop(); }
            else if (voice.Node is AudioStreamPlayer3D spatialPlayer) { spatialPlayer.Stop(); }
            voice.Node.QueueFree();
        }

        /// <summary>
        /// Falls back to Master when the named bus does not exist.
        /// </summary>
        private static string Bus(string name) => AudioServer.GetBusIndex(name) >= 0 ? name : "Master";
        private static float Volume(Node node) => node is AudioStreamPlayer player ? player.VolumeLinear : ((AudioStreamPlayer3D)node).VolumeLinear;
        private static void SetVolume(Node node, float value)
        {
            if (node is AudioStreamPlayer player) { player.VolumeLinear = value; }
            else if (node is AudioStreamPlayer3D spatialPlayer) { spatialPlayer.VolumeLinear = value; }
        }
        /// <summary>
        /// FadeRemaining above zero marks a voice that is fading out. FadeVolume is the level at
        /// the start of the fade.
        /// </summary>
        private sealed class Voice(Node node)
        {
            public Node Node { get; } = node;
            public double FadeDuration;
            public double FadeRemaining;
            public float FadeVolume;
        }
        /// <summary>
        /// Elapsed runs from 0 up to Duration. The fade ends once Elapsed equals Duration.
        /// </summary>
        private sealed class BusFade(float from, float to, float duration)
        {
            public float From { get; } = from;
            public float To { get; } = to;
            public double Duration { get; } = duration;
            public double Elapsed;
        }
        private static long _nextHandle;
        /// <summary>
        /// Throws instead of returning, so a call from the wrong thread never changes any state.
        /// </summary>
        private void AssertThread()
        {
            if (System.Environment.CurrentManagedThreadId != _thread) { throw new InvalidOperationException("Audio events require their owning main thread."); }
        }
    }
}
