namespace ValroVan.Droid.SharedBackgroundAudioChannel
{
    /// <summary>
    /// One track of the music service's queue, with what a player notification shows of it.
    /// </summary>
    public class MediaQueueItem
    {
        public MediaQueueItem(string album, string artist, string url, string artUrl, string title, string description)
        {
            Album = album;
            Artist = artist;
            Url = url;
            ArtUrl = artUrl;
            Title = title;
            Description = description;
        }

        public string Album { get; }
        public string Artist { get; }
        public string Url { get; }
        public string ArtUrl { get; }
        public string Title { get; }
        public string Description { get; }
    }
}
