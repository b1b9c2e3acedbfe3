/*
 * Holds per-zone data for WPF binding: a zone id, values and zone numbers for two layers, an area,
 * colours, and collections of key/double Pair entries. Several properties are dependency
 * properties. Their getters for Name, NewColor, Key and Value read through Dispatcher.Invoke at
 * Background priority and return the registered default if any exception occurs. Each
 * CollectionChanged handler writes the whole collection to the console. There is also a
 * serializable key/value struct and a bindable generic key/value pair.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// A zone with double-valued layers. Its description strings show the zone number, followed by
    /// the formatted value when that value is finite.
    /// </summary>
    public class ZoneInfo : DependencyObject
    {
        public ZoneInfo()
        {
            Rates = new ObservableCollection<Pair>();
            Rates.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(rates_CollectionChanged);
        }

        /// <summary>
        /// Any add, remove or replace prints every entry again, not just the changed one. Each Key
        /// and Value read goes through the Pair dispatcher getters.
        /// </summary>
        void rates_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            foreach (var item in Rates)
            {
                Console.WriteLine("+++Rates - " + item.Key + ": " + item.Value.ToString());
            }
        }

        public int Id { get; set; }

        public double Value { get; set; }

        public double Layer1Value { get; set; }
        public double Layer2Value { get; set; }

        /// <summary>
        /// Caches the formatted text on first read: 3.14159 becomes "3.14". Later changes to
        /// Layer1Value do not refresh it. Setting it to null makes the next read format the current
        /// value again.
        /// </summary>
        string _layer1DisplayValue;
        public string Layer1DisplayValue
        {
            get
            {
                if (_layer1DisplayValue == null)
                {
                    _layer1DisplayValue = Layer1Value.ToString("F2");
                }
                return _layer1DisplayValue;
            }
            set
            {
                _layer1DisplayValue = value;
            }
        }

        string _layer2DisplayValue;
        public string Layer2DisplayValue
        {
            get
            {
                if (_layer2DisplayValue == null)
                {
                    _layer2DisplayValue = Layer2Value.ToString("F2");
                }
                return _layer2DisplayValue;
            }
            set
            {
                _layer2DisplayValue = value;
            }
        }

        public int Layer1Zone { get; set; }
        public int Layer2Zone { get; set; }
        /// <summary>
        /// Produces "3 (2.50)" for zone 3 with a value of 2.5. When the value is NaN or infinite,
        /// only "3" is produced.
        /// </summary>
        public string Layer1Description
        {
            get
            {
                if (!double.IsInfinity(Layer1Value) && !double.IsNaN(Layer1Value))
                {
                    return Layer1Zone.ToString() + " (" + Layer1DisplayValue + ")";
                }
                else
                {
                    return Layer1Zone.ToString();
                }
            }
        }
        public string Layer2Description
        {
            get
            {
                if (!double.IsInfinity(Layer2Value) && !double.IsNaN(Layer2Value))
                {
                    return Layer2Zone.ToString() + " (" + Layer2DisplayValue + ")";
                }
                else
                {
                    return Layer2Zone.ToString();
                }
            }
        }

        public double Area { get; set; }


        public ObservableCollection<Pair> Rates { get; set; }

        public Color OriginalColor { get; set; }

        /// <summary>
        /// Registered with the default "unnamed", which the getter below also returns when the
        /// dispatcher read fails.
        /// </summary>
        public static readonly DependencyProperty NameProperty = DependencyProperty.Register("Name", typeof(string), typeof(ZoneInfo), new UIPropertyMetadata("unnamed"));

        public string Name
        {
            get
            {
                try
                {
                    // The read is marshalled onto the object's dispatcher thread, and the caller
                    // blocks until it completes. The lambda ignores the NameProperty argument
                    // passed to it.
                    return this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new System.Windows.Threading.DispatcherOperationCallback((obj) => (string)this.GetValue(NameProperty)), NameProperty).ToString();
                }
                catch
                {
                    // Any exception from the dispatcher call is swallowed, so a failed read looks
                    // like an unnamed zone.
                    return NameProperty.DefaultMetadata.DefaultValue.ToString();
                }
            }
            set
            {
                SetValue(NameProperty, value);
            }
        }

        public static readonly DependencyProperty NewColorProperty = DependencyProperty.Register("NewColor", typeof(Color), typeof(ZoneInfo), new UIPropertyMetadata(Colors.White));

        public Color NewColor
        {
            get
            {
                try
                {
                    return (Color)this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new System.Windows.Threading.DispatcherOperationCallback((obj) => (Color)this.GetValue(NewColorProperty)), NewColorProperty);
                }
                catch
                {
                    return (Color)NewColorProperty.DefaultMetadata.DefaultValue;
                }
            }
            set
            {
                SetValue(NewColorProperty, value);
            }
        }

    }
    /// <summary>
    /// A generic variant in which the layer values are of type T. Because T cannot be checked for
    /// NaN or infinity, the descriptions contain only the zone number. It has no Name property.
    /// </summary>
    public class ZoneInfo<T> : DependencyObject
    {
        public ZoneInfo()
        {
            Rates = new ObservableCollection<Pair>();
            Rates.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(rates_CollectionChanged);
        }
        void rates_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            foreach (var item in Rates)
            {
                Console.WriteLine("+++Rates - " + item.Key + ": " + item.Value.ToString());
            }
        }

        public int Id { get; set; }

        public T Value { get; set; }

        public T Layer1Value { get; set; }
        public T Layer2Value { get; set; }


        public int Layer1Zone { get; set; }
        public int Layer2Zone { get; set; }
        public string Layer1Description
        {
            get
            {
                return Layer1Zone.ToString();
            }
        }
        public string Layer2Description
        {
            get
            {
                return Layer2Zone.ToString();
            }
        }

        public double Area { get; set; }

        public ObservableCollection<Pair> Rates { get; set; }

        public Color OriginalColor { get; set; }

        /// <summary>
        /// Static fields are separate for each constructed ZoneInfo&lt;T&gt;, so each closed type
        /// registers its own NewColor with itself as owner.
        /// </summary>
        public static readonly DependencyProperty NewColorProperty = DependencyProperty.Register("NewColor", typeof(Color), typeof(ZoneInfo<T>), new UIPropertyMetadata(Colors.White));

        public Color NewColor
        {
            get
            {
                try
                {
                    return (Color)this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new System.Windows.Threading.DispatcherOperationCallback((obj) => (Color)this.GetValue(NewColorProperty)), NewColorProperty);
                }
                catch
                {
                    return (Color)NewColorProperty.DefaultMetadata.DefaultValue;
                }
            }
            set
            {
                SetValue(NewColorProperty, value);
            }
        }

    }

    /// <summary>
    /// Zone data for soil-test sampling. It has separate collections for sample values, rates,
    /// costs and credit, plus the integer pixel coordinates in the zone.
    /// </summary>
    public class SoilTestZoneInfo : DependencyObject
    {
        public SoilTestZoneInfo()
        {
            SampleValues = new ObservableCollection<Pair>();
            SampleValues.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(sampleValues_CollectionChanged);
            Rates = new ObservableCollection<Pair>();
            Costs = new ObservableCollection<Pair>();
            Credit = new ObservableCollection<Pair>();
            // Only SampleValues and Rates get console-logging handlers. Changes to Costs and
            // Credit are not reported.
            Rates.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(rates_CollectionChanged);
            Pixels = new List<Point<int>>();

            SampleCount = 0;

        }

        public int Id { get; set; }

        public double Value { get; set; }
        public double YieldGoal { get; set; }
        public double Layer1Value { get; set; }
        public double Layer2Value { get; set; }
        public int Layer1Zone { get; set; }
        public int Layer2Zone { get; set; }
        public string Layer1Description
        {
            get
            {
                // Formats the value on every read, with no cached display string as ZoneInfo has.
                if (!double.IsInfinity(Layer1Value) && !double.IsNaN(Layer1Value))
                {
                    return Layer1Zone.ToString() + " (" + Layer1Value.ToString("F2") + ")";
                }
                else
                {
                    return Layer1Zone.ToString();
                }
            }
        }
        public string Layer2Description
        {
            get
            {
                if (!double.IsInfinity(Layer2Value) && !double.IsNaN(Layer2Value))
                {
                    return Layer2Zone.ToString() + " (" + Layer2Value.ToString("F2") + ")";
                }
                else
                {
                    return Layer2Zone.ToString();
                }
            }
        }
        public double Area { get; set; }
        public ObservableCollection<Pair> SampleValues { get; set; }
        public ObservableCollection<Pair> Rates { get; set; }
        public ObservableCollection<Pair> Costs { get; set; }
        public ObservableCollection<Pair> Credit { get; set; }

        public int SampleCount { get; set; }

        /// <summary>
        /// Defaults to green. Unlike the other colour getters, ZoneColor reads with GetValue
        /// directly, without going through the dispatcher, so it must be read on the object's own
        /// thread.
        /// </summary>
        public static readonly DependencyProperty ZoneColorProperty = DependencyProperty.Register("ZoneColor", typeof(Color), typeof(SoilTestZoneInfo), new UIPropertyMetadata(Colors.Green));
        public Color ZoneColor
        {
            get { return (Color)GetValue(ZoneColorProperty); }
            set { SetValue(ZoneColorProperty, value); }
        }
        public List<Point<int>> Pixels { get; set; }

        void sampleValues_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            foreach (var item in SampleValues)
            {
                Console.WriteLine("+++SampleValues - " + item.Key + ": " + item.Value.ToString());
            }
        }
        void rates_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            foreach (var item in Rates)
            {
                Console.WriteLine("+++Rates - " + item.Key + ": " + item.Value.ToString());
            }
        }
    }

    /// <summary>
    /// A bindable string key and double value. The constructor sets both through SetValue on the
    /// creating thread.
    /// </summary>
    public class Pair : DependencyObject
    {
        public Pair(string key, double value)
        {
            Key = key;
            Value = value;
        }

        /// <summary>
        /// Defaults to an empty key. The getter below falls back to this default if the dispatcher
        /// read throws.
        /// </summary>
        public static readonly DependencyProperty KeyProperty = DependencyProperty.Register("Key", typeof(string), typeof(Pair), new UIPropertyMetadata(string.Empty));

        public string Key
        {
            get
            {
                try
                {
                    return (string)this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new System.Windows.Threading.DispatcherOperationCallback((obj) => (string)this.GetValue(KeyProperty)), KeyProperty);
                }
                catch
                {
                    return (string)KeyProperty.DefaultMetadata.DefaultValue;
                }
            }
            set
            {
                SetValue(KeyProperty, value);
            }
        }

        /// <summary>
        /// The default is 0.0, boxed as a double so that the registration type matches
        /// typeof(double).
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double), typeof(Pair), new UIPropertyMetadata((double)0));
        public double Value
        {
            get
            {
                try
                {
                    return (double)this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new System.Windows.Threading.DispatcherOperationCallback((obj) => (double)this.GetValue(ValueProperty)), ValueProperty);
                }
                catch
                {
                    return (double)ValueProperty.DefaultMetadata.DefaultValue;
                }
            }
            set
            {
                SetValue(ValueProperty, value);
            }
        }


    }

    /// <summary>
    /// Both properties can be set, unlike those of KeyValuePair&lt;K, V&gt;, so the pair can be
    /// filled in member by member, for example during deserialization.
    /// </summary>
    [Serializable()]
    public struct SerializableKeyValuePair<K, V>
    {
        public K Key { get; set; }
        public V Value { get; set; }
    }

    /// <summary>
    /// A generic key/value pair whose members are dependency properties, so bindings see changes to
    /// either one. Each constructed type registers its own Key and Value properties.
    /// </summary>
    [Serializable()]
    public class ObservableKeyValuePair<K, V> : DependencyObject
    {
        /// <summary>
        /// The registered defaults are the default values of K and V.
        /// </summary>
        public static readonly DependencyProperty KeyProperty = DependencyProperty.Register("Key", typeof(K), typeof(ObservableKeyValuePair<K, V>), new UIPropertyMetadata(default(K)));
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(V), typeof(ObservableKeyValuePair<K, V>), new UIPropertyMetadata(default(V)));

        /// <summary>
        /// Reads and writes go straight to GetValue and SetValue, with no dispatcher marshalling,
        /// so they must happen on the thread that owns the object.
        /// </summary>
        public K Key
        {
            get { return (K)GetValue(KeyProperty); }
            set { SetValue(KeyProperty, value); }
        }

        public V Value
        {
            get { return (V)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }
    }
}
