/*
 * Keeps a depth-ordered table of wetted perimeter and flow area, and looks up both at any flow
 * depth. Add fills three parallel lists that share one index. GetGeometryAt interpolates linearly
 * between the two rows around a depth, and StartCombinedFrom copies the rows up to a height into a
 * new table.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace MapLib.Design_Tools.SweepModels
    {
    public class ManningGeometry
        {
        /// <summary>
        /// Index i of _depth, _perimeter and _area describes one row, and depths strictly increase
        /// because Add appends only when H exceeds MaxH.
        /// </summary>
        private List<double> _depth = new List<double>();
        private List<double> _perimeter = new List<double>();
        private List<double> _area = new List<double>();

        public double MaxH { get; private set; } = double.NegativeInfinity;

        public ManningGeometry()
            {
            _depth = new List<double>();
            _perimeter = new List<double>();
            _area = new List<double>();
            }

        public double MinH { get; private set; }

        /// <summary>
        /// An H equal to the last height is accepted but stores nothing, so the first row at that
        /// height is kept; a lower H throws.
        /// </summary>
        public void Add(double H, double perimeter, double area)
            {
            var last = _depth.Count - 1;

            if (_depth.Count == 0)
                {
                // Initialize for the first value.
                MinH = H;
                }
            else if (H < _depth[last])
                {
                throw new ArgumentException(String.Format("{0} only accepts heights that increase, but {1} < {2}.",
                        nameof(ManningGeometry), H, _depth[last]), nameof(H));
                }


            // Only add a new point if it increases in H.
            if (H > MaxH)
                {
                _depth.Add(H);
                _perimeter.Add(perimeter);
                _area.Add(area);
                }

            MaxH = H;
            }


        /// <summary>
        /// The tuple order is (area, perimeter), the reverse of Add's arguments. An empty table or
        /// a depth at or below MinH gives (0, 0), and a depth at or above MaxH gives the top row.
        /// </summary>
        public (double area, double perimeter) GetGeometryAt(double flowDepth)
            {
            double area = 0;
            double perimeter = 0;

            if ((_depth.Count > 0) && (flowDepth > MinH))
                {
                if ((flowDepth >= MaxH) || (_depth.Count == 1))
                    {
                    area = _area.Last();
                    perimeter = _perimeter.Last();
                    }
                else
                    {
                    for (int row = 1; row < _depth.Count; row++)
                        {
                        if (flowDepth <= _depth[row])
                            {
                            var dd = _depth[row] - _depth[row - 1];

                            if (dd > 0)
                                {
                                // The weights sum to 1: with rows at depths 0 and 2 holding areas
                                // 0 and 4, a flowDepth of 0.5 gives f1 = 0.75, f2 = 0.25 and area
                                // 1.
                                var f1 = (_depth[row] - flowDepth) / dd;
                                var f2 = (flowDepth - _depth[row - 1]) / dd;

                                area = f1 * _area[row - 1] + f2 * _area[row];
                                perimeter = f1 * _perimeter[row - 1] + f2 * _perimeter[row];
                                }
                            else
                                {
                                area = _area[row - 1];
                                perimeter = _perimeter[row - 1];
                                }

                            break;
                            }
                        }
                    }
                }

            return (area, perimeter);
            }

        /// <summary>
        /// Copying stops at the first depth above heightOfNewStart, so a row exactly at that height
        /// is kept, and a height below MinH gives an empty table.
        /// </summary>
        public ManningGeometry StartCombinedFrom(double heightOfNewStart)
            {
            var result = new ManningGeometry();

            for (int i = 0; i < _depth.Count; i++)
                {
                if (_depth[i] > heightOfNewStart)
                    break;

                result.Add(_depth[i], _perimeter[i], _area[i]);
                }

            return result;
            }
        }
    }
