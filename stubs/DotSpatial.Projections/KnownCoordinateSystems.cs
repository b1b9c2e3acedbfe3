// Stand-in for DotSpatial.Projections.KnownCoordinateSystems (DotSpatial) written for this project: only
// the categories the project names, Geographic "World" (WGS 1984) and Projected "UtmWgs1984" (zones 1-60 N/S).
using System;
using System.Collections.Generic;
using System.Linq;

namespace DotSpatial.Projections
{
    public static class KnownCoordinateSystems
    {
        public static readonly GeographicSystems Geographic = new GeographicSystems();
        public static readonly ProjectedSystems Projected = new ProjectedSystems();
    }

    /// <summary>A named group of coordinate systems, each found by its name.</summary>
    public class CoordinateSystemCategory
    {
        private readonly Dictionary<string, Func<ProjectionInfo>> _systems = new Dictionary<string, Func<ProjectionInfo>>();

        internal void Add(string name, Func<ProjectionInfo> create) => _systems.Add(name, create);

        public string[] Names => _systems.Keys.ToArray();

        public ProjectionInfo GetProjection(string name)
        {
            return _systems.TryGetValue(name, out var create) ? create() : null;
        }
    }

    public class World : CoordinateSystemCategory
    {
        public readonly ProjectionInfo WGS1984;

        public World()
        {
            WGS1984 = CreateWgs1984();
            Add(nameof(WGS1984), () => WGS1984);
        }

        private static ProjectionInfo CreateWgs1984()
        {
            var info = ProjectionInfo.FromEpsgCode(4326);
            info.GeographicInfo.Name = "GCS_WGS_1984";
            info.GeographicInfo.Datum.Name = "D_WGS_1984";
            return info;
        }
    }

    public class UtmWgs1984 : CoordinateSystemCategory
    {
        public UtmWgs1984()
        {
            foreach (var south in new[] { false, true })
            {
                for (int z = 1; z <= 60; z++)
                {
                    var zone = z;
                    var ns = south ? "S" : "N";
                    var projection = new Lazy<ProjectionInfo>(() =>
                    {
                        var info = ProjectionInfo.FromEpsgCode((south ? 32700 : 32600) + zone);
                        info.Name = "WGS_1984_UTM_Zone_" + zone + ns;
                        info.GeographicInfo.Name = "GCS_WGS_1984";
                        info.GeographicInfo.Datum.Name = "D_WGS_1984";
                        return info;
                    });
                    // A zone is reached here only through GetProjection, as in
                    // "WGS1984UTMZone33N". DotSpatial's UtmWgs1984 also exposes each zone as a
                    // public field of that name.
                    Add("WGS1984UTMZone" + zone + ns, () => projection.Value);
                }
            }
        }
    }

    public abstract class SystemCategories
    {
        private readonly Dictionary<string, CoordinateSystemCategory> _categories = new Dictionary<string, CoordinateSystemCategory>();

        protected T Add<T>(T category) where T : CoordinateSystemCategory
        {
            _categories.Add(typeof(T).Name, category);
            return category;
        }

        public string[] Names => _categories.Keys.ToArray();

        public CoordinateSystemCategory GetCategory(string name)
        {
            return _categories.TryGetValue(name, out var category) ? category : null;
        }
    }

    public class GeographicSystems : SystemCategories
    {
        public readonly World World;

        public GeographicSystems()
        {
            World = Add(new World());
        }
    }

    public class ProjectedSystems : SystemCategories
    {
        public readonly UtmWgs1984 UtmWgs1984;

        public ProjectedSystems()
        {
            UtmWgs1984 = Add(new UtmWgs1984());
        }
    }
}
