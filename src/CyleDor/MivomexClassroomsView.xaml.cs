/*
 * Lists the current user's classrooms as tappable rows and lets a student join another by entering
 * a code. The constructor adds styles, wires the join button and builds the list. UpdateList
 * rebuilds the rows from the profile's Classrooms. A successful join restores the saved login
 * before rebuilding, since the list reads LoginManager.CurrentUserProfile.
 */
#pragma warning disable 1591,xfc

using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace ValroVan.CyleDor
{
	public partial class MivomexClassroomsView : global::Xamarin.Forms.ContentView
	{
		MivomexUserProfile UserProfile => LoginManager.CurrentUserProfile as MivomexUserProfile;
		
		public MivomexClassroomsView ()
		{
			InitializeComponent ();
			
			// In design mode the view stops after InitializeComponent, so no styles, button text
			// or rows are set.
			if (App.IsDesignMode) return;
			
			// Added before UpdateList runs, because each row reads its style from Resources.
			Resources.Add(ThemeManager.DefaultTheme.GetBasicStyleSheet());
			
			JoinClassBtn.Text = LocalizedStrings.GetValue("mivomex-join");
			JoinClassBtn.Command = new Command(JoinClassroom);
			
			UpdateList();
		}
		
		protected void UpdateList()
		{
			// Clearing first makes each call replace the rows instead of appending duplicates.
			ClassroomsListView.Children.Clear();
			// Throws if the current profile is not a MivomexUserProfile, because UserProfile is
			// then null.
			foreach (var classroom in UserProfile.Classrooms)
			{
				ClassroomsListView.Children.Add(new ClassroomListItemView(classroom.ToString(), new Command(async () => 
				{
					UpdateList();
				}))
				{
					Style = (Style)Resources["ClassroomItemStyle"]
				});
			}
		}
		
		protected async void JoinClassroom()
		{
			if (!DeviceManager.InternetAvailable)
			{
				UIManager.Current.DisplayAlert(LocalizedStrings.NoInternetConnection, LocalizedStrings.NoInternetConnectionExplanation);
				return;
			}
			
			var currentUser = LoginManager.CurrentUserProfile as MivomexUserProfile;
			// A missing or non-Mivomex profile gives null here, which is not Student, so it also
			// gets the student-only alert.
			if (currentUser?.Role != MivomexUserProfile.UserRole.Student)
			{
				UIManager.Current.DisplayAlert(LocalizedStrings.GetValue("mivomex-enter-code-studentonly-explanation"));
				return;
			}
			
			var joinClassCodeResult = await Acr.UserDialogs.UserDialogs.Instance.PromptAsync(LocalizedStrings.GetValue("mivomex-enter-code"), LocalizedStrings.GetValue("mivomex-code"), LocalizedStrings.OK, LocalizedStrings.Cancel);
			// Cancel or an empty code ends here without a join request.
			if (!joinClassCodeResult.Ok || string.IsNullOrEmpty(joinClassCodeResult.Text)) return;
			
			using (Acr.UserDialogs.UserDialogs.Instance.Progress(new Acr.UserDialogs.ProgressDialogConfig
			{
				AutoShow = true,
				Title = null,
				IsDeterministic = false
			}))
			{
				await Task.Delay(100);
				var joined = await MivomexStatsManager.JoinClassroom(joinClassCodeResult.Text);
				if (joined)
				{
					await LoginManager.Current.RestoreSavedLogin();
					UpdateList();
					// Returning inside the using block still disposes the progress dialog.
					return;
				}

				UIManager.Current.DisplayAlert("Invalid code");
			}
		}
		
		class ClassroomListItemView : FlexLayout
		{
			public ClassroomListItemView(string label, Command tappedCommand)
			{
				Children.Add(new Label()
				{
					Text = label
				});
				GestureRecognizers.Add(new TapGestureRecognizer()
				{
					Command = new Command(() =>
					{
						// The row is shaded before the command runs; when that command rebuilds
						// the list, this row is replaced.
						BackgroundColor = Color.FromHex("f0f0f0");
						tappedCommand?.Execute(this);
					})
				});
			}
		}
	}
}
