/*
 * Holds plain data for building KML output with SharpKml: KmlSegment pairs extended data with a
 * coordinate collection and a flag, and KmlPoints keeps separate lists of points, time strings and
 * nullable speeds.
 */
using System.Collections.Generic;

using SharpKml.Engine;
using SharpKml.Dom;

using ControllerTools.Common.Parameters;

namespace ProtogenPortable {
    public class KmlSegment
    {
        public ExtendedData extendedData;
        public CoordinateCollection coordsShrunk;
        public bool lastPoint;

        /// <summary>
        /// Fields start as empty objects rather than null, and lastPoint starts false.
        /// </summary>
        public KmlSegment()
        {
            extendedData = new ExtendedData();
            coordsShrunk = new CoordinateCollection();
            lastPoint = false;
        }
    }

    public class KmlPoints
    {
        public List<Point> coordinates;
        public List<string> time; // LIST OF STRINGS!
        public List<uint?> speed; // be able to set to NULL

        public KmlPoints()
        {
            coordinates = new List<Point>();
            time = new List<string>();
            speed = new List<uint?>();
        }
    }
}
