/*
 * Represents one playlist entry with its text fields, its media file names and a playback state
 * that bound UI can watch. The owning playlist supplies PayloadPath, and AudioUrl builds a file
 * URL for the audio file from it.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace ValroVan
{
    public class MediaPlaylistItem : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public enum PlaybackStatus
        {
            Idle,
            Playing,
            Paused
        }

        public string Chapter { get; set; }
        public string Title { get; set; }
        public string Ref { get; set; }
        public string Audio { get; set; }
        public string Video { get; set; }

        PlaybackStatus _status;
        public PlaybackStatus Status
        {
            get
            {
                return _status;
            }
            set
            {
                // Assigning the current state again returns early, so listeners hear only real
                // changes.
                if (_status != value)
                {
                    _status = value;
                }
                else
                {
                    return;
                }

                // Only the three derived flags are announced, not Status itself, because one
                // change can flip two of them; for example Playing to Paused turns IsPlaying false
                // and IsPaused true.
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsPlaying)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsPaused)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsIdle)));
            }
        }

        public bool IsPlaying
        {
            get
            {
                return Status == PlaybackStatus.Playing;
            }
        }

        public bool IsPaused
        {
            get
            {
                return Status == PlaybackStatus.Paused;
            }
        }

        public bool IsIdle
        {
            get
            {
                return Status == PlaybackStatus.Idle;
            }
        }

        public string PayloadPath { get; set; }

        public string AudioUrl
        {
            get
            {
                // Returns null unless both the file name and the folder are set.
                if (!string.IsNullOrEmpty(Audio) && !string.IsNullOrEmpty(PayloadPath))
                {
                    string path = Path.Combine(PayloadPath, "audio", Audio);
                    return "file://" + path.Replace("\\", "/").EncodeUrlComponents();
                }

                return null;
            }
        }
    }
}
