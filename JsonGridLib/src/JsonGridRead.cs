/*
 * Builds a raster store from a JSON grid document. Parse deserializes the text, then fills the
 * caller's store type in a fixed order: name and data type, envelope and SRID from the footprint,
 * the cell grid (through a mask or from a full value array), SetGrid, and last the colour table.
 * Cells are laid out row by row with columns inner, the same order JsonGridWrite produces. Only
 * value layers with a named CRS are read; index layers and linked CRS throw
 * NotImplementedException.
 */
using CommonLib.HelperCode;
using GeoJsonLib;
using JsonGridLib.Structures;
using MapLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace JsonGridLib;
public class JsonGridRead
{
    public static T Read<T>(string filename) where T : RasterStore, new()
    {
        return Parse<T>(System.IO.File.ReadAllText(filename));
    }

    /// <summary>
    /// The JsonGrid type carries a JsonConverter attribute, so deserializing runs
    /// JsonGridConverter.ReadJson, which picks the concrete layer, palette and CRS classes tested
    /// below.
    /// </summary>
    public static T Parse<T>(string jsonString) where T : RasterStore, new()
    {
        var jsonGrid = JsonConvert.DeserializeObject<JsonGrid>(jsonString);

        var store = new T();

        var layerInfo = jsonGrid.Layer as JsonGridValueLayer;
        if (layerInfo == null) { throw new NotImplementedException(); }

        var rows = layerInfo.Footprint.RowCount;
        var cols = layerInfo.Footprint.ColumnCount;
        // The store's own null value marks empty cells, not the file's NullValue, so the file's
        // marker never reaches the grid.
        var noDataValue = store.NullValue;

        store.RasterName = layerInfo.Name;
        store.RasterDataType = getRasterDataType(layerInfo.DataType);

        // The file's single CellSize sets both width and height, so 5 columns and 4 rows of
        // 10-unit cells give a 50 by 40 envelope starting at the origin.
        store.Envelope = new Rect(layerInfo.Footprint.Origin[0],
                                  layerInfo.Footprint.Origin[1],
                                  layerInfo.Footprint.CellSize * cols,
                                  layerInfo.Footprint.CellSize * rows);

        if (layerInfo.Footprint.CRS is NamedCoordinateReferenceSystem)
        {
            // The prefix is stripped before the integer parse, so "EPSG:4326" becomes 4326; any
            // other text left over makes the conversion throw. A CRS of neither known type leaves
            // SRID unchanged.
            store.SRID = Convert.ToInt32((layerInfo.Footprint.CRS as NamedCoordinateReferenceSystem).properties.name.Replace("EPSG:", ""));
        }
        else if (layerInfo.Footprint.CRS is LinkedCoordinateReferenceSystem)
        {
            throw new NotImplementedException();
        }

        var grid = GridHelpers.InitializeGridWithValue(cols, rows, noDataValue);

        // Units apply to both paths, and a missing Units value means no conversion; feet
        // become meters by 0.3048, so 10 ft is stored as 3.048.
        var unitsFactor = layerInfo.Units?.ToLowerInvariant() == "ft" || layerInfo.Units?.ToLowerInvariant() == "feet" ? Units.FEET_TO_METERS_MULTIPLIER : 1.0;

        // With a mask, Values holds only the non-null cells, in mask order, so two counters are
        // kept: one per cell and one per stored value.
        if (layerInfo.Mask != null)
        {
            if (layerInfo.Mask.Length != cols * rows)
            {
                throw new Exception("Could not read file. The mask grid was not sized correctly!");
            }

            var maskIndex = 0;
            var valueIndex = 0;
            for (var r = 0; r < rows; r++)
            {
                for (var c = 0; c < cols; c++)
                {
                    // Only '0' means empty; any other character takes the next value. With 2
                    // columns and mask "0110", cell (0,0) is null, (1,0) gets Values[0], (0,1)
                    // gets Values[1] and (1,1) is null.
                    if (layerInfo.Mask[maskIndex] == '0')
                    {
                        grid[c, r] = noDataValue;
                    }
                    else
                    {
                        grid[c, r] = unitsFactor * layerInfo.Values[valueIndex];
                        valueIndex++;
                    }
                    maskIndex++;
                }
            }
        }
        else
        {
            if (layerInfo.Values.Length != cols * rows)
            {
                throw new Exception("Could not read file. The data grid was not sized correctly!");
            }

            var valueIndex = 0;
            for (var r = 0; r < rows; r++)
            {
                for (var c = 0; c < cols; c++)
                {
                    // Without a mask every cell has an entry, and either NaN or the layer's
                    // NullValue marks it empty.
                    if (double.IsNaN(layerInfo.Values[valueIndex]) || layerInfo.Values[valueIndex] == layerInfo.NullValue)
                    {
                        grid[c, r] = noDataValue;
                    }
                    else
                    {
                        grid[c, r] = unitsFactor * layerInfo.Values[valueIndex];
                    }
                    valueIndex++;
                }
            }
        }

        // The grid is handed over only once it is complete.
        store.SetGrid(grid);

        if (layerInfo.Colors != null)
        {
            if (layerInfo.Colors is ContinuousColorPalette)
            {
                var colors = layerInfo.Colors as ContinuousColorPalette;
                // Each entry is read as hex pairs for red, green and blue from its first six
                // characters; anything after them is ignored.
                if (colors.colors.Length != 256)
                {
                    throw new Exception("A continuous color palette must hold 256 colors. Yours only has " + colors.colors.Length);
                }
                var red = colors.colors.Select(c => int.Parse(c.Substring(0, 2), NumberStyles.HexNumber)).ToArray();
                var green = colors.colors.Select(c => int.Parse(c.Substring(2, 2), NumberStyles.HexNumber)).ToArray();
                var blue = colors.colors.Select(c => int.Parse(c.Substring(4, 2), NumberStyles.HexNumber)).ToArray();
                store.ContinuousColorTable = new ContinuousColorTables(red, green, blue);
            }
            else if (layerInfo.Colors is DiscreteColorPalette)
            {
                var discrete = layerInfo.Colors as DiscreteColorPalette;
                var dTable = new List<DiscreteColorTableEntry>(discrete.colors.Length);
                for (var i = 0; i < discrete.colors.Length; i++)
                {
                    // The range type name is matched case-insensitively; a name outside RangeType
                    // throws from Enum.Parse.
                    var rangeType = (RangeType)Enum.Parse(typeof(RangeType), discrete.colors[i].range.type, true);

                    //get the min (included) and the max (not-included default) values
                    var min = discrete.colors[i].range.min;
                    var max = discrete.colors[i].range.max;


                    // Included pulls the maximum down by double.Epsilon, Excluded pushes the
                    // minimum up, ExcludedIncluded does both, and IncludedExcluded keeps both
                    // bounds.
                    switch (rangeType)
                    {
                        case RangeType.Included:
                            max = max - double.Epsilon;
                            break;
                        case RangeType.Excluded:
                            min = min + double.Epsilon;
                            break;
                        case RangeType.ExcludedIncluded:
                            min = min + double.Epsilon;
                            max = max - double.Epsilon;
                            break;
                        case RangeType.IncludedExcluded:
                        default:
                            break;
                    }

                    // The message quotes the bounds as written in the file, not the adjusted ones.
                    if (min > max)
                    {
                        throw new Exception("You cannot have a minimum of " + discrete.colors[i].range.min + " and a maximum of " + discrete.colors[i].range.max + " and a range type of " + rangeType.ToString());
                    }

                    // The colour needs eight hex characters; the fourth pair is the one
                    // JsonGridWrite fills from the entry's Opacity.
                    var entry = new DiscreteColorTableEntry(min, max,
                        int.Parse(discrete.colors[i].color.Substring(0, 2), NumberStyles.HexNumber),
                        int.Parse(discrete.colors[i].color.Substring(2, 2), NumberStyles.HexNumber),
                        int.Parse(discrete.colors[i].color.Substring(4, 2), NumberStyles.HexNumber),
                        int.Parse(discrete.colors[i].color.Substring(6, 2), NumberStyles.HexNumber));
                    dTable.Add(entry);
                }
                store.ColorTableList = dTable;
            }
        }

        return store;
    }

