// Stand-in for SharpKml.Engine (SharpKml.Core) written for this project: KmlFile (load, create, save),
// KmzFile (the KML inside a KMZ zip archive), Flatten, and the style resolver the project uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using SharpKml.Base;
using SharpKml.Dom;

namespace SharpKml.Engine
{
    public sealed class KmlFile
    {
        private KmlFile(Element root)
        {
            Root = root;
        }

        public Element Root { get; }

        public static KmlFile Create(Element root, bool duplicates) => new KmlFile(root);

        public static KmlFile Load(Stream input)
        {
            var parser = new Parser();
            parser.Parse(input);
            return new KmlFile(parser.Root);
        }

        public static KmlFile Load(TextReader reader)
        {
            var parser = new Parser();
            parser.Parse(reader);
            return new KmlFile(parser.Root);
        }

        public void Save(Stream stream)
        {
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false), CloseOutput = false }))
                KmlXml.Document(Root).Save(writer);
        }

        /// <summary>The style or style map with the given id, or null.</summary>
        internal StyleSelector FindStyle(string id)
            => Root?.Flatten().OfType<StyleSelector>().FirstOrDefault(s => s.Id == id);
    }

    /// <summary>A KMZ archive, read into memory when opened.</summary>
    public sealed class KmzFile : IDisposable
    {
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        private readonly List<string> _order = new List<string>();

        private KmzFile()
        {
        }

        public static KmzFile Open(Stream stream)
        {
            var kmz = new KmzFile();
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, true))
            {
                foreach (var entry in archive.Entries)
                {
                    using (var data = entry.Open())
                    using (var copy = new MemoryStream())
                    {
                        data.CopyTo(copy);
                        kmz._files[entry.FullName] = copy.ToArray();
                        kmz._order.Add(entry.FullName);
                    }
                }
            }
            return kmz;
        }

        /// <summary>The text of the archive's main KML file (the first .kml entry), or null.</summary>
        public string ReadKml()
        {
            var name = _order.FirstOrDefault(n => n.EndsWith(".kml", StringComparison.OrdinalIgnoreCase));
            if (name == null)
                return null;
            using (var reader = new StreamReader(new MemoryStream(_files[name]), Encoding.UTF8, true))
                return reader.ReadToEnd();
        }

        public KmlFile GetDefaultKmlFile()
        {
            var kml = ReadKml();
            if (kml == null)
                return null;
            using (var reader = new StringReader(kml))
                return KmlFile.Load(reader);
        }

        public void Dispose()
        {
        }
    }

    public static class ElementExtensions
    {
        /// <summary>The element and all the elements below it, parents before their children.</summary>
        public static IEnumerable<Element> Flatten(this Element element)
        {
            yield return element;
            foreach (var child in element.Children)
                foreach (var item in child.Flatten())
                    yield return item;
        }
    }

    public static class StyleResolver
    {
        /// <summary>
        /// The style that applies to the feature in the given state: the shared style its styleUrl names
        /// (through a style map for that state), overridden by the feature's own inline styles.
        /// </summary>
        public static Style CreateResolvedStyle(Feature feature, KmlFile file, StyleState state)
        {
            var resolved = new Style();
            Merge(resolved, Resolve(feature.StyleUrl, file, state, 0));
            foreach (var selector in feature.Styles)
                Merge(resolved, selector is Style style ? style : ResolveMap(selector as StyleMapCollection, file, state, 0));
            return resolved;
        }

        private static Style Resolve(Uri styleUrl, KmlFile file, StyleState state, int depth)
        {
            if (styleUrl == null || file == null || depth > 8)
                return null;
            var text = styleUrl.OriginalString;
            var hash = text.IndexOf('#');
            if (hash < 0)
                return null;
            var selector = file.FindStyle(text.Substring(hash + 1));
            return selector as Style ?? ResolveMap(selector as StyleMapCollection, file, state, depth + 1);
        }

        private static Style ResolveMap(StyleMapCollection map, KmlFile file, StyleState state, int depth)
        {
            var pair = map?.FirstOrDefault(p => (p.State ?? StyleState.Normal) == state);
            if (pair == null)
                return null;
            return pair.Selector as Style ?? Resolve(pair.StyleUrl, file, state, depth);
        }

        private static void Merge(Style target, Style source)
        {
            if (source == null)
                return;
            // Copies, so that changes to the resolved style leave the document as it is.
            target.Icon = Copy(source.Icon, new IconStyle()) ?? target.Icon;
            target.Label = Copy(source.Label, new LabelStyle()) ?? target.Label;
            target.Line = Copy(source.Line, new LineStyle()) ?? target.Line;
            target.Polygon = Copy(source.Polygon, new PolygonStyle()) ?? target.Polygon;
            target.Balloon = Copy(source.Balloon, new BalloonStyle()) ?? target.Balloon;
        }

        private static T Copy<T>(T source, T empty) where T : Element
            => source == null ? null : KmlXml.Load(empty, KmlXml.ToXml(source));
    }
}
