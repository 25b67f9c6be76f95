/*
 * Wraps the fingerprint device from the scanner API helper library and puts every device call
 * behind one lock. Open creates the device once and applies the detection options, Close releases
 * it, and Info reports versions and image size. TryFrame grabs a single frame, and WaitForFrame
 * polls it until there is a frame, a cancel, a hard error or a timeout. Cancel only sets a flag
 * that the polling loop checks between attempts, so it never waits for the lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using ScanAPIHelper;

namespace OBBETIX.ScannerBridge
{
    /// <summary>
    /// Wraps the FTRScanAPI device. All access goes through one lock because the
    /// scanner only answers one command at a time.
    /// </summary>
    internal class Scanner : IDisposable
    {
        // FTRScanAPI.h error codes
        public const int FTR_ERROR_EMPTY_FRAME      = 4306;
        public const int FTR_ERROR_MOVABLE_FINGER   = unchecked((int)0x20000001);
        public const int FTR_ERROR_NO_FRAME         = unchecked((int)0x20000002);
        public const int FTR_ERROR_USER_CANCELED    = unchecked((int)0x20000003);
        public const int FTR_ERROR_HARDWARE_INCOMPATIBLE = unchecked((int)0x20000004);
        public const int FTR_ERROR_FIRMWARE_INCOMPATIBLE = unchecked((int)0x20000005);
        public const int FTR_ERROR_INVALID_AUTHORIZATION_CODE = unchecked((int)0x20000006);

        /// <summary>
        /// Null means no open device. Open, Close, Info and TryFrame all test this under the lock.
        /// </summary>
        private Device _dev;
        /// <summary>
        /// Volatile so that a Cancel made on one request thread is seen by a WaitForFrame loop
        /// running on another, without taking the lock.
        /// </summary>
        private volatile bool _cancel;
        private readonly object _lock = new object();

        public bool IsOpen { get { return _dev != null; } }

        /// <summary>Maps scanner error codes to something a patient can act on.</summary>
        public static string Describe(int code)
        {
            // Any code not listed falls through to the default text with its number, so 7 gives
            // "Scanner error #7". WaitForFrame sets 1460 itself when its time runs out.
            switch (code)
            {
                case FTR_ERROR_EMPTY_FRAME:    return "Put finger on the scanner";
                case FTR_ERROR_MOVABLE_FINGER: return "Finger is moving - hold it still";
                case FTR_ERROR_NO_FRAME:       return "Fake finger was detected";
                case FTR_ERROR_USER_CANCELED:  return "Cancelled";
                case FTR_ERROR_HARDWARE_INCOMPATIBLE: return "Scanner hardware is not compatible";
                case FTR_ERROR_FIRMWARE_INCOMPATIBLE: return "Scanner firmware is not compatible";
                case FTR_ERROR_INVALID_AUTHORIZATION_CODE: return "Invalid scanner authorisation code";
                case 21:   return "Scanner not ready";
                case 1460: return "Timed out waiting for a finger";
                case 50:   return "The scanner does not support this feature";
                default:   return "Scanner error #" + code;
            }
        }

        public void Open(bool detectFake, bool fastDetect)
        {
            lock (_lock)
            {
                // The device is created only once. Calling Open while it is open just reapplies
                // the two options. If d.Open throws, _dev stays null and the exception goes to the
                // caller.
                if (_dev == null)
                {
                    var d = new Device();
                    d.Open();            // throws ScanAPIException if nothing is plugged in
                    _dev = d;
                }

                // Each option is set separately and a device refusal is ignored, so one
                // unsupported option neither blocks the other nor fails Open.
                try { _dev.DetectFakeFinger = detectFake; } catch (ScanAPIException) { }

                try { _dev.FastFingerDetectMethod = fastDetect; } catch (ScanAPIException) { }
            }
        }

        public void Close()
        {
            lock (_lock)
            {
                if (_dev != null)
                {
                    // Close and dispose errors are swallowed so _dev is always cleared and the
                    // next Open starts from scratch.
                    try { _dev.Close(); } catch { }
                    try { _dev.Dispose(); } catch { }
                    _dev = null;
                }
            }
        }

        public Dictionary<string, object> Info()
        {
            var info = new Dictionary<string, object>();
            lock (_lock)
            {
                // The connected key is always present. Every other key is added only if its read
                // succeeded, so callers must treat those keys as optional.
                info["connected"] = _dev != null;
                if (_dev == null) return info;
                try
                {
                    var v = _dev.VersionInformation;
                    info["apiVersion"]      = v.APIVersion.ToString();
                    info["hardwareVersion"] = v.HardwareVersion.ToString();
                    info["firmwareVersion"] = v.FirmwareVersion.ToString();
                }
                catch { }
                try
                {
                    Size s = _dev.ImageSize;
                    info["width"] = s.Width; info["height"] = s.Height;
                }
                catch { }
                // A compatibility value of 1 is reported as USB 2.0; any other value is reported
                // as USB 1.1.
                try { info["usb"] = _dev.Information.DeviceCompatibility == 1 ? "USB 2.0" : "USB 1.1"; }
                catch { }
                try { info["detectFake"] = _dev.DetectFakeFinger; } catch { }
            }
            return info;
        }

        /// <summary>Abort a capture that is waiting for a finger.</summary>
        public void Cancel() { _cancel = true; }

        /// <summary>
        /// One non-blocking frame. Returns null and an error code when no finger or
        /// when acquisition has not converged yet.
        /// </summary>
        public byte[] TryFrame(out int w, out int h, out int code)
        {
            // Code -1 means no device is open; any other code comes from the exception. Width and
            // height stay 0 unless ImageSize was read before GetFrame failed.
            w = h = code = 0;
            lock (_lock)
            {
                if (_dev == null) { code = -1; return null; }
                try
                {
                    Size s = _dev.ImageSize;
                    w = s.Width; h = s.Height;
                    return _dev.GetFrame();
                }
                catch (ScanAPIException e)
                {
                    code = e.ErrorCode;
                    return null;
                }
            }
        }

        /// <summary>
        /// Wait until the scanner delivers a frame, the capture is cancelled or the
        /// timeout runs out.
        /// </summary>
        public byte[] WaitForFrame(int timeoutMs, out int w, out int h, out int code)
        {
            // The flag is cleared on entry, so a Cancel sent before this call has no effect. Only
            // a Cancel sent during polling stops the wait.
            _cancel = false;
            var sw = Stopwatch.StartNew();
            w = h = 0;
            code = FTR_ERROR_EMPTY_FRAME;
            // The lock is held only inside each TryFrame, and the 60 ms sleep happens without it,
            // so status and other requests can get in between attempts. A 15000 ms timeout allows
            // at most about 250 attempts.
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (_cancel) { code = FTR_ERROR_USER_CANCELED; return null; }
                byte[] frame = TryFrame(out w, out h, out code);
                if (frame != null) return frame;
                // Keep going on anything the sensor is still settling on.
                if (code == -1) return null;
                // Empty-frame, moving-finger and code 0 keep the loop going. Any other code ends
                // the wait and is returned to the caller.
                if (code != FTR_ERROR_EMPTY_FRAME && code != FTR_ERROR_MOVABLE_FINGER && code != 0)
                    return null; // a real error, not "no finger yet"
                Thread.Sleep(60);
            }
            // Reached only when the time runs out. Describe turns 1460 into its waiting-for-finger
            // message.
            code = 1460;
            return null;
        }

        public void Dispose() { Close(); }
    }
}
