using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace License_Manager.SelectionWindow
{
    /// <summary>
    /// Interaction logic for ComputerSelectionWindow.xaml
    /// </summary>
    public partial class ComputerSelectionWindow : Window
    {
        /// <summary>
        /// Each name becomes an unticked ComputerNameCheckbox, so the dialog always opens with
        /// nothing selected; duplicate names produce separate entries.
        /// </summary>
        public ComputerSelectionWindow(IEnumerable<string> computerNames)
        {
            // Loops through the computer names and converts them to ComputerNameCheckbox object.
            CheckboxList = new List<ComputerNameCheckbox>();
            foreach (var computerName in computerNames)
            {
                CheckboxList.Add(new ComputerNameCheckbox(false, computerName));
            }
            // The list is built before InitializeComponent, so it exists before any control or
            // click handler can touch it.
            InitializeComponent();

            // Confirm button will be disabled by default, the user must select at-least 1 computer to enable it.
            ConfirmButton.IsEnabled = false;
            // Assigned after InitializeComponent because CheckboxListView is only created there.
            CheckboxListView.ItemsSource = CheckboxList; // Write the Computer Names List to the items control.
        }

        /// <summary>
        /// Returns a new list on each read, so later ticks do not change an earlier result; empty
        /// when nothing is ticked.
        /// </summary>
        public IEnumerable<string> SelectedComputers 
        {
            get
            {
  
                // Filters the list for computers that were selected and strips them to return a list of string (computer_name).
                return CheckboxList.Where(checkbox => checkbox.IsChecked).Select(selected => selected.Name).ToList();
            }
        }

        // Stores checkbox option in a list, can be later accessed by using "IEnumerable.SelectedComputers" property.
        List<ComputerNameCheckbox> CheckboxList { get; set; }

        #region EVENTS
        /// <summary>
        /// Runs after the two-way binding has written the new IsChecked value, so the list already
        /// holds the click's result.
        /// </summary>
        private void OnComputerNameClick(object sender, RoutedEventArgs e)
        {
            // Select All mirrors a full selection; an empty list counts as all ticked.
            var allChecked = CheckboxList.All(checkbox => checkbox.IsChecked);
            MasterCheckbox.IsChecked = allChecked; // Un-Marks the MasterCheckbox anytime a Individual PC checkbox is changed to unchecked state.
            var anyChecked = CheckboxList.Any(checkbox => checkbox.IsChecked); // Checks if any checkbox is ticked <-- This is used to let/block the user from approving the selection.
            ConfirmButton.IsEnabled = anyChecked; //  Confirm button will be be enabled if any of the Checkbox is ticked, if all checkbox are not ticked it'll be disabled.
        }
        private void OnMasterCheckboxClick(object sender, RoutedEventArgs e)
        {
            // A null (indeterminate) master state changes nothing.
            if (!MasterCheckbox.IsChecked.HasValue)
                return;
            var isChecked = MasterCheckbox.IsChecked.Value; // Reads the MasterCheckbox status, if True each checkbox item will be set to True and actions like enabling the Confirm Button.
            CheckboxList.ForEach(checkbox => checkbox.IsChecked = isChecked);
            // With an empty list, ticking the master still enables Confirm, which then yields no
            // names.
            ConfirmButton.IsEnabled = isChecked; // Confirm button will be be enabled if MasterCheckbox is ticked, if Master Checkbox is not ticked it'll be disabled.
        }
        private void SelectionConfirmed(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true; // Used to identify if user confirmed his selection or not, True = Confirmed.
            // Setting DialogResult is what ends ShowDialog with that value.
            this.Close();
        }
        private void SelectionCanceled(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false; // Used to identify if user confirmed his selection or not, False = Not Confirmed.
            this.Close();
        }
        #endregion EVENTS
    }
}
