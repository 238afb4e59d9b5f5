/*
 * Holds one category header for the item tree: its name, its child items, and two flags for
 * expand/collapse and highlight. Only IsExpanded and IsSelected raise PropertyChanged, so
 * CategoryName and Items should be assigned before the object is bound, because replacing them
 * later will not refresh the view.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Posmin
{
    // ViewModel untuk Header Kategori (MENU / PRODUCT)
    public class CategoryViewModel : INotifyPropertyChanged
    {
        public string CategoryName { get; set; }

        // Item anak dari kategori ini
        public ObservableCollection<Item> Items { get; set; }

        // Status Dropdown (Expand/Collapse)
        private bool _isExpanded = true;
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set 
            { 
                _isExpanded = value; 
                OnPropertyChanged("IsExpanded"); 
            }
        }

        // Untuk Highlight Header saat diklik
        private bool _isSelected = false;
        public bool IsSelected
        {
            get { return _isSelected; }
            set 
            { 
                _isSelected = value; 
                OnPropertyChanged("IsSelected"); 
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the given name; both setters call it on every assignment,
        /// even when the value did not change.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
