/*
 * Groups geotagged points into map clusters for a zoom level and can shrink each cluster's member
 * list to its convex hull. Cluster repeatedly takes the last remaining point as a seed, pulls in
 * every other point within a zoom-scaled distance of that seed, and drops seeds that attract
 * nothing. Point reads its coordinates through a wrapped Node.GeoTag, while ClusterPoint carries
 * its own. ConvexHull sorts by latitude, splits the points on the line between the two extremes,
 * and joins a lower and an upper chain.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;

#endregion

namespace Core
{
    public class GeoTagClusterer
    {
        public GeoTagClusterer()
        {
            Calibration = 1.0f;
        }

        public float Calibration { get; set; }

        public List<ClusterPoint> Cluster(List<Point> points, int Zoom)
        {
            return Cluster(points, Zoom, false);
        }

        public List<ClusterPoint> Cluster(List<Point> points, int Zoom, bool applyConvexHull)
        {
            var result = new List<ClusterPoint>();

            // The threshold halves with each zoom level. At Zoom 10, 10000000 >> 10 is 9765,
            // giving 0.09765 degrees with Calibration 1.0. From Zoom 24 the shift yields 0, so
            // only identical coordinates group.
            var calibrated = (10000000 >> Zoom) / 100000.0 * Calibration;
            // Consumes the caller's list: every point is removed, so the list is empty on return.
            while (points.Count > 0)
            {
                Point p = points.Last();

                points.Remove(p);
                // The cluster keeps the seed's coordinates as its position; they are not averaged
                // over the members.
                var cluster = new ClusterPoint { Lat = p.Lat, Long = p.Long, PointsInCluster = new List<Point> { p } };

                bool addcluster = false;
                for (int j = 0; j < points.Count; j++)
                {
                    // Distance runs from the seed only, not from points already added, as raw
                    // degrees of latitude plus longitude.
                    double distance = Math.Abs(p.Lat - points[j].Lat) + Math.Abs(p.Long - points[j].Long);
                    if (distance <= calibrated)
                    {
                        addcluster = true;

                        cluster.PointsInCluster.Add(points[j]);
                        points.RemoveAt(j);
                        // Steps back so the element that RemoveAt shifted into slot j is not
                        // skipped.
                        j--;
                    }
                }

                // A seed with no neighbour inside the threshold is discarded, so isolated points
                // never appear in the result.
                if (addcluster)
                {
                    result.Add(cluster);
                }
            }

            if (applyConvexHull)
            {
                foreach (ClusterPoint pointse in result)
                {
                    // Replaces the members with hull vertices and drops interior points; two-point
                    // clusters come back as copies.
                    pointse.PointsInCluster = ProcessConvexHull(pointse.PointsInCluster);
                }
            }

            return result;
        }

        public IList<Point> ProcessConvexHull(IEnumerable<Point> points)
        {
            var ch = new ConvexHull();
            return ch.ConvexHullPoints(points);
        }
    }

    public class Point
    {
        public Point()
        {

        }

        public Point(Node.GeoTag GeoTag)
        {
            this.GeoTag = GeoTag;
        }

        public Node.GeoTag GeoTag { get; set; }
        public double Lat { get { return GeoTag.Lat; } }
        public double Long { get { return GeoTag.Long; } }
        public string Id { get { return GeoTag.ID; } }
    }

    public class ClusterPoint : Point
    {
        public ClusterPoint()
        {

        }

        public IList<Point> PointsInCluster { get; set; }

        /// <summary>
        /// These hide the Point properties rather than overriding them, so reading a ClusterPoint
        /// through a Point reference uses the GeoTag-based getters.
        /// </summary>
        public double Lat { get; set; }
        public double Long { get; set; }
        public string Id { get; set; }
    }
    public class ConvexHull
    {
        private Point _left, _right;
        private List<Point> _upper, _lower;
        private List<Point> _points;

        public ConvexHull()
        {

        }

        public IList<Point> ConvexHullPoints(IEnumerable<Point> points)
        {
            if (points == null)
            {
                throw new ArgumentNullException("points");
            }

            // Fewer than three points are returned as a plain copy, with no hull work.
            if (points.Count() < 3) { return points.ToList(); }
            _points = points.ToList();
            Partition();
            return BuildHull();
        }

        /// <summary>
        /// After sorting by latitude, the first and last points become the fixed ends of both
        /// chains. Points with Direction 0 or above, including collinear ones, go to the lower set.
        /// </summary>
        private void Partition()
        {
            _points = _points.OrderBy(c => c.Lat).ToList();
            _left = _points.First();
            _right = _points.Last();

            _points.Remove(_left);
            _points.Remove(_right);

            _upper = new List<Point>();
            _lower = new List<Point>();

            for (int i = 0; i < _points.Count; i++)
            {
                int sign = Direction(_left, _right, _points[i]);
                if (sign < 0)
                {
                    _upper.Add(_points[i]);
                }
                else
                {
                    _lower.Add(_points[i]);
                }
            }
        }

        /// <summary>
        /// Returns the sign of the cross product of (p0 − p1) and (p2 − p1), with Lat as x and Long
        /// as y; the ×1000 scaling leaves the sign unchanged. For p0 (0,0), p1 (2,0) and p2 (1,1)
        /// the value is −2·1 − (−1)·0 = −2, so the result is −1.
        /// </summary>
        private int Direction(Point p0, Point p1, Point p2)
        {
            double val = (p0.Lat - p1.Lat) * 1000 * ((p2.Long - p1.Long) * 1000) -
                         (p2.Lat - p1.Lat) * 1000 * ((p0.Long - p1.Long) * 1000);
            return Math.Sign(val);
        }

        private List<Point> BuildHull()
        {
            List<Point> lower, upper;
            BuildHalfHull(_lower, out lower, 1);
            BuildHalfHull(_upper, out upper, -1);
            // Both chains run from _left to _right, so once the upper chain is reversed the joined
            // list goes along the bottom and back to _left, with _right listed twice where the
            // chains meet.
            upper.Reverse();
            lower.AddRange(upper);
            return lower;
        }

        private void BuildHalfHull(List<Point> input, out List<Point> output, int factor)
        {
            output = new List<Point>();
            // Appends _right to the shared _lower or _upper list itself, and the loop below
            // empties that list.
            input.Add(_right);
            output.Add(_left);

            while (input.Count != 0)
            {
                output.Add(input.First());
                input.Remove(input.First());

                while (output.Count >= 3)
                {
                    int lastpos = output.Count - 1;
                    // factor flips the turn test between the two chains. A middle point giving 0
                    // (collinear) or the wrong turn is removed, and the test repeats on the new
                    // last three points.
                    int dir = factor * Direction(output[lastpos - 2], output[lastpos], output[lastpos - 1]);
                    if (dir <= 0)
                    {
                        output.RemoveAt(lastpos - 1);
                        continue;
                    }
                    break;
                }
            }
        }
    }
}
