using System;
using System.IO;
using System.Linq;
using ValroVan.Droid.SharedBackgroundAudioChannel;
using Xamarin.Forms;
using Xunit;

namespace ValroVan.Tests
{
    [Collection("App")]
    public class AudioPlaylistTests
    {
        readonly AppFixture app;

        public AudioPlaylistTests(AppFixture app) => this.app = app;

        /// <summary>Opens audio-songs as a user does and gives the viewer's model.</summary>
        MediaPlaylistViewerPageViewModel Open()
        {
            app.Install("audio-songs");
            app.Tap("ActionLinkClicked", "audio-songs");
            app.WaitUntil(() => ViewerManager.CurrentViewer is AudioPlaylistViewerPage);
            return app.OnMain(() => ((AudioPlaylistViewerPage)ViewerManager.CurrentViewer).ViewModel);
        }

        /// <summary>Taps a control of the audio viewer (run on the main thread).</summary>
        static void Press(string name)
        {
            var tap = ((Page)ViewerManager.CurrentViewer).FindByName<View>(name).GestureRecognizers.OfType<TapGestureRecognizer>().First();
            tap.Command.Execute(tap.CommandParameter);
        }

        void Close(MediaPlaylistViewerPageViewModel model)
        {
            app.OnMain(() => model.CloseViewerCommand.Execute(null));
            app.WaitUntil(() => ViewerManager.CurrentViewer == null && AppFixture.Shown<AudioPlaylistViewerPage>() == null);
        }

        /// <summary>Closes the viewer and forgets the saved chapter and position, so the next opening starts afresh.</summary>
        void CloseAndForget(MediaPlaylistViewerPageViewModel model)
        {
            Close(model);
            app.OnMain(() =>
            {
                ViewerManager.ClearViewerPreferencesKey("CurrentAudioName");
                ViewerManager.ClearViewerPreferencesKey("CurrentAudioPosition");
            });
        }

        static string Track(int n) => $"/AudioPayload/audio/track{n}.mp3";

        static int PlayerPosition => MusicService.Current.Playback.CurrentStreamPosition;

        [Fact]
        public void PlayerControlsPdfAndMiniPlayerThenReopeningRestoresChapterAndPosition()
        {
            var model = Open();
            try
            {
                app.OnMain(() => Press("PlayPauseButton"));
                app.WaitUntil(() => model.IsPlaying && model.CurrentChapter == "1");
                Assert.EndsWith(Track(1), app.OnMain(() => MusicService.Current.CurrentQueueItemUrl));
                app.WaitUntil(() => ((Page)ViewerManager.CurrentViewer).FindByName<Label>("AudioDurationLabel").Text == "00:40");

                app.OnMain(() => Press("SeekForwardButton"));
                app.WaitUntil(() => model.CurrentAudioPosition >= TimeSpan.FromSeconds(15));
                app.OnMain(() => { Press("SeekBackwardButton"); Press("SeekBackwardButton"); });
                Assert.InRange(app.OnMain(() => PlayerPosition), 0, 2000);

                app.OnMain(() => Press("NextChapterButton"));
                app.WaitUntil(() => model.IsPlaying && model.CurrentChapter == "2");
                app.OnMain(() => Press("PreviousChapterButton"));
                app.WaitUntil(() => model.IsPlaying && model.CurrentChapter == "1");

                StandIn.Host.QueueAnswer("1.5x");
                app.OnMain(() => model.OpenSpeedSelectorCommand.Execute(null));
                app.WaitUntil(() => model.PlaybackSpeedLabel == "1.5X");
                Assert.Equal(1.5f, app.OnMain(() => MusicService.Current.Playback.Player.PlaybackParams.Speed));

                app.OnMain(() => model.OpenPdfCommand.Execute(null));
                app.WaitUntil(() => AppFixture.Shown<PdfViewerPage>() != null);
                app.OnMain(() =>
                {
                    var pdf = AppFixture.Shown<PdfViewerPage>();
                    Assert.EndsWith("/AudioPayload/pdf/booklet.pdf", pdf.ViewModel.PdfFilePath);
                    Assert.Same(model, pdf.ViewModel.BackgroundAudioViewModel);
                    var controls = AppFixture.Shown<AudioPlaylistMiniPlayerControlsView>();
                    ((IButtonController)controls.FindByName<ImageButton>("PlayPauseButton")).SendClicked();
                });
                app.WaitUntil(() => !model.IsPlaying && MusicService.Current.Playback.State == Android.Media.Session.PlaybackStateCode.Paused);
                app.OnMain(() => AppFixture.Shown<PdfViewerPage>().ViewModel.CloseViewerCommand.Execute(null));
                app.WaitUntil(() => AppFixture.Shown<PdfViewerPage>() == null);
                Assert.Same(model, app.OnMain(() => ((AudioPlaylistViewerPage)ViewerManager.CurrentViewer).ViewModel));

                app.OnMain(() => model.SeekCommand.Execute(TimeSpan.FromSeconds(50)));
                Assert.InRange(app.OnMain(() => PlayerPosition), 40000, 41000);
                app.OnMain(() => model.SeekCommand.Execute(TimeSpan.FromSeconds(30)));
                Assert.Equal(30000, app.OnMain(() => PlayerPosition));
                Close(model);
                Assert.Null(app.OnMain(() => MusicService.Current));

                model = Open();
                Assert.False(app.OnMain(() => model.IsPlaying));
                Assert.Equal(("1", TimeSpan.FromSeconds(30)), app.OnMain(() => (model.CurrentChapter, model.CurrentAudioPosition)));
                app.OnMain(() => Press("PlayPauseButton"));
                app.WaitUntil(() => model.IsPlaying);
                Assert.InRange(app.OnMain(() => PlayerPosition), 30000, 35000);
            }
            finally
            {
                StandIn.Host.QueueAnswer("1.0x");
                app.OnMain(() => model.OpenSpeedSelectorCommand.Execute(null));
                CloseAndForget(model);
            }
        }

