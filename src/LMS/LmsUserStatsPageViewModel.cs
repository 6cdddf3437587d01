/*
 * Holds the state of the statistics page. Update switches IsLoading on, waits three seconds,
 * fetches stats through LmsService for the optional class, and then switches IsLoading off. A
 * failed fetch leaves the list null. The commands close the page the way LmsService displayed it
 * and open detail pages by SKU. Property setters raise PropertyChanged only when the value
 * changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValroVan.LMS
{
    public class LmsUserStatsPageViewModel : INotifyPropertyChanged
    {
        bool isLoading;
        public bool IsLoading
        {
            get { return isLoading; }
            private set { if (isLoading == value) return; isLoading = value; OnPropertyChanged(); }
        }

        List<ProductAssessmentsStats> productsAssessmentsStats;
        public List<ProductAssessmentsStats> ProductsAssessmentsStats
        {
            get { return productsAssessmentsStats; }
            private set { if (Equals(ProductsAssessmentsStats, value)) return; productsAssessmentsStats = value; OnPropertyChanged(); }
        }
        
        Command closeCommand;
        public Command CloseCommand
        {
            get { return closeCommand; }
            set { if (Equals(closeCommand, value)) return; closeCommand = value; OnPropertyChanged(); }
        }

        Command<string> presentItemDetailCommand;
        public Command<string> PresentItemDetailCommand
        {
            get { return presentItemDetailCommand; }
            set { if (Equals(PresentItemDetailCommand, value)) return; presentItemDetailCommand = value; OnPropertyChanged(); }
        }

        LmsClass aClass;
        public LmsClass Class
        {
            get { return aClass; }
            private set { if (Equals(aClass, value)) return; aClass = value; OnPropertyChanged(); }
        }

        public LmsUserStatsPageViewModel(LmsClass aClass)
        {
            Class = aClass;

            // Pops normally on desktop and pops modally elsewhere, mirroring the push used when
            // the page was shown.
            CloseCommand = new Command(async () =>
            {
                if (Device.Idiom == TargetIdiom.Desktop)
                {
                    await UIManager.Current.Navigation.PopAsync();
                }
                else
                {
                    await UIManager.Current.Navigation.PopModalAsync();
                }
            });

            PresentItemDetailCommand = new Command<string>(async (sku) =>
            {
                // Null or empty SKUs are ignored, so rows without a product do nothing when
                // tapped.
                if (string.IsNullOrEmpty(sku)) return;
                await UIManager.Current.PresentDetailPage(sku);
            });  
        }

        public async Task Update()
        {
            IsLoading = true;
            await Task.Delay(3000);
            // A null Class asks for all of the user's stats, while a class limits the query to
            // that class.
            ProductsAssessmentsStats = await LmsService.Current.GetUserStats(Class);
            IsLoading = false;
        }
        
        #region INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged([CallerMemberName] string name = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        #endregion
    }
}
