/*
 * Plain data types describing a logged operation: a ThreadParameters bundles a verbose flag, a log
 * stream and equipment dynamics info, and LogMetadata records a log's grower, field, crop,
 * machine, implement and timing context along with its data channels and equipment width.
 * EquipmentWidth derives its total width and dominant units from its sections rather than storing
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JohnDeere.EIC.Models.RCD.Log;

namespace JdEicHelpers
{
    public class ThreadParameters
    {
        public bool Verbose;
        public ILogStream Stream;
        public EquipmentDynamicsInfo Info;
    }

    [Serializable()]
    public class LogMetadata
    {
        public string Grower { get; set; }
        public string Farm { get; set; }
        public string Field { get; set; }
        public int Season { get; set; }
        public string Crop { get; set; }
        public string Variety { get; set; }
        public string Brand { get; set; }
        public string Machine { get; set; }
        public string MachineModel { get; set; }
        public string MachineType { get; set; }
        public string Implement { get; set; }
        public string ImplementModel { get; set; }
        public string ImplementType { get; set; }
        public string Task { get; set; }
        public string OperationType { get; set; }
        public double LoggingInterval { get; set; }
        public TimeSpan UtcOffset { get; set; }
        public string MachineOperator { get; set; }
        public List<DataType> AvailableData { get; set; }
        public EquipmentWidth Width { get; set; }
    }

    [Serializable()]
    public class DataType
    {
        public int SourceId { get; set; }
        public string Id { get; set; }
        public string ShortName { get; set; }
        public string Name { get; set; }
        public string Units { get; set; }
        /// <summary>
        /// Shows the short name, so lists and debug views display the channel abbreviation.
        /// </summary>
        public override string ToString() => ShortName;
    }

    [Serializable()]
    public class EquipmentWidth
    {
        public List<EquipmentWidthSection> Sections { get; set; }

        /// <summary>
        /// Picks the unit used by the most sections; ties keep the one seen first, since
        /// OrderByDescending is stable. Sections in m, ft, m give "m"; null or empty gives "". Not
        /// serialized, only recomputed.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public string Units => Sections == null || Sections.Count == 0 ? "" :
            Sections.GroupBy(s => s.Units).OrderByDescending(g => g.Count())
            .Select(g => g.Key).FirstOrDefault();

        /// <summary>
        /// Sums raw widths without converting units, so 3 and 4.5 give 7.5; null or empty gives 0.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public double Width => Sections == null || Sections.Count == 0 ? 0 : Sections.Sum(s => s.Width);
    }

    [Serializable()]
    public class EquipmentWidthSection
    {
        public double Width { get; set; }
        public double LateralOffset { get; set; }
        public double InlineOffset { get; set; }
        public string Units { get; set; }
    }
}
