/*
 * Declares a WPF window type whose constructor runs no code.
 */
using System.Windows;

namespace ControlGradeDesign
{
   public partial class SelectProjectTypeWindow : Window
    {
       public SelectProjectTypeWindow()
       {
          
       }
   }
}
