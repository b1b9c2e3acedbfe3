/*
 * A WPF Window base class that implements change notification by handing its own PropertyChanging
 * and PropertyChanged events to the shared extension methods; subclasses call setValue or
 * onPropertyChanged from their property setters.
 */
using CommonLib.HelperCode;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace CommonWindows.HelperCode;

/// <summary>
/// A window superclass which has the standard - but abstract - implementation of INotifyPropertyChanged 
/// </summary>
public class NotifyableWindow : Window, INotifyPropertyChangingWithExtensionMethods, INotifyPropertyChanged, CommonLib.HelperCode.INotifyPropertyChanging
{
    protected bool setValue<TProp>(ref TProp currentValue, TProp newValue,
        [CallerMemberName] string? propName = null, params string[] dependents)
        => this.setValue(ref currentValue, newValue, PropertyChanging, PropertyChanged, propName, dependents);

    /// <summary>
    /// Variant taking an equality delegate in place of the default comparison, for properties that
    /// need their own sense of change.
    /// </summary>
    protected bool setValue<TProp>(Func<bool> equal, ref TProp currentValue, TProp newValue, [CallerMemberName] string? propName = null, params string[] dependents)
        => this.setValue(equal, ref currentValue, newValue, PropertyChanging, PropertyChanged, propName, dependents);


    public event PropertyChangedEventHandler? PropertyChanged;
    
    public event CommonLib.HelperCode.PropertyChangingEventHandler? PropertyChanging;

    /// <summary>
    /// Reachable only through the interface because it is explicitly implemented; excluded from
    /// JSON and XML serialization.
    /// </summary>
    [JsonIgnore, XmlIgnore]
    bool INotifyPropertyChangingWithExtensionMethods.IsPropertyChangesSuppressed { get; set; } = false;

    protected void onPropertyChanged([CallerMemberName] string? propName = null, params string[] dependents)
        => this.onPropertyChanged(PropertyChanged, propName, dependents);
}
