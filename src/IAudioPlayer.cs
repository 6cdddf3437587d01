/*
 * Contract for a disposable audio player that loads one source by string, controls playback,
 * seeking, volume, balance, speed and looping, and raises an event when playback ends.
 */
using System;

namespace ValroVan
{
	public interface IAudioPlayer : IDisposable
    {
        event EventHandler PlaybackEnded;

        double Duration { get; }
        double CurrentPosition { get; }
        double Volume { get; set; }
        double Balance { get; set; }
        bool IsPlaying { get; }
        float PlaybackSpeed { get; set; }
        bool Loop { get; set; }
        bool CanSeek { get; }
        string Source { get; }

        bool Load(string source);
        void Play();
        void Pause();
        void Stop();
        void Seek(double position);
    }
}
