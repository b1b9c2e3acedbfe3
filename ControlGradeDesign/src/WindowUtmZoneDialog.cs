/*
 * Modal WPF dialog for choosing a UTM zone number and a north/south letter, using its own
 * dependency properties as the binding source through DataContext. The zone choices are 1 to 60
 * and the letter choices are N and S, with defaults of zone 1 and S. After ShowDialog returns,
 * callers read UtmZone and UtmNS and check IsCancelled, which is false only when OK closed the
 * window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ControlGradeDesign
{
   public partial class WindowUtmZoneDialog : Window
   {
      public static readonly DependencyProperty UtmNSProperty =
         DependencyProperty.Register("UtmNS", typeof (string), typeof (WindowUtmZoneDialog), new UIPropertyMetadata("S"));
      public static readonly DependencyProperty UtmZoneProperty =
         DependencyProperty.Register("UtmZone", typeof (int), typeof (WindowUtmZoneDialog), new UIPropertyMetadata(1));
      public static readonly DependencyProperty UtmZonesProperty =
         DependencyProperty.Register("UtmZones", typeof (List<int>), typeof (WindowUtmZoneDialog), new UIPropertyMetadata(null));
      public static readonly DependencyProperty UtmNSOptionsProperty =
         DependencyProperty.Register("UtmNSOptions", typeof (List<string>), typeof (WindowUtmZoneDialog), new UIPropertyMetadata(new List<string> {"N", "S"}));

      public WindowUtmZoneDialog()
      {
         InitializeComponent();
         // Stays true unless OK is pressed, so closing the window counts as cancel.
         IsCancelled = true;
         // Range(1, 60) starts at 1 and yields 60 values, so the list runs from 1 through 60.
         UtmZones = Enumerable.Range(1, 60).ToList();
         // Setting the window itself as DataContext lets the markup bind straight to these
         // dependency properties.
         DataContext = this;
      }

      private void buttonOk_Click(object sender, RoutedEventArgs e)
      {
         // Cleared before Close so that the caller sees a confirmed choice.
         IsCancelled = false;
         Close();
      }

      private void buttonCancel_Click(object sender, RoutedEventArgs e)
      {
         Close();
      }

      /// <summary>
      /// The clicked Hyperlink's NavigateUri is passed to Process.Start.
      /// </summary>
      private void utmMap_Click(object sender, RoutedEventArgs e)
      {
         Process.Start(((Hyperlink)sender).NavigateUri.ToString());
      }

      /// <summary>
      /// This is a plain property and raises no change notification, so read it after the dialog
      /// has closed.
      /// </summary>
      public bool IsCancelled { get; set; }

      public string UtmNS
      {
         get { return (string) GetValue(UtmNSProperty); }
         set { SetValue(UtmNSProperty, value); }
      }

      public int UtmZone
      {
         get { return (int) GetValue(UtmZoneProperty); }
         set { SetValue(UtmZoneProperty, value); }
      }

      public List<int> UtmZones
      {
         get { return (List<int>) GetValue(UtmZonesProperty); }
         set { SetValue(UtmZonesProperty, value); }
      }

      public List<string> UtmNSOptions
      {
         get { return (List<string>) GetValue(UtmNSOptionsProperty); }
         set { SetValue(UtmNSOptionsProperty, value); }
      }
   }
}
