/*
 * Reads one device position through GeoCoordinateWatcher and prints a single JSON line with a
 * status and millisecond Unix time, adding latitude, longitude and accuracy when a usable fix
 * arrives. Every reported outcome exits 0; bad arguments exit 2.
 */
using System;
using System.Device.Location;
using System.Globalization;
using System.Threading;

internal class LocationHelper {
    private static void Print(string status) {
        Console.WriteLine("{\"status\":\"" + status + "\",\"at\":" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "}");
    }

    [STAThread]
    private static int Main(string[] args) {
        if (args.Length == 1 && args[0] == "--self-test") {
            Print("unavailable");
            return 0;
        }
        // Any argument count other than one, or an unknown flag, exits 2 without printing.
        if (args.Length != 1 || (args[0] != "--request" && args[0] != "--read")) return 2;
        var request = args[0] == "--request";
        try {
            using (var watcher = new GeoCoordinateWatcher(GeoPositionAccuracy.High))
            using (var changed = new AutoResetEvent(false)) {
                watcher.PositionChanged += (sender, e) => changed.Set();
                // Passing !request suppresses the permission prompt for --read, so only --request
                // can prompt.
                if (!watcher.TryStart(!request, TimeSpan.FromSeconds(10))) {
                    Print(watcher.Permission == GeoPositionPermission.Denied ? "denied" : "unavailable");
                    return 0;
                }
                for (var attempt = 0; attempt <= 2; attempt++) {
                    var position = watcher.Position;
                    var coordinate = position.Location;
                    var age = DateTimeOffset.UtcNow - position.Timestamp;
                    // A fix counts only if known, stamped no more than two minutes ago and not in
                    // the future, with non-NaN, non-negative accuracy; a reading 150 seconds old
                    // is skipped.
                    if (!coordinate.IsUnknown && age >= TimeSpan.Zero && age <= TimeSpan.FromMinutes(2) && !Double.IsNaN(coordinate.HorizontalAccuracy) && coordinate.HorizontalAccuracy >= 0) {
                        var c = CultureInfo.InvariantCulture;
                        // Invariant "R" formatting keeps a dot decimal separator, and "at" is the
                        // fix's timestamp.
                        Console.WriteLine("{\"status\":\"available\",\"at\":" + position.Timestamp.ToUnixTimeMilliseconds() + ",\"latitude\":" + coordinate.Latitude.ToString("R", c) + ",\"longitude\":" + coordinate.Longitude.ToString("R", c) + ",\"accuracy\":" + coordinate.HorizontalAccuracy.ToString("R", c) + "}");
                        return 0;
                    }
                    // Waits up to 10 seconds after each of the first two reads, so the wait stays
                    // near 20 seconds after start and the last read follows the second wait.
                    if (attempt < 2) changed.WaitOne(TimeSpan.FromSeconds(10));
                }
                Print(watcher.Permission == GeoPositionPermission.Denied ? "denied" : "timeout");
                return 0;
            }
        } catch {
            Print("unavailable");
            return 0;
        }
    }
}
