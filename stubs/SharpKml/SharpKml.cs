// Stand-in for the SharpKml library (not served by any registry here): only the Dom and Base
// members that ProtogenPortable calls, as plain data holders. It reads and writes no KML.
using System.Collections.Generic;

namespace SharpKml.Base
{
    /// <summary>A geographic position in degrees.</summary>
    public class Vector
    {
        public Vector(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }
}

namespace SharpKml.Dom
{
    using SharpKml.Base;

    /// <summary>A placemark geometry holding one position.</summary>
    public class Point
    {
        public Vector Coordinate { get; set; }
    }

    /// <summary>The positions of a line, in order.</summary>
    public class CoordinateCollection : List<Vector>
    {
    }

    /// <summary>A named value shown with a feature.</summary>
    public class Data
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>The named values of a feature, in the order they were added.</summary>
    public class ExtendedData
    {
        private readonly List<Data> data = new List<Data>();

        public IEnumerable<Data> Data => data;

        public void AddData(Data value)
        {
            data.Add(value);
        }
    }
}

namespace SharpKml.Engine
{
    // KmlFileBuilder.cs imports this namespace but calls nothing in it.
    internal static class EngineNamespace
    {
    }
}
