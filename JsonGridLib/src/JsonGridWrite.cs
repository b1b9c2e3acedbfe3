/*
 * Turns a raster store into a JSON grid document and writes it to disk as JSON text or BSON.
 * getJson builds the object model: footprint and CRS from the store, cell values flattened row by
 * row, either with a '0'/'1' mask and only non-null values or with NaN in null cells, and a
 * discrete or continuous palette when the raster is not ARGB. Write then chooses the encoding. The
 * layout is the one JsonGridRead.Parse expects.
 */
using CommonLib.HelperCode;
using CommonLib.HelperCode.IO;
using GeoJsonLib;
using JsonGridLib.Structures;
using MapLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using System;
using System.IO;
using System.Linq;

namespace JsonGridLib;
public class JsonGridWrite
{
    public static void Write(RasterStore gridStore, string filename, int precision = -1, bool useMask = true, bool bson = false)
    {
        // JsonGridConverter reports CanWrite as false, so both encodings serialize JsonGrid with
        // Json.NET's default property handling.
        var json = getJson(gridStore, precision, useMask);

        if (bson)
        {
            var memStream = new MemoryStream();
            // The BSON writer is closed before the stream goes to disk, so all of its output is in
            // memory by then.
            using (var writer = new BsonWriter(memStream))
            {
                var serializer = new JsonSerializer();
                serializer.Serialize(writer, json);
            }
            FileIoHelpers.WriteMemoryStreamToDisk(filename, memStream);
        }
        else
        {
            var jsonString = JsonConvert.SerializeObject(json);
            File.WriteAllText(filename, jsonString);
        }
    }

    private static JsonGrid getJson(RasterStore gridStore, int precision, bool useMask)
    {
        var json = new JsonGrid()
        {
            Format = "VeltaNo JSON Grid",
            Version = 1,
            MetaData = new object()
        };

        var layer = new JsonGridValueLayer
        {
            Footprint = new JsonGridFootprint
            {
                CellSize = gridStore.CellWidth,
                ColumnCount = gridStore.ColumnCount,
                RowCount = gridStore.RowCount,
                Origin = new[] { gridStore.Envelope.X, gridStore.Envelope.Y },
                CRS = new NamedCoordinateReferenceSystem
                {
                    type = CoordinateReferenceSystemTypes.name.ToString(),
                    properties = new NamedProperty
                    {
                        name = "EPSG:" + gridStore.SRID
                    }
                }
            },
            Name = gridStore.RasterName,
            DataType = gridStore.RasterDataType == RasterDataTypes.ARGBByte ? JsonGridDataTypes.ARGB.ToString() : gridStore.RasterDataType.ToString(),
            NullValue = double.NaN,
            Units = "Meters",
            Type = JsonGridLayerTypes.Value.ToString()
        };

        // With a mask, null cells are dropped and the mask records their places; without one,
        // includeNulls is true and each null cell becomes NaN, so Values always covers every cell.
        layer.Values = Helpers.FlattenGrid(gridStore.GetGrid(), gridStore.NullValue, precision, !useMask, layer.NullValue);
        layer.Mask = useMask ? Helpers.GetNonNullBitmaskFromGrid(gridStore.GetGrid(), gridStore.NullValue) : null;

        if (gridStore.RasterDataType != RasterDataTypes.ARGBByte)
        {
            //No ARGB values, so lets do this the easy way
            if (gridStore.ColorTableList != null && gridStore.ColorTableList.Count > 0)
            {
                // A discrete palette takes precedence; the continuous table is written only when
                // the discrete list is null or empty.
                var dColors = new DiscreteColorPalette()
                {
                    colors = new ColorClass[gridStore.ColorTableList.Count]
                };

                if (gridStore.DataIndex != null && gridStore.DataIndex.Count > 0)
                {
                    //there are some index values, so we need to use those to get the numbers
                    var colorClassList = new System.Collections.Generic.List<ColorClass>();

                    foreach (var key in gridStore.DataIndex.Keys)
                    {
                        // Keys must be numeric text, since each is parsed as a double and matched
                        // against the colour entries.
                        var val = Double.Parse(key);
                        var index = (int)gridStore.DataIndex[key];

                        // The class spans half a unit each side of the stored index, so index 3
                        // covers 2.5 to 3.5.
                        var min = index - .5;
                        var max = index + .5;

                        // A key that falls in no color entry gives null here, and gets no color class.
                        var entry = gridStore.ColorTableList.Where(e => val >= e.Minimum && val <= e.Maximum).FirstOrDefault();
                        if (entry == null) continue;

                        var color = new ColorClass()
                        {
                            color = entry.Red.ToString("x2") + entry.Green.ToString("x2") + entry.Blue.ToString("x2") + entry.Opacity.ToString("x2"),
                            range = new Range()
                            {
                                min = min,
                                max = max,
                                type = RangeType.Excluded.ToString()
                            }
                        };
                        colorClassList.Add(color);
                    }

                    // This array replaces the one sized to the colour table, so it may be shorter
                    // when some keys found no entry.
                    dColors.colors = colorClassList.ToArray();
                }
                else
                {
                    //no indexes, so just do the color table
                    for (var i = 0; i < gridStore.ColorTableList.Count; i++)
                    {
                        dColors.colors[i] = new ColorClass()
                        {
                            color = gridStore.ColorTableList[i].Red.ToString("x2") + gridStore.ColorTableList[i].Green.ToString("x2") + gridStore.ColorTableList[i].Blue.ToString("x2") + gridStore.ColorTableList[i].Opacity.ToString("x2"),
                            range = new Range()
                            {
                                min = gridStore.ColorTableList[i].Minimum,
                                max = gridStore.ColorTableList[i].Maximum,
                                type = RangeType.Excluded.ToString()
                            }
                        };
                    }
                }

                layer.Colors = dColors;
            }
            else
            {
                if (gridStore.ContinuousColorTable != null)
                {
                    var cColors = new ContinuousColorPalette()
                    {
                        inverted = false,
                        projection = ColorInterpolationScheme.None.ToString()
                    };
                    var colors = new string[256];
                    // Slot 0 takes the colours of table entry 1, so entry 0 of the table is not
                    // written and the first two slots match.
                    colors[0] = gridStore.ContinuousColorTable.ColorTableRed[1].ToString("x2") + gridStore.ContinuousColorTable.ColorTableGreen[1].ToString("x2") + gridStore.ContinuousColorTable.ColorTableBlue[1].ToString("x2") + "ff";
                    // Each table channel must hold at least 256 entries; alpha is always "ff",
                    // which the reader ignores.
                    for (var i = 1; i < 256; i++)
                    {
                        colors[i] = gridStore.ContinuousColorTable.ColorTableRed[i].ToString("x2") + gridStore.ContinuousColorTable.ColorTableGreen[i].ToString("x2") + gridStore.ContinuousColorTable.ColorTableBlue[i].ToString("x2") + "ff";
                    }
                    cColors.colors = colors;
                    layer.Colors = cColors;
                }
            }
        }

        json.Layer = layer;

        // Progress is reported once, as all rows, after the whole document is built.
        gridStore.WriteProgress(gridStore.RowCount);
        return json;
    }
}
