/*
 * Declares the audio seam: playing an event at a 3D position or in 2D yields an AudioHandle, which
 * the other handle methods steer, query and stop; mix snapshots are applied by name with a fade.
 */
namespace Calrivan.Client.EngineContract.Contracts;

using Godot;

/// <summary>Plays, steers and stops audio events, and applies mix snapshots.</summary>
public interface IAudioEvents
{
    AudioHandle PlayAt(string eventName, Vector3 position, bool refuseUnderground);
    AudioHandle Play2D(string eventName, float parameter);
    void Stop(AudioHandle handle, float fadeSeconds);
    void SetParameter(AudioHandle handle, string name, float value);
    void SetPitch(AudioHandle handle, float pitchScale);
    void SetVolume(AudioHandle handle, float linear);
    void Seek(AudioHandle handle, float seconds);
    bool IsPlaying(AudioHandle handle);
    void ApplySnapshot(string snapshotName, float fadeSeconds);
}
