// Stand-in for the vendor's ScanAPIHelper.dll (the Futronic scanner's .NET wrapper).
// It drives no USB device. The scanner counts as plugged in while the environment
// variable FTRSCAN_DEVICE names a folder that exists, and a finger lies on it while
// that folder holds finger.pgm, a binary 8-bit greyscale PGM (P5).
using System;
using System.Drawing;
using System.IO;
using System.Text;

namespace ScanAPIHelper
{
    /// <summary>A scanner error with its FTRScanAPI error code.</summary>
    public class ScanAPIException : Exception
    {
        private readonly int _errorCode;

        public ScanAPIException(int errorCode) : base("Scanner error #" + errorCode) { _errorCode = errorCode; }

        public int ErrorCode { get { return _errorCode; } }
    }

    /// <summary>Version numbers of the API, the hardware and the firmware.</summary>
    public class VersionInfo
    {
        public Version APIVersion = new Version(1, 0);
        public Version HardwareVersion = new Version(1, 0);
        public Version FirmwareVersion = new Version(1, 0);
    }

    /// <summary>What the scanner tells of itself.</summary>
    public class DeviceInfo
    {
        public int DeviceCompatibility = 1;
    }

    /// <summary>The scanner: a folder named by FTRSCAN_DEVICE, the finger its finger.pgm.</summary>
    public class Device : IDisposable
    {
        private const int ERROR_DEVICE_NOT_CONNECTED = 1167;
        private const int FTR_ERROR_EMPTY_FRAME = 4306;

        public bool DetectFakeFinger { get; set; }
        public bool FastFingerDetectMethod { get; set; }
        public VersionInfo VersionInformation { get { return new VersionInfo(); } }
        public DeviceInfo Information { get { return new DeviceInfo(); } }

        public void Open()
        {
            string dir = Environment.GetEnvironmentVariable("FTRSCAN_DEVICE");
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                throw new ScanAPIException(ERROR_DEVICE_NOT_CONNECTED);
        }

        public void Close() { }

        public void Dispose() { Close(); }

        public Size ImageSize
        {
            get
            {
                int w, h, offset;
                byte[] pgm = ReadFinger(out w, out h, out offset);
                return pgm == null ? new Size(320, 480) : new Size(w, h);
            }
        }

        /// <summary>The finger's pixels, row after row.</summary>
        public byte[] GetFrame()
        {
            int w, h, offset;
            byte[] pgm = ReadFinger(out w, out h, out offset);
            if (pgm == null) throw new ScanAPIException(FTR_ERROR_EMPTY_FRAME);
            var frame = new byte[Math.Min(w * h, pgm.Length - offset)];
            Array.Copy(pgm, offset, frame, 0, frame.Length);
            return frame;
        }

        /// <summary>Reads finger.pgm and its header; null when no finger lies on the sensor.</summary>
        private static byte[] ReadFinger(out int w, out int h, out int offset)
        {
            w = h = offset = 0;
            string path = Path.Combine(Environment.GetEnvironmentVariable("FTRSCAN_DEVICE") ?? string.Empty, "finger.pgm");
            if (!File.Exists(path)) return null;
            byte[] pgm = File.ReadAllBytes(path);
            // Header: "P5", width, height, maxval, separated by white space and # comments.
            var fields = new string[4];
            for (int f = 0; f < 4; f++)
            {
                var sb = new StringBuilder();
                while (char.IsWhiteSpace((char)pgm[offset]) || pgm[offset] == '#')
                {
                    if (pgm[offset] == '#') while (pgm[offset] != '\n') offset++;
                    offset++;
                }
                while (!char.IsWhiteSpace((char)pgm[offset])) sb.Append((char)pgm[offset++]);
                fields[f] = sb.ToString();
            }
            if (fields[0] != "P5") throw new InvalidDataException(path + " is not a binary PGM (P5)");
            w = int.Parse(fields[1]);
            h = int.Parse(fields[2]);
            offset++; // the one white space byte before the pixels
            return pgm;
        }
    }
}
