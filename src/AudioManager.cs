/*
 * Tracks each audio player it creates through weak references, so that when the app goes to the
 * background the players that are playing get paused, and on resume exactly those players are
 * played again. One lazily created instance is exposed through Current, and Init only forces it to
 * be created early. The constructor subscribes to the app lifecycle events and creates the shared
 * background channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValroVan
{
	public class AudioManager
	{
		public readonly SharedBackgroundAudioChannel SharedBackgroundAudioChannel;

		/// <summary>
		/// Weak references keep the manager from holding players alive, and entries whose players
		/// were collected are pruned in DisposeAudioPlayer.
		/// </summary>
		List<WeakReference<IAudioPlayer>> Players = new List<WeakReference<IAudioPlayer>>();
		List<WeakReference<IAudioPlayer>> PausedPlayers = new List<WeakReference<IAudioPlayer>>();

		static AudioManager current;
		public static AudioManager Current
		{
			get
			{
				if (current == null)
				{
					current = new AudioManager();
				}
				return current;
			}
		}

		public static void Init()
		{
			if (current == null)
				current = new AudioManager();
		}

		public AudioManager()
		{
			App.Resumed += OnAppResume;
			App.Backgrounded += OnAppBackgrounded;
			SharedBackgroundAudioChannel = new SharedBackgroundAudioChannel();
		}

		void OnAppBackgrounded(object sender, EventArgs args)
		{
			// This loops over a copy of the list, and only players that are playing at this moment
			// are paused and remembered for resume.
			foreach (var p in new List<WeakReference<IAudioPlayer>>(Players))
			{
				IAudioPlayer player;
				if (p.TryGetTarget(out player))
				{
					if (player.IsPlaying)
					{
						player.Pause();
						PausedPlayers.Add(new WeakReference<IAudioPlayer>(player));
					}
				}
			}
		}

		void OnAppResume(object sender, EventArgs args)
		{
			foreach (var p in PausedPlayers)
			{
				IAudioPlayer player;
				if (p.TryGetTarget(out player))
				{
					player.Play();
				}
			}
			// Clearing the list means that a second resume, without a new backgrounding, plays
			// nothing.
			PausedPlayers.Clear();
		}

		public IAudioPlayer CreateAudioPlayer()
		{
			var player = new AudioPlayer();
			Players.Add(new WeakReference<IAudioPlayer>(player));
			return player;
		}

		public void DisposeAudioPlayer(IAudioPlayer player)
		{
			// This drops the given player's entries from both lists and prunes collected ones, but
			// it does not pause or release the player itself. Any exception is only written to
			// debug output.
			try
			{
				var wr = Players.FirstOrDefault(w =>
				{
					IAudioPlayer p;
					return (w.TryGetTarget(out p) && (p == player));
				});
				if (wr != null)
					Players.Remove(wr);
				Players.RemoveAll(r =>
				{
					IAudioPlayer p;
					return !r.TryGetTarget(out p);
				});
				wr = PausedPlayers.FirstOrDefault(w =>
				{
					IAudioPlayer p;
					return (w.TryGetTarget(out p) && (p == player));
				});
				if (wr != null)
					PausedPlayers.Remove(wr);
				PausedPlayers.RemoveAll(r =>
				{
					IAudioPlayer p;
					return !r.TryGetTarget(out p);
				});
			}
			catch (Exception ex)
			{
				System.Diagnostics.Debug.WriteLine("fallito cleanup player " + ex.Message);
			}
		}
	}
}
