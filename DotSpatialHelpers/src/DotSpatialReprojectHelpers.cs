/*
 * Reprojects coordinates between two DotSpatial ProjectionInfo systems for a single point, an
 * interleaved xy array or a list of XYZPoint, and builds WGS 84 UTM projections from a zone number
 * and hemisphere letter. Each overload packs its input into the flat x,y array and separate z
 * array that Reproject.ReprojectPoints expects, then reads the transformed values back. When
 * either projection is named "RD_New", heights are not taken from the reprojected z values: the
 * single-point and list overloads return the input z instead.
 */
using CommonLib.HelperCode;
using DotSpatial.Projections;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DotSpatialHelpers
{
    public class DotSpatialReprojectHelpers
    {
        /// <summary>
        /// Delegates to the tuple overload and wraps the result in a new XYZPoint, so the Tag of
        /// the input point is not carried over.
        /// </summary>
        public static XYZPoint Reproject( XYZPoint point, ProjectionInfo startProjection, ProjectionInfo endProjection)
        {
            var (x, y, z) = Reproject(point.X, point.Y, point.Z, startProjection, endProjection);
            return new XYZPoint( x, y, z);
        }
        public static (double x, double y, double z) Reproject(double x, double y, double z, ProjectionInfo startProjection, ProjectionInfo endProjection)
        {

            double[] xy = new double[] { x, y };
            double[] zs = new double[] { z };

            // Start index 0 and count 1, so exactly one point is transformed in place in xy and
            // zs.
            DotSpatial.Projections.Reproject.ReprojectPoints(xy, zs, startProjection, endProjection, 0, 1);
            // For RD_New the original z is returned and the reprojected zs[0] is ignored.
            var isRdZ = "RD_New" == startProjection.Name || "RD_New" == endProjection.Name;
            return (xy[0], xy[1], isRdZ ? z : zs[0]);
        }
        public static void Reproject(ref double[] xy, ref double[] zs, ProjectionInfo startProjection, ProjectionInfo endProjection)
        {
            var isRdZ = "RD_New" == startProjection.Name || "RD_New" == endProjection.Name;
            //https://dotspatial.readthedocs.io/en/latest/usersection/hellodotspatial/projections.html
            var newZs = zs;
            if (isRdZ)
            {
                // ReprojectPoints receives the array returned by ProjCloneableEM.Copy instead of
                // zs, so for RD_New the caller's zs array is not the one passed in, while xy is
                // still transformed in place.
                newZs = ProjCloneableEM.Copy(zs);
            }
            // The point count is half the xy length, for example 6 values give 3 points, and a
            // null xy falls back to a count of 1.
            DotSpatial.Projections.Reproject.ReprojectPoints(xy, newZs, startProjection, endProjection, 0, xy == null ? 1 : xy.Length / 2);
        }
        /// <summary>
        /// 座標起終系変換関数を呼び出す
        /// </summary>
        /// <param name="points"></param>
        /// <param name="startProjection"></param>
        /// <param name="endProjection"></param>
        /// <returns></returns>
        public static List<XYZPoint> Reproject(List<XYZPoint> points, ProjectionInfo startProjection, ProjectionInfo endProjection)
        {
            // Interleaved layout: for two points arXy is [x0, y0, x1, y1] and arZs is [z0, z1]; an
            // empty list gives empty arrays and a count of 0.
            double[] arXy = new double[points.Count * 2];

            double[] arZs = new double[points.Count];
            for (int i = 0; i < points.Count; i++)
            {
                arXy[i * 2] = points[i].X;  //x
                arXy[i * 2 + 1] = points[i].Y;//y
                arZs[i] = points[i].Z;//標高
            }
            DotSpatial.Projections.Reproject.ReprojectPoints(arXy, arZs, startProjection, endProjection, 0, points.Count);

            // 変換後の点群
            var endPoints = new XYZPoint[points.Count];
            var isRdZ = "RD_New" == startProjection.Name || "RD_New" == endProjection.Name;
            for (int i = 0; i < points.Count; i++)
            {
                var ep = arZs[i];
                if (isRdZ)
                {
                    //標高変換はできないので、そのままZを代入する
                    ep = points[i].Z;
                }
                // Each output point takes its Tag from the input point at the same index, so order
                // and tags are preserved.
                endPoints[i] = new XYZPoint(arXy[i * 2], arXy[i * 2 + 1], ep);
                endPoints[i].Tag = points[i].Tag;
            }
            return endPoints.ToList();

        }

        /// <summary>
        /// UTM座標用のProjectionInfoを取得
        /// ・座標系：WGS_1984_UTM_Zone_54N
        /// ・座標系カテゴリ：WGS 1984  UTM Zone 54N
        /// ・名前：WGS_1984_UTM_Zone_54N
        /// ・投影：
        /// ・座標系：GCS_WGS_1984
        /// ・名前：GCS_WGS_1984
        /// ・データ：
        /// ・名前：D_WGS_1984
        /// </summary>
        /// <returns></returns>
        public static ProjectionInfo GetUTMProjectionInfo(int utmZone, string utmNs)
        {
            // The name fields are set by hand after parsing; for example zone 54 with "n", or any
            // value other than a case-insensitive "S" including null, gives WGS_1984_UTM_Zone_54N.
            var rtn = ProjectionInfo.FromProj4String(FormatProj4String(utmZone, utmNs));
            rtn.Name = string.Format("WGS_1984_UTM_Zone_{0}{1}", utmZone, string.Compare(utmNs, "S", true) == 0 ? "S" : "N");
            rtn.GeographicInfo.Name = "GCS_WGS_1984";
            rtn.GeographicInfo.Datum.Name = "D_WGS_1984";
            return rtn;
        }
        public static string FormatProj4String(int utmZone, string utmNs)
        {
            bool isSouth = string.Compare(utmNs, "S", true) == 0;
            // Zone 54 with "s" yields "+proj=utm +zone=54 +south +ellps=WGS84 +datum=WGS84
            // +units=m +no_defs " with a trailing space, and the zone number is not range-checked.
            return string.Format("+proj=utm +zone={0}{1} +ellps=WGS84 +datum=WGS84 +units=m +no_defs ", utmZone, isSouth ? " +south" : "");
        }
    }
}
