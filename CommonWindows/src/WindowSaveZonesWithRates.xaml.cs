/*
 * Shows a dialog that asks how zones should be saved and records the choice the user clicks.
 * ZoneSaveChoice holds one option, with its display text, its key and whether it is a rate. The
 * constructor builds the option list into ListOfChoices, and the window binds to itself through
 * DataContext. The click handler stores the clicked option in SelectedZoneSaveChoice before
 * closing, so the caller reads that property after the dialog closes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace CommonWindows
{
    #region Zone Save Choice

    /// <summary>
    /// One selectable option. Text is what the user sees, Choice is the key the caller acts on, and
    /// IsRate is true only for options built from a zone's rates. The constructor sets all three,
    /// so the registered defaults apply only if a value is cleared later.
    /// </summary>
    public class ZoneSaveChoice : DependencyObject
    {
        public ZoneSaveChoice(string text, string choice, bool isRate)
        {
            this.Text = text;
            this.Choice = choice;
            this.IsRate = isRate;
        }

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(ZoneSaveChoice), new UIPropertyMetadata("No Text"));
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public static readonly DependencyProperty ChoiceProperty = DependencyProperty.Register("Choice", typeof(string), typeof(ZoneSaveChoice), new UIPropertyMetadata("No Choice"));
        public string Choice
        {
            get { return (string)GetValue(ChoiceProperty); }
            set { SetValue(ChoiceProperty, value); }
        }

        public static readonly DependencyProperty IsRateProperty = DependencyProperty.Register("IsRate", typeof(bool), typeof(ZoneSaveChoice), new UIPropertyMetadata(false));
        public bool IsRate
        {
            get { return (bool)GetValue(IsRateProperty); }
            set { SetValue(IsRateProperty, value); }
        }
    }

    #endregion


    /// <summary>
    /// Interaction logic for WindowSaveZonesWithRates.xaml
    /// </summary>
    public partial class WindowSaveZonesWithRates : Window
    {
        public static readonly DependencyProperty ListOfZonesProperty = DependencyProperty.Register("ListOfZones", typeof(List<CommonLib.HelperCode.ZoneInfo>), typeof(WindowSaveZonesWithRates), new UIPropertyMetadata(null));
        public List<CommonLib.HelperCode.ZoneInfo> ListOfZones
        {
            get { return (List<CommonLib.HelperCode.ZoneInfo>)GetValue(ListOfZonesProperty); }
            set { SetValue(ListOfZonesProperty, value); }
        }

        /// <summary>
        /// The default list object is created once at registration and shared by every window of
        /// this type that never assigns its own list.
        /// </summary>
        public static readonly DependencyProperty ListOfChoicesProperty = DependencyProperty.Register("ListOfChoices", typeof(List<ZoneSaveChoice>), typeof(WindowSaveZonesWithRates), new UIPropertyMetadata(new List<ZoneSaveChoice>()));
        public List<ZoneSaveChoice> ListOfChoices
        {
            get { return (List<ZoneSaveChoice>)GetValue(ListOfChoicesProperty); }
            set { SetValue(ListOfChoicesProperty, value); }
        }

        public static readonly DependencyProperty SelectedZoneSaveChoiceProperty = DependencyProperty.Register("SelectedZoneSaveChoice", typeof(ZoneSaveChoice), typeof(WindowSaveZonesWithRates), new UIPropertyMetadata(null));
        public ZoneSaveChoice SelectedZoneSaveChoice
        {
            get { return (ZoneSaveChoice)GetValue(SelectedZoneSaveChoiceProperty); }
            set { SetValue(SelectedZoneSaveChoiceProperty, value); }
        }

        public WindowSaveZonesWithRates(List<CommonLib.HelperCode.ZoneInfo> listOfZones)
        {
            InitializeComponent();

            this.ListOfZones = listOfZones;

            // The list may be the shared default, so options added by an earlier window are
            // cleared first; without this the entries would pile up on each new window.
            ListOfChoices.Clear();
            ListOfChoices.Add(new ZoneSaveChoice("Save using original zone values", "ZoneValues", false));
            ListOfChoices.Add(new ZoneSaveChoice("Save using zone number as the zone values", "ZoneNumbers", false));

            // The caller must pass a non-null list with at least one zone. Only the first zone's
            // rates decide the rate options: with rate keys "A" and "B", the list becomes
            // ZoneValues, ZoneNumbers, A, B, Cancel.
            if (ListOfZones[0].Rates.Count > 0)
            {
                foreach (CommonLib.HelperCode.Pair keyValuePair in ListOfZones[0].Rates)
                {
                    ListOfChoices.Add(new ZoneSaveChoice("Save using '" + keyValuePair.Key + "' values", keyValuePair.Key, true));
                }
            }

            // Cancel is an ordinary entry, so the caller must check for Choice "Cancel". If the
            // window is closed another way, SelectedZoneSaveChoice stays null.
            ListOfChoices.Add(new ZoneSaveChoice("Cancel", "Cancel", false));

            this.DataContext = this;
        }

        private void buttonChoice_Click(object sender, RoutedEventArgs e)
        {
            // Walks up from the clicked button to its ListBoxItem, whose DataContext is the option
            // bound to that row.
            ListBoxItem item = CommonLib.HelperCode.UIHelper.TryFindParent<ListBoxItem>(sender as Button);
            SelectedZoneSaveChoice = (ZoneSaveChoice)item.DataContext;
            this.Close();
        }
    }
}
