// Stand-in for OxyPlot.Wpf (the WPF views of OxyPlot), written for this project.
namespace OxyPlot.Wpf
{
    using System;
    using System.Collections.ObjectModel;
    using System.Windows;
    using OxyPlot.Axes;

    /// <summary>
    /// A plot declared in XAML: its axis and series elements make up an internal PlotModel.
    /// </summary>
    public class Plot : PlotBase
    {
        private readonly PlotModel internalModel = new PlotModel();

        public Plot()
        {
            this.Axes.CollectionChanged += (s, e) => this.Synchronize();
            this.Series.CollectionChanged += (s, e) => this.Synchronize();
            this.AttachModel(this.internalModel);
        }

        public ObservableCollection<Axis> Axes { get; } = new ObservableCollection<Axis>();

        public ObservableCollection<Series> Series { get; } = new ObservableCollection<Series>();

        public override PlotModel ActualModel => this.internalModel;

        private void Synchronize()
        {
            this.internalModel.Axes.Clear();
            foreach (var axis in this.Axes)
            {
                this.internalModel.Axes.Add(axis.InternalAxis);
            }

            this.internalModel.Series.Clear();
            foreach (var series in this.Series)
            {
                this.internalModel.Series.Add(series.InternalSeries);
            }

            this.InvalidatePlot(true);
        }
    }

    /// <summary>An axis element of <see cref="Plot"/>.</summary>
    public abstract class Axis : FrameworkElement
    {
        protected Axis(Axes.Axis internalAxis)
        {
            this.InternalAxis = internalAxis;
        }

        public Axes.Axis InternalAxis { get; }

        /// <summary>
        /// These are plain properties that write straight into the core axis, whereas OxyPlot.Wpf
        /// uses dependency properties for them, so a XAML Binding on Position, Title or
        /// LabelFormatter fails here.
        /// </summary>
        public AxisPosition Position
        {
            get { return this.InternalAxis.Position; }
            set { this.InternalAxis.Position = value; }
        }

        public string Title
        {
            get { return this.InternalAxis.Title; }
            set { this.InternalAxis.Title = value; }
        }

        public Func<double, string> LabelFormatter
        {
            get { return this.InternalAxis.LabelFormatter; }
            set { this.InternalAxis.LabelFormatter = value; }
        }
    }

    /// <summary>A linear axis element of <see cref="Plot"/>.</summary>
    public class LinearAxis : Axis
    {
        public LinearAxis()
            : base(new Axes.LinearAxis())
        {
        }
    }

    /// <summary>A series element of <see cref="Plot"/>.</summary>
    public abstract class Series : FrameworkElement
    {
        protected Series(OxyPlot.Series.Series internalSeries)
        {
            this.InternalSeries = internalSeries;
        }

        public OxyPlot.Series.Series InternalSeries { get; }

        public string TrackerFormatString
        {
            get { return this.InternalSeries.TrackerFormatString; }
            set { this.InternalSeries.TrackerFormatString = value; }
        }
    }

    /// <summary>A line series element of <see cref="Plot"/>.</summary>
    public class LineSeries : Series
    {
        /// <summary>
        /// This line series has no ItemsSource, colour or other settings of OxyPlot.Wpf's
        /// LineSeries, so points reach it only through InternalSeries; TrackerFormatString is
        /// likewise a plain property, not a dependency property.
        /// </summary>
        public LineSeries()
            : base(new OxyPlot.Series.LineSeries())
        {
        }
    }
}
