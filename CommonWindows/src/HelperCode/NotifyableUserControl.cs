using CommonLib.HelperCode;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace CommonWindows.HelperCode;

/// <summary>
/// A user control (usually in its own xaml) which has the standard - but abstract - implementation of INotifyPropertyChanged. I.e., for custom controls, this would not be as useful because it does not have "onto itself" like that. It would likely be half useful for a "combined" custom control made out of a userControl. Even then you need to link up the events somehow! Whether you move this to commonlib does not matter after that.
/// </summary>
public class NotifyableUserControl : UserControl, INotifyPropertyChangingWithExtensionMethods, INotifyPropertyChanged, CommonLib.HelperCode.INotifyPropertyChanging
{

    /// <summary>
    /// Set this property in sub-classes (with its private counterpart e.g. "_property"
    /// and the public counterpart "property")
    /// and put
    /// setValue(ref _property, property);
    /// to invoke and subscribe to the basic shared NotifyPropertyChanged.
    /// It will attempt to invoke a <see cref="PropertyChangedEventHandler" />
    /// </summary>
    /// <typeparam name="TProp">The variable is generic, units and type will be
    /// determined by the user. This allows you to create properties on casettes
    /// or vectors, where floats might not apply in the same way.</typeparam>
    /// <param name="propName">The name of the calling variable. You can put nothing in the call
    /// because the compiler will figure it all out by itself, if your variables are written
    /// the standard way.</param>
    protected bool setValue<TProp>(ref TProp currentValue, TProp newValue,
        [CallerMemberName] string? propName = null, params string[] dependents)
        => this.setValue(ref currentValue, newValue, PropertyChanging, PropertyChanged, propName, dependents);

    /// <summary>
    /// Like the above, but lets you custom-set the boolean comparison from your own
    /// sensitivity to change.
    /// </summary>
    /// <typeparam name="TProp"></typeparam>
    /// <param name="equal"></param>
    /// <param name="currentValue"></param>
    /// <param name="newValue"></param>
    /// <param name="propName"></param>
    protected bool setValue<TProp>(Func<bool> equal, ref TProp currentValue, TProp newValue, [CallerMemberName] string? propName = null, params string[] dependents)
        => this.setValue(equal, ref currentValue, newValue, PropertyChanging, PropertyChanged, propName, dependents);



    /// <summary>
    /// Raised after a change, through the shared setValue extension.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// This is the library's own changing event, raised before the value is written.
    /// </summary>
    public event CommonLib.HelperCode.PropertyChangingEventHandler? PropertyChanging;

    /// <summary>
    /// Whether property change notifications are currently suppressed.
    /// </summary>
    [JsonIgnore, XmlIgnore]
    bool INotifyPropertyChangingWithExtensionMethods.IsPropertyChangesSuppressed { get; set; } = false;

    protected void onPropertyChanged([CallerMemberName] string? propName = null, params string[] dependents)
        => this.onPropertyChanged(PropertyChanged, propName, dependents);
}