    private static RasterDataTypes getRasterDataType(string jsonGridDataType)
    {
        // The name is matched case-insensitively, so "Int32" and "int32" both work. A name that
        // matches no member throws here, and a numeric string parses to an unnamed value that only
        // the default branch below catches.
        var jsonType = (JsonGridDataTypes)Enum.Parse(typeof(JsonGridDataTypes), jsonGridDataType, true);

        switch (jsonType)
        {
            case JsonGridDataTypes.@bool:
                return RasterDataTypes.Boolean;
            case JsonGridDataTypes.@sbyte:
                return RasterDataTypes.SByte;
            case JsonGridDataTypes.@byte:
                return RasterDataTypes.Byte;
            case JsonGridDataTypes.int16:
                return RasterDataTypes.Int16;
            case JsonGridDataTypes.uint16:
                return RasterDataTypes.UInt16;
            case JsonGridDataTypes.int32:
                return RasterDataTypes.Int32;
            case JsonGridDataTypes.uint32:
                return RasterDataTypes.UInt32;
            case JsonGridDataTypes.int64:
                return RasterDataTypes.Int64;
            case JsonGridDataTypes.uint64:
                return RasterDataTypes.UInt64;
            case JsonGridDataTypes.@float:
                return RasterDataTypes.Single;
            case JsonGridDataTypes.@double:
                return RasterDataTypes.Double;
            case JsonGridDataTypes.ARGB:
                return RasterDataTypes.ARGBByte;
            default:
                throw new Exception("The json grid had a data type of '" + jsonGridDataType + "'. This is not supported.");
        }
    }
}
