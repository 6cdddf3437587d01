/*
 * Shows the user's classes as a stack of row views and lets the user join, leave, view statistics
 * for, or contact the teachers of a class. The constructor stores the list and builds the rows
 * through UpdateList, and each row's commands call back into this view's methods. Joining and
 * leaving call the service, fetch the class list again and rebuild every row, so the display
 * matches Classes only after UpdateList runs. Service calls run inside a loading indicator that
 * closes when its using block ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using XLabs.Ioc;

namespace ValroVan.LMS
{
	public partial class LmsClassesView : ContentView
	{
		List<LmsClass> _classes;
		public List<LmsClass> Classes { 
			get => _classes;
			set {
				// List does not override Equals, so only assigning the same instance again skips
				// the change notification.
				if (Equals(Classes, value))
					return;
				_classes = value;  
				OnPropertyChanged (nameof(Classes));
			} 
		}

		public LmsClassesView(List<LmsClass> classes)
		{
			InitializeComponent ();
			// In design mode the view keeps only its XAML content, with no stylesheet, command or
			// rows.
			if (App.IsDesignMode)
				return;

            // Must come before UpdateList, because each row reads the ClassroomItemStyle resource.
            Resources.Add(ThemeManager.DefaultTheme.GetBasicStyleSheet());

			JoinClassBtn.Command = new Command(JoinClass);
			Classes = classes;
			UpdateList();
		}

		protected void UpdateList()
		{
			// Clearing first makes each call a full rebuild rather than an append; Classes must
			// not be null for the loop that follows.
			ClassroomsListView.Children.Clear();
		    foreach (var myClass in Classes)
		    {
		        ClassroomsListView.Children.Add(new ClassroomListItemView
		        {
		            Class = myClass,
		            Style = (Style) Resources["ClassroomItemStyle"],
		            ActionsCommand = new Command(async () =>
		            {
		                var result = await UIManager.Current.DisplayActionSheetAsync(
		                    myClass.Name,
		                    LocalizedStrings.Cancel, LocalizedStrings.ClassLeaveClass,
		                    LocalizedStrings.ClassSeeStatistics,
		                    LocalizedStrings.ClassContactTeacher);
		                // Cancel or a dismissed sheet matches none of these labels, so nothing
		                // happens.
		                if (result == LocalizedStrings.ClassLeaveClass)
		                {
		                    await LeaveClass(myClass.Id);
		                }
		                else if (result == LocalizedStrings.ClassSeeStatistics)
		                {
		                    await DisplayClassStats(myClass);
		                }
		                else if (result == LocalizedStrings.ClassContactTeacher)
		                {
		                    await DisplayClassTeachers(myClass);
		                }
		            }),
		            DisplayClassCommand = new Command(async () => { await DisplayClassStats(myClass); })
		        });
		    }
		}
		
		
		protected async void JoinClass()
		{
			// Checked before prompting so an offline user never types a code.
			if (!DeviceManager.InternetAvailable)
			{
				UIManager.Current.DisplayAlert(LocalizedStrings.NoInternetConnection, LocalizedStrings.NoInternetConnectionExplanation);
				return;
			}
			var joinClassCodeResult = await UserDialogs.Instance.PromptAsync(LocalizedStrings.InsertTheCodeProvidedToJoinYourClass, LocalizedStrings.JoinClass, LocalizedStrings.Join, LocalizedStrings.Cancel);
			// A cancelled or blank prompt ends here, before any loading indicator is shown.
			if (!joinClassCodeResult.Ok || string.IsNullOrEmpty(joinClassCodeResult.Text))
				return;
			
			if (Device.RuntimePlatform == Device.macOS)
				await Task.Delay (300);
			
			using (UIManager.Current.Loading())
			{
				await Task.Delay (100);
				// Only a true result refreshes the list; false is reported as an invalid code.
				if (await LmsService.Current.JoinClass(joinClassCodeResult.Text))
				{
					Classes = await LmsService.Current.GetClasses();
					UpdateList();
				} 
				else
					UIManager.Current.DisplayAlert(LocalizedStrings.JoinClassInvalidCode);
			}
		}
		
		protected async Task DisplayClassStats(LmsClass myClass)
		{
			// The parent page is popped before the service is asked to show the statistics.
			await this.PopParentPageAsync();
			await LmsService.Current.DisplayClassStats(myClass);
		}

		protected async Task DisplayClassTeachers(LmsClass myClass)
		{
			List<UserProfile> teachers;
			using (UIManager.Current.Loading())
			{
				teachers = await LmsService.Current.GetClassTeachers(myClass);	
			}
			// A null result is treated as a failed fetch, not as a class with no teachers.
			if (teachers == null)
			{
				UIManager.Current.DisplayAlert(LocalizedStrings.Error, LocalizedStrings.AnUnexpectedErrorOccurred);
				return;
			}

			var services = MessagingService.Services;
			// Keeps a teacher only if their Metadata has the key of at least one messaging
			// service; a teacher with null Metadata is dropped.
			teachers = teachers.Where(t =>
			{
				foreach (var service in services)
				{
					if (t.Metadata?.ContainsKey(service.UserMetadataKey) ?? false)
						return true;
				}
				return false;
			}).ToList();
			if (teachers.Count == 0)
			{
				UIManager.Current.DisplayAlert("This class has not contactable teachers");
				return;
			}
			UserProfile teacher;
			if (teachers.Count > 1)
			{
				var teacherName = await UIManager.Current.DisplayActionSheetAsync("Select a teacher to contact",
					LocalizedStrings.Cancel, null,
					teachers.Select(t => t.DisplayName).ToArray());
				if (string.IsNullOrEmpty(teacherName))
				{
					return;
				}
				// Matching is by display name, so when two teachers share a name the first one is
				// always chosen.
				teacher = teachers.FirstOrDefault(t => teacherName.Equals(t.DisplayName));
				if (teacher == null)
				{
					return;
				}
			}
			else
			{
				teacher = teachers[0];
			}

			// Collects the services the chosen teacher has a key for; the earlier filter ensures
			// at least one is found.
			List<MessagingService> foundServices = new List<MessagingService>();
			foreach (var service in services)
			{
				if (teacher.Metadata?.ContainsKey(service.UserMetadataKey) ?? false)
				{
					foundServices.Add(service);
				}
			}

			MessagingService messaging = null;
			// For example, a teacher with keys for two services gets a sheet listing both labels,
			// while one key is used without asking.
			if (foundServices.Count > 1)
			{
				var serviceName = await UIManager.Current.DisplayActionSheetAsync("Select a messaging service to contact " + teacher.DisplayName,
					LocalizedStrings.Cancel, null,
					foundServices.Select(s => s.Label).ToArray());
				if (string.IsNullOrEmpty(serviceName))
				{
					return;
				}
				messaging = foundServices.FirstOrDefault(s => serviceName.Equals(s.Label));
				if (messaging == null)
				{
					return;
				}
			}
			else
			{
				messaging = foundServices[0];
			}

			// The value stored under the service's key is what identifies the teacher to that
			// service.
			messaging.StartChat(teacher.Metadata[messaging.UserMetadataKey]);
		}

		protected async Task LeaveClass(int classId)
		{
			if (!await UserDialogs.Instance.ConfirmAsync(LocalizedStrings.DoYouReallyWantToLeaveThisClass, LocalizedStrings.ClassLeaveClass, LocalizedStrings.ClassLeave, LocalizedStrings.Cancel))
				return;
			using (UIManager.Current.Loading())
			{
				if (await LmsService.Current.LeaveClass(classId))
				{
					Classes = await LmsService.Current.GetClasses();
					UpdateList();
				}
				else
					await UIManager.Current.NavigationPage.DisplayAlert (LocalizedStrings.Error, LocalizedStrings.AnUnexpectedErrorOccurred, LocalizedStrings.OK);
			}
		}
		
		/// <summary>
		/// A row with the class name on the left and an actions button pushed to the far end.
		/// </summary>
		class ClassroomListItemView : FlexLayout
		{
			public LmsClass Class
			{
				get => _class;
				set
				{
					if (Equals(_class, value))
						return;
					_class = value; 
					OnPropertyChanged (nameof(Class));
					// A null class shows "Unknown Class".
					Label.Text = _class?.Name ?? "Unknown Class";
				}
			}

			/// <summary>
			/// Set by the parent after construction; the button and the tap call them with null
			/// checks, so a missing command does nothing.
			/// </summary>
			public Command ActionsCommand, DisplayClassCommand;
			private LmsClass _class;
			private Label Label;
			public ClassroomListItemView()
			{
				JustifyContent = FlexJustify.SpaceBetween;
				Children.Add(Label = new Label());
				var actionsButton = new Button()
				{
					Text = LocalizedStrings.ClassActions,
					Margin = new Thickness(0, 6),
					Padding = new Thickness(10, 0),
					Command = new Command(() =>
					{
						ActionsCommand?.Execute(this);
					}),
				};
				Children.Add(actionsButton);
				// A shrink of zero keeps the button at full size, so only the label gives up
				// space.
				FlexLayout.SetShrink(actionsButton, 0);

				var gesturer = new TapGestureRecognizer
				{
					Command = new Command(async () =>
					{
						// Gives a 250 ms highlight before returning to white and running the
						// command.
						BackgroundColor = Color.FromHex("f0f0f0");
						await Task.Delay(250);
						BackgroundColor = Color.FromHex("ffffff");
						DisplayClassCommand?.Execute(this);
					}),
				};
				
				// On macOS only the label responds to taps; elsewhere the whole row does.
				if (Device.RuntimePlatform == Device.macOS)
				{
					Label.GestureRecognizers.Add(gesturer);
				}
				else
				{
					GestureRecognizers.Add(gesturer);
				}
			}
		}
	}
}
