/*
 * Wraps a value of any type for display in a Xamarin.Forms ListView, pairing it with a selection
 * flag that raises change notifications and a weak link back to the owning list.
 */
using System;
using Xamarin.Forms;

namespace ValroVan
{
    public class ListItem<T> : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Held weakly so an item does not keep its ListView alive; Parent returns null once that
        /// list has been collected.
        /// </summary>
        private readonly WeakReference<ListView> _parentRef;
        public ListView Parent => _parentRef != null && _parentRef.TryGetTarget(out var target) ? target : null;
        public T Content { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Notifies only on a real change, so setting the same value twice raises
                // PropertyChanged once.
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public ListItem(ListView parent, T content)
        {
            this.Content = content;
            _parentRef = new WeakReference<ListView>(parent);
        }
    }
}
