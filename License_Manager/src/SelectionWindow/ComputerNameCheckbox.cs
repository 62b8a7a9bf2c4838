using System.ComponentModel;

namespace License_Manager.SelectionWindow
{
    /// <summary>
    /// One computer in the selection list; IsChecked raises PropertyChanged so the ticks show when
    /// the code sets it.
    /// </summary>
    public class ComputerNameCheckbox : INotifyPropertyChanged
    {
        private bool isChecked;

        public ComputerNameCheckbox(bool isChecked, string name)
        {
            this.isChecked = isChecked;
            Name = name;
        }

        public string Name { get; }

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
