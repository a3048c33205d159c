// Stand-in for the pocketken.H3 package (namespace H3), which the package registry here does not serve.
// It has only what WosOnlineController.9.cs calls: H3Index.FromGeoCoord(GeoCoord, resolution) and ToString().
// It does NOT compute Uber H3 cells: the index is a plain deterministic stand-in laid out like an H3 cell
// index (mode 1, the resolution, then a row and a column of the coordinates cut into 2^resolution steps
// per unit), printed as lower-case hex as H3 prints its indexes. Equal coordinates give equal indexes,
// nearby ones share their cell at a low resolution.
using H3.Model;
using System;

namespace H3.Model
{
    public class GeoCoord
    {
        public GeoCoord(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }
}

namespace H3
{
    public class H3Index
    {
        private readonly ulong value;

        private H3Index(ulong value)
        {
            this.value = value;
        }

        public static H3Index FromGeoCoord(GeoCoord coord, int resolution)
        {
            if (resolution < 0 || resolution > 15) throw new ArgumentOutOfRangeException(nameof(resolution));
            double steps = Math.Pow(2, resolution);
            ulong row = (ulong)(long)Math.Floor(coord.Latitude * steps) & 0x3FFFFFF;
            ulong col = (ulong)(long)Math.Floor(coord.Longitude * steps) & 0x3FFFFFF;
            return new H3Index((1UL << 59) | ((ulong)resolution << 52) | (row << 26) | col);
        }

        public override string ToString()
        {
            return value.ToString("x");
        }
    }
}
