using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValroVan.Droid.SharedBackgroundAudioChannel
{
    /// <summary>
    /// The ordered items of the music service and which of them is current.
    /// </summary>
    public class MediaQueue
    {
        readonly Playback playback;
        readonly List<MediaQueueItem> items = new List<MediaQueueItem>();
        int currentIndex;

        public MediaQueue(Playback playback)
        {
            this.playback = playback;
        }

        public MediaQueueItem Current => currentIndex < items.Count ? items[currentIndex] : null;

        /// <summary>
        /// Empties the queue. Without stopPlayback the sound goes on until another item is played.
        /// </summary>
        public Task Clear(bool stopPlayback)
        {
            items.Clear();
            currentIndex = 0;
            if (stopPlayback)
            {
                playback.Stop(true);
            }
            return Task.CompletedTask;
        }

        public Task Add(IEnumerable<MediaQueueItem> newItems)
        {
            items.AddRange(newItems);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Makes the item at index the current one and plays it; with play false it is only
        /// selected, and playback stops until the queue is played.
        /// </summary>
        public Task PlayQueueItem(int index, bool play = true)
        {
            if (index < 0 || index >= items.Count)
            {
                return Task.CompletedTask;
            }

            currentIndex = index;
            if (play)
            {
                playback.Play(items[index]);
            }
            else
            {
                playback.Stop(true);
            }
            return Task.CompletedTask;
        }

        internal int IndexOf(string url)
        {
            return items.FindIndex(item => item.Url == url);
        }

        /// <summary>
        /// Plays the item after the current one; false when the current one is the last.
        /// </summary>
        internal bool PlayNext()
        {
            if (currentIndex + 1 >= items.Count)
            {
                return false;
            }

            PlayQueueItem(currentIndex + 1);
            return true;
        }
    }
}
