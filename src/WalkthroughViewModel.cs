/*
 * Backs a walkthrough screen. The constructor deserializes a list of walkthrough models from a
 * local file and keeps the one whose language code matches the current localization, or else the
 * first one. It then exposes that model's slides and theme for binding. The selected slide index
 * drives the default action: its command steps forward until the last slide and then raises
 * Dismissed, and its label changes from Next to Start on that slide. Each settable property
 * ignores an equal value and otherwise raises PropertyChanged, and Model and SelectedSlideIndex
 * also notify the properties computed from them.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace ValroVan
{
    public class WalkthroughViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler Dismissed;

        public Command DefaultActionCommand
        {
            get => defaultActionCommand;
            set
            {
                if (Equals(defaultActionCommand, value))
                {
                    return;
                }

                defaultActionCommand = value;
                OnPropertyChanged();
            }
        }

        public Command DismissCommand
        {
            get => dismissCommand;
            set
            {
                if (Equals(dismissCommand, value))
                {
                    return;
                }

                dismissCommand = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// With three slides the last index is 2, so indexes 0 and 1 show Next and index 2 shows
        /// Start. When Model is null the lifted comparison is false, which gives Next.
        /// </summary>
        public string DefaultActionLabel => SelectedSlideIndex >= Model?.Slides.Length - 1 ? LocalizedStrings.Start : LocalizedStrings.Next;

        public string DismissLabel
        {
            get => dismissLabel;
            set
            {
                if (string.Equals(dismissLabel, value))
                {
                    return;
                }

                dismissLabel = value;
                OnPropertyChanged();
            }
        }

        public WalkthroughSlide[] Slides => Model?.Slides;

        public WalkthroughTheme Theme => Model?.Theme;

        /// <summary>
        /// Private, so it is set only from the constructor. Its setter notifies DefaultActionLabel,
        /// Slides and Theme, which depend on it, before notifying Model itself.
        /// </summary>
        private WalkthroughModel Model
        {
            get => model;
            set
            {
                if (Equals(model, value))
                {
                    return;
                }

                model = value;
                OnPropertyChanged(nameof(DefaultActionLabel));
                OnPropertyChanged(nameof(Slides));
                OnPropertyChanged(nameof(Theme));
                OnPropertyChanged();
            }
        }

        public int SelectedSlideIndex
        {
            get => selectedSlideIndex;
            set
            {
                if (selectedSlideIndex == value)
                {
                    return;
                }

                selectedSlideIndex = value;
                OnPropertyChanged(nameof(DefaultActionLabel));
                OnPropertyChanged();
            }
        }

        private string dismissLabel = LocalizedStrings.Close;
        private Command defaultActionCommand;
        private Command dismissCommand;
        private WalkthroughModel model;
        private int selectedSlideIndex;

        public WalkthroughViewModel(string walkthroughFilePath)
        {
            DefaultActionCommand = new Command(
                () =>
            {
                // A comparison against a null Model is false, so with no model loaded the command
                // raises Dismissed at once instead of advancing.
                if (SelectedSlideIndex < Model?.Slides.Length - 1)
                {
                    SelectedSlideIndex++;
                    return;
                }

                Dismissed?.Invoke(this, EventArgs.Empty);
            });
            DismissCommand = new Command(() => Dismissed?.Invoke(this, EventArgs.Empty));

            // A null or empty list leaves Model null, and the null-conditional members above allow
            // for that.
            var models = JsonConvert.DeserializeObject<System.Collections.Generic.List<WalkthroughModel>>(FileManager.ReadLocalFile(walkthroughFilePath));

            if (models != null && models.Count > 0)
            {
                // If no language code matches App.CurrentLocalization, the first entry is used.
                var model = models.Where(x => x.LanguageCode == App.CurrentLocalization).FirstOrDefault();
                Model = model != null ? model : models[0];
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
