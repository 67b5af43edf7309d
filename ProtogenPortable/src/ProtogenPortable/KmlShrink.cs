using NLog;
using SharpKml.Dom;
using System;
using System.Collections.Generic;

namespace ProtogenPortable
{
	public class KmlShrink
	{
		static readonly Logger Log = LogManager.GetLogger("KmlShrink");

		/// <summary> Reduces the number of points in an array by eliminating what is 
		/// considered to be redundant data </summary>
		/// <param name="Points">Array of points to be reduced.</param>
		/// <param name="Tolerance">A double value; anything that has less distance
		/// than the tolerance should be considered "bad" data and discarded</param>
		/// <returns>A reduced set of Points. This will also reduce any associated data
		/// like altitude or time which share the same index </returns>
		public static KmlPoints DouglasPeuckerReduction(KmlPoints Points, double Tolerance){
			// Fewer than three points leaves nothing to drop, so the input is returned as it is;
			// only a null track gives an empty KmlPoints.
			if (Points == null || Points.coordinates.Count <3)
			{
				Log.Debug("Not enough points or null");
				return Points ?? new KmlPoints(); // No need to calculate. No reduction.
			}

			Int32 firstPoint = 0;
			Int32 lastPoint = Points.coordinates.Count - 1;

			List<Int32> pointIndexsToKeep = new List<Int32>();

			pointIndexsToKeep.Add(firstPoint);
			pointIndexsToKeep.Add(lastPoint);

			// Trailing points equal to the first are skipped so the base line of the first split
			// has nonzero length; the original last index stays in the keep list regardless.
			while (lastPoint > firstPoint && Points.coordinates[firstPoint].Equals(Points.coordinates[lastPoint]))
			{
				lastPoint--;
			}

			DouglasPeuckerReduction(Points.coordinates, firstPoint, lastPoint, Tolerance, ref pointIndexsToKeep);

			KmlPoints reduced = new KmlPoints();

			// The recursion adds indexes in split order, so sorting restores track order before
			// copying.
			pointIndexsToKeep.Sort();

			// Coordinates, time and speed are copied by the same index, so time and speed must
			// hold at least as many entries as coordinates.
			foreach (int point in pointIndexsToKeep)
			{
				reduced.coordinates.Add(Points.coordinates[point]);
				reduced.time.Add(Points.time[point]);
				reduced.speed.Add(Points.speed[point]);
			}

			return reduced;
		}

		/// <summary>
		/// Calculates the perpendicular distance of a point from the line through two other points
		/// </summary>
		/// <param name="Point1">Point 1</param>
		/// <param name="Point2">Point 2</param>
		/// <param name="Point">Point</param>
		/// <returns>The perpendicular distance</returns>
		public static double PerpendicularDistance(Point Point1, Point Point2, Point Point)
		{
			//Area = |(1/2)(x1y2 + x2y3 + x3y1 - x2y1 - x3y2 - x1y3)|   *Area of triangle
			//Base = v((x1-x2)²+(y1-y2)²)                               *Base of Triangle*
			//Area = .5*Base*H                                          *Solve for height
			//Height = Area/.5/Base

			double area = Math.Abs(.5 * (Point1.Coordinate.Latitude * Point2.Coordinate.Longitude + Point2.Coordinate.Latitude * Point.Coordinate.Longitude + Point.Coordinate.Latitude * Point1.Coordinate.Longitude - Point2.Coordinate.Latitude * Point1.Coordinate.Longitude - Point.Coordinate.Latitude * Point2.Coordinate.Longitude - Point1.Coordinate.Latitude * Point.Coordinate.Longitude));
			// Latitude and longitude are treated as flat x and y, so the distance is in degrees,
			// not metres, and tolerance is in the same units.
			double bottom = Math.Sqrt(Math.Pow(Point1.Coordinate.Latitude - Point2.Coordinate.Latitude, 2) + Math.Pow(Point1.Coordinate.Longitude - Point2.Coordinate.Longitude, 2));
			// Area divided by half the base gives the height; for a base of 2 and an area of 1,
			// the result is 1. A zero base gives infinity or NaN.
			double result = area / bottom * 2;

			return result;
		}

		/// <summary>
		/// Decide if the point is to be kept during Douglas-Peucker size reduction
		/// </summary>
		/// <param name="points">list of points from gpx file</param>
		/// <param name="firstPoint">start index in points to consider</param>
		/// <param name="lastPoint">end index in points to consider</param>
		/// <param name="tolerance">maximum error in decimal degrees per bit</param>
		/// <param name="pointIndexsToKeep">indexes of points to be included in the new
		/// array. These will not be kept in any guaranteed order</param>
		static void DouglasPeuckerReduction(List<Point> points, Int32 firstPoint, Int32 lastPoint, double tolerance, ref List<Int32> pointIndexsToKeep){
			double maxDistance = 0;
			Int32 indexFarthest = 0;

			// The scan starts at the segment's first index, whose distance is zero, and stops
			// before the last, so neither end is chosen.
			for (Int32 index = firstPoint; index < lastPoint; index++){
				double distance = PerpendicularDistance(points[firstPoint], points[lastPoint], points[index]);
				if (distance > maxDistance)
				{
					maxDistance = distance;
					indexFarthest = index;
				}
			}

			// Index zero can only come from a segment with no point beyond tolerance, since
			// distances must exceed the starting maximum of zero to be recorded.
			if (maxDistance > tolerance && indexFarthest != 0)
			{
				//Add the largest point that exceeds the tolerance
				pointIndexsToKeep.Add(indexFarthest);

				DouglasPeuckerReduction(points, firstPoint, indexFarthest, tolerance, ref pointIndexsToKeep);
				DouglasPeuckerReduction(points, indexFarthest, lastPoint, tolerance, ref pointIndexsToKeep);
			}
		}
	}
}
