// Stand-in for Windows' location device (System.Device.Location), which Mono and these machines
// lack; it holds only the members that LocationHelper uses. The device is set by two environment
// variables: LOCATION_FIX="LATITUDE,LONGITUDE,ACCURACY,AGE_SECONDS[,ARRIVAL_SECONDS]" (invariant
// culture) is its fix, which arrives ARRIVAL_SECONDS (default 0) after start stamped AGE_SECONDS
// before its arrival, and unset means there is no device; LOCATION_PERMISSION is Granted when
// unset, else Denied or Unknown. It shows no prompt and never moves.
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
        private readonly DateTimeOffset arrival;

        public GeoCoordinateWatcher(GeoPositionAccuracy desiredAccuracy) {
            var permission = Environment.GetEnvironmentVariable("LOCATION_PERMISSION");
            Permission = permission == null ? GeoPositionPermission.Granted : (GeoPositionPermission)Enum.Parse(typeof(GeoPositionPermission), permission);
            var text = Environment.GetEnvironmentVariable("LOCATION_FIX");
            if (text == null) return;
            var n = Array.ConvertAll(text.Split(','), s => Double.Parse(s, CultureInfo.InvariantCulture));
            arrival = DateTimeOffset.UtcNow.AddSeconds(n.Length > 4 ? n[4] : 0);
            fix = new GeoPosition<GeoCoordinate>(arrival.AddSeconds(-n[3]), new GeoCoordinate(n[0], n[1], n[2]));
        }

        // No change is ever raised, so each of the helper's waits runs its full length.
        public event EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> PositionChanged { add { } remove { } }

        public GeoPositionPermission Permission { get; }

        public GeoPosition<GeoCoordinate> Position => fix != null && DateTimeOffset.UtcNow >= arrival ? fix : new GeoPosition<GeoCoordinate>(DateTimeOffset.MinValue, GeoCoordinate.Unknown);

        public bool TryStart(bool suppressPermissionPrompt, TimeSpan timeout) {
            return fix != null && Permission == GeoPositionPermission.Granted;
        }

        public void Dispose() { }
    }
}
