// Stand-in for Windows' location device (System.Device.Location), which Mono and these machines
// lack; it holds only the members that LocationHelper uses. The device is set by two environment
// variables: LOCATION_FIX="LATITUDE,LONGITUDE,ACCURACY,AGE_SECONDS" (invariant culture) is its fix,
// stamped AGE_SECONDS before now, and unset means there is no device; LOCATION_PERMISSION is
// Granted when unset, else Denied or Unknown. It shows no prompt and never moves.
using System.Globalization;

namespace System.Device.Location {
    public enum GeoPositionAccuracy { Default, High }

    public enum GeoPositionPermission { Unknown, Granted, Denied }

    public class GeoCoordinate {
        public static readonly GeoCoordinate Unknown = new GeoCoordinate(Double.NaN, Double.NaN, Double.NaN);

        public GeoCoordinate(double latitude, double longitude, double horizontalAccuracy) {
            Latitude = latitude;
            Longitude = longitude;
            HorizontalAccuracy = horizontalAccuracy;
        }

        public double Latitude { get; }
        public double Longitude { get; }
        public double HorizontalAccuracy { get; }
        public bool IsUnknown => Double.IsNaN(Latitude) || Double.IsNaN(Longitude);
    }

    public class GeoPosition<T> {
        public GeoPosition(DateTimeOffset timestamp, T location) {
            Timestamp = timestamp;
            Location = location;
        }

        public DateTimeOffset Timestamp { get; }
        public T Location { get; }
    }

    public class GeoPositionChangedEventArgs<T> : EventArgs { }

    public class GeoCoordinateWatcher : IDisposable {
        private readonly GeoPosition<GeoCoordinate> fix;

        public GeoCoordinateWatcher(GeoPositionAccuracy desiredAccuracy) {
            var permission = Environment.GetEnvironmentVariable("LOCATION_PERMISSION");
            Permission = permission == null ? GeoPositionPermission.Granted : (GeoPositionPermission)Enum.Parse(typeof(GeoPositionPermission), permission);
            var text = Environment.GetEnvironmentVariable("LOCATION_FIX");
            if (text == null) return;
            var n = Array.ConvertAll(text.Split(','), s => Double.Parse(s, CultureInfo.InvariantCulture));
            fix = new GeoPosition<GeoCoordinate>(DateTimeOffset.UtcNow.AddSeconds(-n[3]), new GeoCoordinate(n[0], n[1], n[2]));
        }

        // The device does not move, so no change is ever raised.
        public event EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> PositionChanged { add { } remove { } }

        public GeoPositionPermission Permission { get; }

        public GeoPosition<GeoCoordinate> Position => fix ?? new GeoPosition<GeoCoordinate>(DateTimeOffset.MinValue, GeoCoordinate.Unknown);

        public bool TryStart(bool suppressPermissionPrompt, TimeSpan timeout) {
            return fix != null && Permission == GeoPositionPermission.Granted;
        }

        public void Dispose() { }
    }
}