        [Fact]
        public void WhenATrackEndsTheQueueMovesOnAndAfterTheLastItReloadsTheFirstWithoutPlaying()
        {
            var model = Open();
            try
            {
                app.OnMain(() => model.PlayCommand.Execute(model.Document.Current.Items[0]));
                app.WaitUntil(() => model.IsPlaying && model.CurrentChapter == "1");

                app.OnMain(() => model.SeekCommand.Execute(TimeSpan.FromSeconds(39.9)));
                app.WaitUntil(() => model.IsPlaying && model.CurrentChapter == "2", 10);
                Assert.EndsWith(Track(2), app.OnMain(() => MusicService.Current.CurrentQueueItemUrl));

                app.OnMain(() => model.SeekCommand.Execute(TimeSpan.FromSeconds(39.9)));
                app.WaitUntil(() => !model.IsPlaying && model.CurrentChapter == "1", 10);
                Assert.EndsWith(Track(1), app.OnMain(() => MusicService.Current.CurrentQueueItemUrl));
                Assert.Equal(TimeSpan.Zero, app.OnMain(() => model.CurrentAudioPosition));
            }
            finally
            {
                CloseAndForget(model);
            }
        }

        [Fact]
        public void AChapterListedAfterAnItemWithoutAudioPlaysItsOwnTrack()
        {
            app.Install("audio-songs");
            var data = Path.Combine(app.OnMain(() => CatalogManager.LibraryCatalog.GetItemPayloadFolder("audio-songs")), "AudioPayload", "data.json");
            var original = File.ReadAllText(data);
            File.WriteAllText(data, original.Replace("\"Playlist\": [", "\"Playlist\": [ { \"Chapter\": \"0\", \"Title\": \"Liner notes\" },"));
            try
            {
                var model = Open();
                try
                {
                    app.OnMain(() => model.PlayCommand.Execute(model.Document.Current.Items[1]));
                    app.WaitUntil(() => model.IsPlaying && model.CurrentChapter == "1", 10);
                    Assert.EndsWith(Track(1), app.OnMain(() => MusicService.Current.CurrentQueueItemUrl));
                }
                finally
                {
                    CloseAndForget(model);
                }
            }
            finally
            {
                File.WriteAllText(data, original);
            }
        }

        [Fact]
        public void PreviousRestartsAChapterPastItsFirstSecondsTappingThePlayingRowKeepsItAndPlayResumesWherePaused()
        {
            var model = Open();
            try
            {
                var second = app.OnMain(() => model.Document.Current.Items[1]);
                app.OnMain(() => model.PlayCommand.Execute(second));
                app.WaitUntil(() => model.IsPlaying && model.CurrentChapter == "2");

                app.OnMain(() => model.SeekCommand.Execute(TimeSpan.FromSeconds(10)));
                app.WaitUntil(() => model.CurrentAudioPosition >= TimeSpan.FromSeconds(10));
                app.OnMain(() => Press("PreviousChapterButton"));
                app.WaitUntil(() => model.CurrentChapter == "2" && model.CurrentAudioPosition < TimeSpan.FromSeconds(3));

                app.OnMain(() => model.SeekCommand.Execute(TimeSpan.FromSeconds(20)));
                app.OnMain(() => model.PlayCommand.Execute(second));
                Assert.InRange(app.OnMain(() => PlayerPosition), 20000, 22000);

                app.OnMain(() => Press("PlayPauseButton"));
                app.WaitUntil(() => !model.IsPlaying);
                var paused = app.OnMain(() => PlayerPosition);
                app.OnMain(() => Press("PlayPauseButton"));
                app.WaitUntil(() => model.IsPlaying);
                Assert.Equal("2", app.OnMain(() => model.CurrentChapter));
                Assert.InRange(app.OnMain(() => PlayerPosition), paused, paused + 2000);
            }
            finally
            {
                CloseAndForget(model);
            }
        }

        [Fact]
        public void AnAudioPlayerLoadsOnlyWhatIsThereEndsOrLoopsAndPlaysFromTheStartAfterStop()
        {
            app.Install("audio-songs");
            var track = app.OnMain(() => Path.Combine(CatalogManager.LibraryCatalog.GetItemPayloadFolder("audio-songs"), "AudioPayload", "audio", "track1.mp3"));
            var player = app.OnMain(() => AudioManager.Current.CreateAudioPlayer());
            try
            {
                int ended = 0;
                player.PlaybackEnded += (sender, e) => ended++;
                Assert.False(app.OnMain(() => player.Load(track + ".missing")));
                Assert.True(app.OnMain(() => player.Load(track)));

                app.OnMain(() => { player.Play(); player.Seek(39.9); });
                app.WaitUntil(() => ended == 1 && !player.IsPlaying, 10);

                app.OnMain(() => { player.Loop = true; player.Play(); player.Seek(39.9); });
                app.WaitUntil(() => player.CurrentPosition < 1, 10);
                Assert.True(app.OnMain(() => player.IsPlaying));
                Assert.Equal(1, ended);

                app.OnMain(() => { player.Seek(20); player.Stop(); player.Play(); });
                Assert.InRange(app.OnMain(() => player.CurrentPosition), 0, 1);
            }
            finally
            {
                app.OnMain(() => player.Dispose());
            }
        }
    }
}
