// Stand-in for the .NET Framework's location API (System.Device.dll, System.Device.Location),
// which Mono lacks: only the members the telemetry plug-in calls. The location device is a text
// file named by the environment variable GEOLOCATION_FILE, holding "latitude longitude" (or
// "latitude,longitude") in degrees; it is read again every half second, so editing it while the
// program runs moves the device. No file, or text that does not parse, is an unknown position.
using System.Globalization;
using System.IO;
using System.Threading;

namespace System.Device.Location
{
    public enum GeoPositionAccuracy { Default, High }

    public class GeoCoordinate
    {
        public static readonly GeoCoordinate Unknown = new GeoCoordinate();

        private GeoCoordinate()
        {
            Latitude = double.NaN;
            Longitude = double.NaN;
        }

        public GeoCoordinate(double latitude, double longitude)
        {
            if (latitude < -90 || latitude > 90) throw new ArgumentOutOfRangeException(nameof(latitude));
            if (longitude < -180 || longitude > 180) throw new ArgumentOutOfRangeException(nameof(longitude));
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
        public bool IsUnknown => double.IsNaN(Latitude) || double.IsNaN(Longitude);

        /// <summary>Great-circle (haversine) distance in metres.</summary>
        public double GetDistanceTo(GeoCoordinate other)
        {
            if (IsUnknown || other == null || other.IsUnknown) throw new ArgumentException("The coordinate is unknown.");
            const double earthRadius = 6376500.0;
            double dLat = (other.Latitude - Latitude) * Math.PI / 180, dLon = (other.Longitude - Longitude) * Math.PI / 180;
            double a = Math.Pow(Math.Sin(dLat / 2), 2) +
                       Math.Cos(Latitude * Math.PI / 180) * Math.Cos(other.Latitude * Math.PI / 180) * Math.Pow(Math.Sin(dLon / 2), 2);
            return earthRadius * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        public override string ToString() =>
            IsUnknown ? "Unknown" : Latitude.ToString("R", CultureInfo.InvariantCulture) + ", " + Longitude.ToString("R", CultureInfo.InvariantCulture);
    }

    public class GeoPosition<T>
    {
        public GeoPosition(DateTimeOffset timestamp, T position)
        {
            Timestamp = timestamp;
            Location = position;
        }

        public DateTimeOffset Timestamp { get; }
        public T Location { get; }
    }

    public class GeoPositionChangedEventArgs<T> : EventArgs
    {
        public GeoPositionChangedEventArgs(GeoPosition<T> position) { Position = position; }
        public GeoPosition<T> Position { get; }
    }

    public class GeoCoordinateWatcher : IDisposable
    {
        private const int PollMilliseconds = 500;
        private readonly object _lock = new object();
        private Timer _timer;
        private GeoCoordinate _lastRaised;

        /// <summary>
        /// desiredAccuracy is ignored, and the file is read the same way for either value; the
        /// framework uses it to choose how precise a location source to use.
        /// </summary>
        public GeoCoordinateWatcher(GeoPositionAccuracy desiredAccuracy)
        {
            Position = new GeoPosition<GeoCoordinate>(DateTimeOffset.Now, GeoCoordinate.Unknown);
        }

        /// <summary>Metres the device must move before PositionChanged is raised again.</summary>
        public double MovementThreshold { get; set; }

        public GeoPosition<GeoCoordinate> Position { get; private set; }

        public event EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> PositionChanged;

        /// <summary>Starts watching; true when a position was read within the timeout.</summary>
        public bool TryStart(bool suppressPermissionPrompt, TimeSpan timeout)
        {
            lock (_lock)
            {
                // suppressPermissionPrompt is ignored and no permission is ever asked for, whereas
                // the framework may prompt the user for location access when it is false.
                if (_timer == null) _timer = new Timer(_ => Poll(), null, 0, PollMilliseconds);
            }
            var until = DateTime.UtcNow + timeout;
            while (Position.Location.IsUnknown && DateTime.UtcNow < until) Thread.Sleep(50);
            return !Position.Location.IsUnknown;
        }

        public void Stop()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = null;
                _lastRaised = null;
            }
        }

        public void Dispose() => Stop();

        private void Poll()
        {
            GeoCoordinate read = ReadDevice();
            GeoPosition<GeoCoordinate> raise = null;
            lock (_lock)
            {
                if (_timer == null) return;
                Position = new GeoPosition<GeoCoordinate>(DateTimeOffset.Now, read);
                if (!read.IsUnknown && (_lastRaised == null || read.GetDistanceTo(_lastRaised) > MovementThreshold))
                {
                    _lastRaised = read;
                    raise = Position;
                }
            }
            if (raise != null) PositionChanged?.Invoke(this, new GeoPositionChangedEventArgs<GeoCoordinate>(raise));
        }

        private static GeoCoordinate ReadDevice()
        {
            try
            {
                var file = Environment.GetEnvironmentVariable("GEOLOCATION_FILE");
                if (string.IsNullOrEmpty(file) || !File.Exists(file)) return GeoCoordinate.Unknown;
                var parts = File.ReadAllText(file).Split(new[] { ' ', ',', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                return new GeoCoordinate(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture));
            }
            catch (Exception)
            {
                return GeoCoordinate.Unknown;
            }
        }
    }
}
