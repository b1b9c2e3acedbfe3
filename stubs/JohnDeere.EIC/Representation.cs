// Stand-in for the in-cab display data SDK (JohnDeere.EIC, JohnDeere.RepresentationSystem and
// JohnDeere.UnitSystem) written for this project: units and representations as plain data. Units are
// looked up by code; representations and their enumeration members are made on first use from the
// codes the callers pass, since the SDK's own tables are not available. No unit conversion is done.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JohnDeere.UnitSystem;

namespace JohnDeere.UnitSystem
{
    public class UnitOfMeasure
    {
        readonly string _domainId;

        internal UnitOfMeasure(string domainId)
        {
            _domainId = domainId;
        }

        public override string ToString() => _domainId;
    }

    public class UnitSystemManager
    {
        UnitSystemManager()
        {
        }

        public static UnitSystemManager Instance { get; } = new UnitSystemManager();

        /// <summary>The units the project uses, by code; an unknown code throws KeyNotFoundException.</summary>
        public IReadOnlyDictionary<string, UnitOfMeasure> UnitOfMeasures { get; } =
            new[] { "arcdeg", "cm", "m", "in", "ft", "ac", "yd3", "prcnt" }.ToDictionary(code => code, code => new UnitOfMeasure(code));
    }
}

namespace JohnDeere.RepresentationSystem
{
    public class BaseNumber
    {
        internal readonly double Value;
        internal readonly UnitOfMeasure UnitOfMeasure;

        public BaseNumber(double value, UnitOfMeasure uom)
        {
            Value = value;
            UnitOfMeasure = uom;
        }
    }

    public class VariableNumber
    {
        readonly string _representation;
        readonly BaseNumber _number;

        public VariableNumber(int representationTag, BaseNumber number)
            : this(representationTag.ToString(CultureInfo.InvariantCulture), number)
        {
        }

        public VariableNumber(string representation, BaseNumber number)
        {
            _representation = representation;
            _number = number;
        }

        public double SourceValue => _number.Value;
        /// <summary>The value in the representation's unit; this stand-in keeps the source unit.</summary>
        public double TargetValue => _number.Value;
        public UnitOfMeasure SourceUnitOfMeasure => _number.UnitOfMeasure;
        public string SourceUnitLabel => _number.UnitOfMeasure?.ToString();

        public double GetValue(UnitOfMeasure uom)
        {
            if (uom?.ToString() == SourceUnitLabel)
                return SourceValue;
            throw new NotSupportedException($"This SDK stand-in does not convert {SourceUnitLabel} to {uom}.");
        }
    }

    public abstract class Representation
    {
        internal string Code;
    }

    public class VariableRepresentation : Representation
    {
    }

    public class DefinedRepresentation : Representation
    {
        public EnumerationMemberCollection EnumerationMembers { get; } = new EnumerationMemberCollection();
    }

    public class EnumerationMember
    {
        public string Name { get; internal set; }
    }

    public class EnumerationMemberCollection
    {
        readonly Dictionary<string, EnumerationMember> _members = new Dictionary<string, EnumerationMember>();

        public EnumerationMember this[string code]
        {
            get
            {
                if (!_members.TryGetValue(code, out var member))
                    _members.Add(code, member = new EnumerationMember { Name = code });
                return member;
            }
        }

        public EnumerationMember this[int code] => this[code.ToString(CultureInfo.InvariantCulture)];
    }

    public class RepresentationManager
    {
        RepresentationManager()
        {
        }

        public static RepresentationManager Instance { get; } = new RepresentationManager();

        public RepresentationCollection Representations { get; } = new RepresentationCollection();
    }

    public class RepresentationCollection
    {
        readonly Dictionary<string, DefinedRepresentation> _representations = new Dictionary<string, DefinedRepresentation>();

        public Representation this[string code]
        {
            get
            {
                lock (_representations)
                {
                    if (!_representations.TryGetValue(code, out var representation))
                        _representations.Add(code, representation = new DefinedRepresentation { Code = code });
                    return representation;
                }
            }
        }

        public Representation this[int tag] => this[tag.ToString(CultureInfo.InvariantCulture)];
    }

    public class DefinedTypeValue
    {
        public DefinedTypeValue(DefinedRepresentation representation, EnumerationMember member)
        {
            Representation = representation;
            EnumerationMember = member;
        }

        internal DefinedRepresentation Representation { get; }
        public EnumerationMember EnumerationMember { get; }

        /// <summary>The member's code, which the callers store and pass back when they write again.</summary>
        public override string ToString() => EnumerationMember?.Name;
    }

    public class DefinedTypeColumn
    {
        readonly string _columnId;

        public DefinedTypeColumn(string columnId, string repDomainId)
        {
            _columnId = columnId;
            DefinedRepresentation = (DefinedRepresentation)RepresentationManager.Instance.Representations[repDomainId];
        }

        public DefinedRepresentation DefinedRepresentation { get; }
    }

    public class VariableRepresentationColumn
    {
        readonly string _columnId;

        public VariableRepresentationColumn(string columnId, string uom, string repDomainId)
        {
            _columnId = columnId;
            SourceUnitOfMeasure = UnitSystemManager.Instance.UnitOfMeasures[uom];
            VariableRepresentation = new VariableRepresentation { Code = repDomainId };
        }

        public VariableRepresentation VariableRepresentation { get; }
        public UnitOfMeasure SourceUnitOfMeasure { get; }
    }
}
