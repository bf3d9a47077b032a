/*
 * Checks device location reporting. With a public key set, the plugin sends a startup report and
 * then one report per move past the radius, each with coordinates rounded to the precision and
 * encrypted with the RSA key. Without a usable key, nothing is collected. The theory checks how
 * DeviceLocationDatasetSettings clamps the timer interval, the radius and the precision. Pem turns
 * the public half of the test key into the PEM text the dataset carries, and Decrypt undoes the
 * encryption with the private half.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CoreTelemetryPlugin.DeviceLocation;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evritra.CoreTelemetryPlugin.Tests
{
    public class LocationTests : TelemetryTestBase
    {
        /// <summary>
        /// One key pair serves the whole class; DeviceUtilizationTests also uses its PEM form.
        /// </summary>
        private static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        public static readonly string PublicKeyPem = Pem(Key.ExportParameters(false));

        public static string LocationDataset(string publicKey, string radius = "1000") => Dataset(Location, new Dictionary<string, string>
        {
            ["eventTriggerStartup"] = "true",
            ["eventTriggerMoveRadius"] = radius,
            ["precision"] = "3",
            ["dataProtectionPubKey"] = publicKey,
            ["dataProtectionPubKeyId"] = "key-1"
        });

        /// <summary>
        /// The file holds latitude and longitude separated by a space; each rewrite is a new
        /// position for the plugin to pick up.
        /// </summary>
        private static void MoveTo(string position) => File.WriteAllText(Environment.GetEnvironmentVariable("GEOLOCATION_FILE"), position);

        /// <summary>
        /// EncryptedLocation is base64 of RSA ciphertext with OAEP padding (the true argument), and
        /// its plaintext is UTF-8 JSON.
        /// </summary>
        private static JObject Decrypt(int index) => JObject.Parse(Encoding.UTF8.GetString(
            Key.Decrypt(Convert.FromBase64String((string)Data(Events(Location)[index], "EncryptedLocation")), true)));

        [Fact]
        public void ReportsOnStartupAndOnMovingPastTheRadius_OnlyWithAKey()
        {
            MoveTo("52.2059098 0.1213441");
            Start(Config(LocationDataset(PublicKeyPem)));
            Assert.True(WaitFor(() => Events(Location).Count == 1), Host.Output);
            var startup = Events(Location)[0];
            Assert.Equal("LocationReportEvent", startup.ItemName);
            Assert.Equal("startup", (string)Data(startup, "Trigger"));
            Assert.Equal("key-1", (string)Data(startup, "DataProtectionPubKeyId"));
            // Precision 3 rounds 52.2059098 to 52.206 and 0.1213441 to 0.121.
            Assert.Equal(52.206, (double)Decrypt(0)["Latitude"]);
            Assert.Equal(0.121, (double)Decrypt(0)["Longitude"]);

            MoveTo("52.2069 0.1213441");   // about 100 m: inside the radius
            Thread.Sleep(800);
            Assert.Single(Events(Location));
            MoveTo("52.25 0.1213441");     // about 5 km
            Assert.True(WaitFor(() => Events(Location).Count == 2), Host.Output);
            Assert.Equal("move", (string)Data(Events(Location)[1], "Trigger"));
            Assert.Equal(52.25, (double)Decrypt(1)["Latitude"]);

            // A key made of one space counts as no key at all.
            ReceiveConfig(Config(LocationDataset(" ")));
            Assert.Contains("no data protection key - location not collected", Host.Output);
            MoveTo("52.5 0.1213441");
            Thread.Sleep(800);
            Assert.Equal(2, Events(Location).Count);
        }

        [Theory]
        [InlineData("PT10S", "PT1M")]
        [InlineData("P2D", "P1D")]
        [InlineData("PT5M", "PT5M")]
        [InlineData("every hour", "")]
        public void TimerInterval_IsClampedBetweenAMinuteAndADay(string interval, string expected)
        {
            var settings = new DeviceLocationDatasetSettings();
            // A radius of 9000 and a precision of 12 exceed their caps, which are 5000 and 10.
            settings.UpdateTriggers(JObject.Parse(Dataset(Location, new { eventTriggerTimerInterval = interval, eventTriggerMoveRadius = "9000", precision = "12" })));
            // PT10S is raised to one minute, P2D is lowered to one day, PT5M stands, and text that
            // is not an ISO 8601 duration gives an empty interval.
            Assert.Equal(expected, settings.EventTriggerTimerInterval);
            Assert.Equal(5000, settings.EventTriggerMoveRadius);
            Assert.Equal(10, settings.Precision);
            Assert.False(settings.IsAnyTriggerEnabled());   // no data protection key
        }

        private static string Pem(RSAParameters key)
        {
            // Builds a PKCS#1 RSAPublicKey: a DER SEQUENCE (0x30) of two INTEGERs (0x02), the
            // modulus and then the exponent.
            var body = Der(0x30, Der(0x02, Integer(key.Modulus)).Concat(Der(0x02, Integer(key.Exponent))).ToArray());
            return "-----BEGIN RSA PUBLIC KEY-----\n" + Convert.ToBase64String(body) + "\n-----END RSA PUBLIC KEY-----";
        }

        /// <summary>
        /// DER integers are signed, so a first byte of 0x80 or more gets a leading zero to stay
        /// positive; a 2048-bit modulus has its top bit set and so becomes 257 bytes.
        /// </summary>
        private static byte[] Integer(byte[] value) => value[0] >= 0x80 ? new byte[] { 0 }.Concat(value).ToArray() : value;

        private static byte[] Der(byte tag, byte[] content)
        {
            // Under 128 bytes the length is one byte; under 256 it is 0x81 plus one byte;
            // otherwise it is 0x82 plus two big-endian bytes, so the 257-byte modulus gets 0x82
            // 0x01 0x01.
            var length = content.Length < 0x80 ? new[] { (byte)content.Length }
                : content.Length < 0x100 ? new byte[] { 0x81, (byte)content.Length }
                : new byte[] { 0x82, (byte)(content.Length >> 8), (byte)content.Length };
            return new[] { tag }.Concat(length).Concat(content).ToArray();
        }
    }
}
