// Stand-in for the AgGateway ADAPT framework (assembly AgGateway.ADAPT.ApplicationDataModel) written for
// this project: the data model classes the project reads, as plain data, and the plugin interface. Nothing
// here reads data cards; that is done by ADAPT plugins, which AgGateway.ADAPT.PluginManager loads (this
// build has one, the JSON stand-in stubs/AdaptJsonPlugin).
using System;
using System.Collections.Generic;
using AgGateway.ADAPT.ApplicationDataModel.Common;
using AgGateway.ADAPT.ApplicationDataModel.Logistics;

namespace AgGateway.ADAPT.ApplicationDataModel.ADM
{
    public class ApplicationDataModel
    {
        public Catalog Catalog { get; set; } = new Catalog();
        public Documents Documents { get; set; } = new Documents();
    }

    public class Catalog
    {
        public string Description { get; set; }
        public List<Farm> Farms { get; set; } = new List<Farm>();
        public List<Field> Fields { get; set; } = new List<Field>();
        public List<Grower> Growers { get; set; } = new List<Grower>();
    }

    public class Documents
    {
        public IEnumerable<LoggedData.LoggedData> LoggedData { get; set; } = new List<LoggedData.LoggedData>();
    }

    /// <summary>An ADAPT plugin: reads data cards of its format into data models and writes them back.</summary>
    public interface IPlugin
    {
        string Name { get; }
        bool IsDataCardSupported(string dataPath);
        IList<ApplicationDataModel> Import(string dataPath);
        void Export(ApplicationDataModel dataModel, string exportPath);
    }
}

namespace AgGateway.ADAPT.ApplicationDataModel.Common
{
    public class CompoundIdentifier
    {
        public int ReferenceId { get; set; }
    }

    public enum DateContextEnum
    {
        ActualStart,
        ActualEnd
    }

    public enum OperationTypeEnum
    {
        Unknown
    }

    public class TimeScope
    {
        public DateContextEnum DateContext { get; set; }
        public DateTime? TimeStamp1 { get; set; }
    }
}

namespace AgGateway.ADAPT.ApplicationDataModel.Logistics
{
    public class Farm
    {
        public CompoundIdentifier Id { get; set; } = new CompoundIdentifier();
        public string Description { get; set; }
    }

    public class Field
    {
        public CompoundIdentifier Id { get; set; } = new CompoundIdentifier();
        public string Description { get; set; }
    }

    public class Grower
    {
        public CompoundIdentifier Id { get; set; } = new CompoundIdentifier();
        public string Name { get; set; }
    }
}

namespace AgGateway.ADAPT.ApplicationDataModel.LoggedData
{
    public class LoggedData
    {
        public IEnumerable<OperationData> OperationData { get; set; } = new List<OperationData>();
        public int? GrowerId { get; set; }
        public int? FarmId { get; set; }
        public int? FieldId { get; set; }
        public List<TimeScope> TimeScopes { get; set; } = new List<TimeScope>();
    }

    public class OperationData
    {
        public OperationTypeEnum OperationType { get; set; }
        /// <summary>Yields the logged records; null when the operation has none.</summary>
        public Func<IEnumerable<SpatialRecord>> GetSpatialRecords { get; set; }
    }

    public class SpatialRecord
    {
        public Shapes.Shape Geometry { get; set; }
    }
}

namespace AgGateway.ADAPT.ApplicationDataModel.Shapes
{
    public abstract class Shape
    {
    }

    public class Point : Shape
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double? Z { get; set; }
    }
}
