/*
 * Shows the script strings from the action manager's log and lets the user re-run one of them. The
 * constructor copies the log into Actions and disables Execute. Selecting exactly one entry that
 * is not an UNDO, REDO or FAILED line enables Execute. Execute rebuilds an Action from that
 * script, hands it to the manager and reloads the list.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

using ScriptableActions;
using ControlGradeDesign.Actions;

namespace ControlGradeDesign
{
    /// <summary>
    /// Interaction logic for ActionsLog.xaml
    /// </summary>
    public partial class ActionsLog : Window
    {
        // Properties
        public ObservableCollection<string> Actions { get; set; }

        // Member variables
        private string _actionScript;
        private ActionManager _actionManager;

        // Constructor
        public ActionsLog(ActionManager actionManager)
        {
            this._actionManager = actionManager;
            this.Actions = new ObservableCollection<string>();
            InitializeComponent();
            loadActions();
            // Execute stays disabled until onActionSelectionChanged sees exactly one selected
            // script that is not a log description line.
            buttonExecute.IsEnabled = false;
        }

        // Closes this dialog
        void onClose(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // Add actions to the ObservableCollection
        private void loadActions()
        {
            // Clearing first means a reload after Execute shows the manager's current log rather
            // than appending it to the old entries.
            Actions.Clear();
            foreach (string actionScript in _actionManager.ActionsLog)
            {
                Actions.Add(actionScript);
            }
        }

        // For code fix for enabling/disabling Execute button
        private void onActionSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With nothing selected, as string gives null; the count check below then disables
            // Execute anyway.
            _actionScript = listboxActions.SelectedItem as string;
            bool isLogDescription = false;
            if (_actionScript != null)
            {
                isLogDescription = _actionScript.StartsWith("UNDO ") ||  _actionScript.StartsWith("REDO ") || _actionScript.StartsWith("FAILED ");
            }
            buttonExecute.IsEnabled = (listboxActions.SelectedItems.Count == 1) && 
                                      !isLogDescription;
        }

        // Execute the selected action
        private void onExecute(object sender, RoutedEventArgs e)
        {
            Assembly assembly = Info.Assembly;
            // _actionScript is the last selected string, which the enable rule guarantees is a
            // single non-null script line here.
            Action action = Action.CreateAction(_actionScript, assembly);
            _actionManager.Execute(action);

            loadActions();
        }
    }
}
