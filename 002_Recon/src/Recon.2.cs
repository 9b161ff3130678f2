/*
 * Starts the companion and holds its test entry points and live-capture plumbing. Main picks a
 * test or diagnostic mode from the command-line flags; otherwise it takes a named mutex for the
 * chosen data folder and runs MainForm over a Store. SelfTest builds a synthetic OCR grid to check
 * Util.Suggest, then checks a Store save and reload in a temporary folder, and writes a report.
 * LivePipe keeps a PowerShell worker running and trades one JSON line per request for one JSON
 * line per reply, read into LiveReply. LiveNative wraps the Win32 and Direct3D calls used to
 * create capture objects, match a window to the expected process, and turn raw BGRA frames into
 * cropped PNG or JPEG bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;

namespace Recon
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // Flags may appear anywhere in args and are tested in this order, so the first match
            // wins. The optional output path is read from args[1], so it only applies when the
            // flag is args[0]: `--sync-tests out.txt` writes to out.txt.
            if (args.Contains("--pair-stdin"))
                return SyncChecks.ImportPairing();

            if (args.Contains("--sync-tests"))
                return SyncChecks.Run(args.Length > 1 ? args[1] : "sync-test-results.txt");

            if (args.Contains("--self-test"))
                return SelfTest.Run(args);

            if (args.Contains("--feed-tests"))
                return FeedChecks.Run(args.Length > 1 ? args[1] : "feed-test-results.txt");

            if (args.Contains("--row-tests"))
                return RowChecks.Run(args.Length > 1 ? args[1] : "row-test-results.txt");

            if (args.Contains("--smooth-tests"))
                return SmoothChecks.Run(args.Length > 1 ? args[1] : "smooth-test-results.txt");

            if (args.Contains("--fixture-test"))
                return SmoothChecks.Fixture(args);

            if (args.Contains("--live-tests"))
                return LiveChecks.Run(args.Length > 1 ? args[1] : "live-test-results.txt");

            if (args.Contains("--ui-snapshot"))
                return LiveChecks.Render(args.Length > 1 ? args[1] : "ui-snapshot.png");

            // --data-dir replaces the default folder and is resolved with GetFullPath, so a
            // relative and an absolute spelling of one folder hash to the same mutex name below.
            string dataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WardogsReconCompanion");
            int dataDirIndex = Array.IndexOf(args, "--data-dir");
            if (dataDirIndex >= 0 && dataDirIndex + 1 < args.Length)
                dataDir = Path.GetFullPath(args[dataDirIndex + 1]);

            // One companion may own each local RECON store at a time.
            string instanceName = "Local\\WardogsReconCompanion-" + Util.Hash(Encoding.UTF8.GetBytes(dataDir)).Substring(0, 16);
            // The Local\ prefix limits the mutex to the current session. The first 16 characters
            // of the folder's hash keep the name distinct for each store.
            using (Mutex singleInstance = new Mutex(false, instanceName))
            {
                // Tracks whether this process acquired the mutex, so finally releases only what it
                // holds. Releasing an unowned mutex throws.
                bool owned = false;
                try
                {
                    try
                    {
                        // A zero timeout makes a second copy fail at once instead of waiting for
                        // the first to exit.
                        owned = singleInstance.WaitOne(0);
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex means a previous owner exited without releasing it.
                        // The wait still grants ownership, so startup goes on.
                        owned = true;
                    }
                    if (!owned)
                    {
                        MessageBox.Show("RECON is already running. Open it from the system tray.", "RECON");
                        // finally still runs here, but owned is false, so nothing is released.
                        return 1;
                    }
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // Store is built inside the try, so a load failure reaches the error dialog
                    // with exit code 2 and the mutex is still released.
                    Store store = new Store(dataDir);
                    // Application.Run blocks until the main form closes. The --play flag is passed
                    // through as a boolean.
                    Application.Run(new MainForm(store, args.Contains("--play")));
                    return 0;
                }
                catch (Exception ex)
                {
                    // Exit codes are 0 for a normal close, 1 when another copy holds the store,
                    // and 2 for a startup failure.
                    MessageBox.Show(ex.ToString(),
                        "RECON startup failed. Existing data was not intentionally removed.");
                    return 2;
                }
                finally
                {
                    if (owned) singleInstance.ReleaseMutex();
                }
            }
        }
    }

    public static class SelfTest
    {
        /// <summary>
        /// The first failing check throws, so later checks never run and the report lists only the
        /// passes before the failure.
        /// </summary>
        static void Require(bool ok, string label, List<string> passed)
        {
            if (!ok) throw new Exception("FAIL: " + label);
            passed.Add("PASS: " + label);
        }

        public static int Run(string[] args)
        {
            List<string> passed = new List<string>();
            // The report goes next to the executable unless --report names another path.
            string reportPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self-test-results.txt");
            int reportIndex = Array.IndexOf(args, "--report");
            if (reportIndex >= 0 && reportIndex + 1 < args.Length)
                reportPath = args[reportIndex + 1];

            // A fresh temporary folder for the Store checks, removed in finally whether the run
            // passes or fails.
            string dir = Path.Combine(Path.GetTempPath(), "ReconTest-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Five columns 200 apart, with headers at Y=20 and values at Y=100. Each value is
                // offset 20 and is half as wide, so the centers line up: column 1 has both centers
                // at 240.
                OcrResult ocr = new OcrResult { Ok = true };
                string[] headers = { "Player", "Kills", "Deaths", "Assists", "Score" };
                string[] values = { "RECON_TEST", "24", "8", "6", "3200" };
                for (int i = 0; i < 5; i++)
                {
                    double x = i * 200;
                    ocr.Words.Add(new Word { Text = headers[i], X = x, Y = 20, W = 80, H = 20 });
                    ocr.Words.Add(new Word { Text = values[i], X = x + 20, Y = 100, W = 40, H = 20 });
                }
                Dictionary<string, int> mapped = Util.Suggest(ocr, "RECON_TEST");
                // The Player column yields no number, so four entries are expected, with Kills at
                // 24 and Deaths at 8.
                Require(mapped.Count == 4 && mapped["Kills"] == 24 && mapped["Deaths"] == 8, "explicit header mapping", passed);
                Require(Util.Suggest(ocr, "another_player").Count == 0, "unknown player is not guessed", passed);
                // A second word with the player's name at Y=170 gives two candidate rows, so no
                // values should be suggested.
                ocr.Words.Add(new Word { Text = "RECON_TEST", X = 20, Y = 170, W = 40, H = 20 });
                Require(Util.Suggest(ocr, "RECON_TEST").Count == 0, "ambiguous player row rejected", passed);
                // Removes that extra row (it is the last word added) so the later checks see a
                // single match again.
                ocr.Words.RemoveAt(ocr.Words.Count - 1);
                ocr.Words.RemoveAll(w => w.Text == "Deaths");
                Require(!Util.Suggest(ocr, "RECON_TEST").ContainsKey("Deaths"), "missing header stays unknown", passed);
                Require(Util.Hash(Encoding.UTF8.GetBytes("image")) == Util.Hash(Encoding.UTF8.GetBytes("image")), "duplicate evidence hash stable", passed);

                // The second Save of the same record should leave the previous state as a .bak
                // file. A fresh Store must then read back Kills 25 and Deaths null.
                Store s = new Store(dir);
                s.Data.Matches.Add(new MatchRecord { Id = "same", Kills = 24, Deaths = null, Player = "RECON_TEST" });
                s.Save();
                s.Data.Matches[0].Kills = 25;
                s.Save();
                Store s2 = new Store(dir);
                Require(s2.Data.Matches.Count == 1 && s2.Data.Matches[0].Kills == 25 && s2.Data.Matches[0].Deaths == null, "save, update, and null roundtrip", passed);
                Require(File.Exists(s.StatePath + ".bak"), "atomic save preserves previous backup", passed);

                // This session has LastSeenUtc but no EndedUtc. After a reload, Store is expected
                // to fill EndedUtc from the last observation.
                s2.Data.Sessions.Add(new GameSession { Id = "session", StartedUtc = "2026-09-30T10:00:00Z", LastSeenUtc = "2026-09-30T10:10:00Z" });
                s2.Save();
                Store s3 = new Store(dir);
                Require(s3.Data.Sessions[0].EndedUtc == "2026-09-30T10:10:00Z", "interrupted session uses last observation", passed);

                // The count matches the eight Require calls above and must be updated by hand when
                // checks change.
                passed.Add("All 8 checks passed. No game data was used.");
                File.WriteAllLines(reportPath, passed);
                return 0;
            }
            catch (Exception ex)
            {
                passed.Add(ex.ToString());
                File.WriteAllLines(reportPath, passed);
                // Exit code 3 marks a failure. The report still holds the passes and the exception
                // text.
                return 3;
            }
            finally
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }
    }

    /// <summary>
    /// Holds one reply line from the live worker after Store.Json deserializes it.
    /// </summary>
    public sealed class LiveReply
    {
        public bool Ok;
        public string Status;
        public string Error;
        public string Preview;
        public string Stamp;
        public string Utc;
        public string BoardImage;
        public string FeedImage;
        public int Width;
        public int Height;
        public OcrResult Board;
        public OcrResult Feed;
        public TargetRowRead TargetBoard;
        public TargetFeedRead TargetFeed;
    }

    // Keeps PowerShell alive between captures, so scanning costs one round trip instead of process startup.
    public class LivePipe : IDisposable
    {
        /// <summary>
        /// The single worker process. It is null before Start and after Dispose, and Send refuses
        /// to run while it is null.
        /// </summary>
        Process process;

        public Task<LiveReply> Start(bool test) { return Start(test, false); }

        /// <summary>
        /// Launches the worker and returns its first output line as the start reply, under the same
        /// 30-second limit as later replies.
        /// </summary>
        public async Task<LiveReply> Start(bool test, bool captureOnly)
        {
            // Launch PowerShell directly, without a shell, so its streams can be redirected.
            string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe");
            // The assembly path and this process's id are passed to LiveWorker.ps1, which must sit
            // in a src folder beside the executable. -SelfTest and -CaptureOnly are added only
            // when requested.
            string assembly = Assembly.GetExecutingAssembly().Location;
            ProcessStartInfo info = new ProcessStartInfo(powershell,
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" +
                Path.Combine(Path.GetDirectoryName(assembly), "src", "LiveWorker.ps1") +
                "\" -AssemblyPath \"" + assembly + "\" -ParentId " + Process.GetCurrentProcess().Id +
                (test ? " -SelfTest" : "") + (captureOnly ? " -CaptureOnly" : ""));
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            // Both streams are decoded as UTF-8 so the JSON text is read the same way on every
            // system.
            info.StandardOutputEncoding = Encoding.UTF8;
            info.StandardErrorEncoding = Encoding.UTF8;
            process = Process.Start(info);
            // stderr is drained and discarded in the background. An unread stderr pipe could fill
            // and block the worker.
            process.ErrorDataReceived += delegate { };
            process.BeginErrorReadLine();
            return await Receive();
        }

        /// <summary>
        /// Writes one request line and reads one reply line. Calls must not overlap, because two
        /// pending reads on the same stdout could take each other's replies.
        /// </summary>
        public async Task<LiveReply> Send(object request)
        {
            if (process == null || process.HasExited) throw new IOException("Live reader is not running.");
            await process.StandardInput.WriteLineAsync(Store.Json().Serialize(request));
            await process.StandardInput.FlushAsync();
            return await Receive();
        }

        async Task<LiveReply> Receive()
        {
            // The read races a 30000 ms delay. On a timeout the worker is disposed, so Send then
            // throws "not running" until Start is called again.
            Task<string> reply = process.StandardOutput.ReadLineAsync();
            Task done = await Task.WhenAny(reply, Task.Delay(30000));
            if (done != reply)
            {
                Dispose();
                throw new TimeoutException("Live reader timed out. Capture stopped; restart Live tracking.");
            }
            string line = await reply;
            // A null line means the worker closed stdout. An empty line is treated the same way.
            if (String.IsNullOrEmpty(line))
                throw new IOException("Live reader stopped unexpectedly.");
            return Store.Json().Deserialize<LiveReply>(line);
        }

        public void Dispose()
        {
            // The field is cleared first, so a repeated Dispose, or the timeout path in Receive,
            // finds nothing left to shut down.
            Process p = process;
            process = null;
            if (p == null) return;
            try
            {
                if (!p.HasExited)
                {
                    // Sends quit through the same line protocol and closes stdin, then allows one
                    // second before killing the process.
                    p.StandardInput.WriteLine("{\"Cmd\":\"quit\"}");
                    p.StandardInput.Close();
                    if (!p.WaitForExit(1000)) p.Kill();
                }
            }
            catch { }
            finally
            {
                p.Dispose();
            }
        }
    }

    public static class LiveNative
    {
        /// <summary>
        /// The methods of an IUnknown-based COM interface map to the native vtable by position, so
        /// their order must not change.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
        interface CaptureInterop
        {
            IntPtr CreateForWindow(IntPtr window, ref Guid iid);
            IntPtr CreateForMonitor(IntPtr monitor, ref Guid iid);
        }

        [DllImport("d3d11.dll", ExactSpelling = true)]
        static extern int D3D11CreateDevice(IntPtr adapter, uint driverType, IntPtr software, uint flags,
            IntPtr levels, uint count, uint sdk, out IntPtr device, out uint level, out IntPtr context);

        [DllImport("d3d11.dll", ExactSpelling = true)]
        static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr device, out IntPtr result);

        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr window);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr window);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);

        /// <summary>
        /// The cast queries the factory for this interface. The raw pointer is released once
        /// wrapped, because the wrapper keeps its own reference.
        /// </summary>
        public static object CreateItem(object factory, IntPtr window)
        {
            Guid itemInterface = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");
            IntPtr raw = ((CaptureInterop)factory).CreateForWindow(window, ref itemInterface);
            try { return Marshal.GetObjectForIUnknown(raw); }
            finally { Marshal.Release(raw); }
        }

        /// <summary>
        /// Creates a Direct3D device, queries it for a second interface and wraps the result as a
        /// managed object. Every raw pointer is released in finally. If a step fails,
        /// ThrowExceptionForHR throws and only the pointers obtained so far are released.
        /// </summary>
        public static object CreateDevice()
        {
            const uint hardware = 1, bgra = 0x20, readable = 7;
            IntPtr device = IntPtr.Zero, context = IntPtr.Zero, dxgi = IntPtr.Zero, direct = IntPtr.Zero;
            try
            {
                uint level;
                Marshal.ThrowExceptionForHR(D3D11CreateDevice(IntPtr.Zero, hardware, IntPtr.Zero, bgra, IntPtr.Zero, 0, readable, out device, out level, out context));
                Guid dxgiIid = new Guid("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
                Marshal.ThrowExceptionForHR(Marshal.QueryInterface(device, ref dxgiIid, out dxgi));
                Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi, out direct));
                return Marshal.GetObjectForIUnknown(direct);
            }
            finally
            {
                if (direct != IntPtr.Zero) Marshal.Release(direct);
                if (dxgi != IntPtr.Zero) Marshal.Release(dxgi);
                if (context != IntPtr.Zero) Marshal.Release(context);
                if (device != IntPtr.Zero) Marshal.Release(device);
            }
        }

        /// <summary>
        /// The window must exist, be visible, not be minimized and belong to expectedPid. In test
        /// mode its owner must also be parentPid; otherwise the owner must run under one of the
        /// three names FindGameWindow searches. Any lookup error, such as the process exiting,
        /// returns false.
        /// </summary>
        public static bool AllowedWindow(long hwnd, int expectedPid, int parentPid, bool test)
        {
            IntPtr window = new IntPtr(hwnd);
            if (!IsWindow(window) || !IsWindowVisible(window) || IsIconic(window))
                return false;
            uint pid; GetWindowThreadProcessId(window, out pid);
            if (pid != expectedPid)
                return false;
            try
            {
                using (Process p = Process.GetProcessById((int)pid))
                    return test ? pid == parentPid :
                        p.ProcessName == "WardogsClient-Win64-Shipping" || p.ProcessName == "WardogsClient" || p.ProcessName == "Wardogs";
            }
            catch { return false; }
        }

        /// <summary>
        /// Names are tried in order, and the first process whose main window is visible and not
        /// minimized is returned with its pid. When none qualifies, both the handle and pid are 0.
        /// </summary>
        public static long FindGameWindow(out int pid)
        {
            pid = 0;
            foreach (string name in new[] { "WardogsClient-Win64-Shipping", "WardogsClient", "Wardogs" })
                foreach (Process p in Process.GetProcessesByName(name))
                    using (p)
                    {
                        IntPtr window = p.MainWindowHandle;
                        if (window != IntPtr.Zero && IsWindowVisible(window) && !IsIconic(window))
                        {
                            pid = p.Id;
                            return window.ToInt64();
                        }
                    }
            return 0;
        }

        public static Bitmap FromBgra(byte[] bytes, int w, int h)
        {
            // The sizes are multiplied as long so they cannot overflow int. The buffer must hold
            // exactly four bytes per pixel, for example 8,294,400 bytes at 1920x1080, and at most
            // 32,000,000 pixels are accepted.
            if (w < 1 || h < 1 || (long)w * h > 32000000L || bytes.Length != (long)w * h * 4L)
                throw new InvalidDataException("Unexpected capture size.");
            Bitmap bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            System.Drawing.Imaging.BitmapData data = bmp.LockBits(new Rectangle(0, 0, w, h),
                System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                // Each row is copied to Scan0 plus y times Stride, so the copy does not rely on
                // the bitmap's stride equaling w*4.
                for (int y = 0; y < h; y++)
                    Marshal.Copy(bytes, y * w * 4, IntPtr.Add(data.Scan0, y * data.Stride), w * 4);
            }
            finally { bmp.UnlockBits(data); }
            return bmp;
        }

        /// <summary>
        /// x, y, w and h are fractions of the frame. Each crop edge is clamped so the crop stays
        /// inside the frame and is at least one pixel.
        /// </summary>
        public static byte[] ImageBytes(Bitmap frame, double x, double y, double w, double h, int maxWidth, bool jpeg)
        {
            int left = Math.Max(0, Math.Min(frame.Width - 1, (int)(x * frame.Width)));
            int top = Math.Max(0, Math.Min(frame.Height - 1, (int)(y * frame.Height)));
            int cropW = Math.Max(1, Math.Min(frame.Width - left, (int)(w * frame.Width)));
            int cropH = Math.Max(1, Math.Min(frame.Height - top, (int)(h * frame.Height)));
            // Bound the intermediate Bitmap/JPEG work before allocation.
            double scale = Math.Min(jpeg ? 1.0 : 2.0, (double)maxWidth / cropW);
            scale = Math.Min(scale, 2600.0 / cropH);
            using (Bitmap image = new Bitmap(Math.Max(1, (int)(cropW * scale)), Math.Max(1, (int)(cropH * scale)),
                System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics graphics = Graphics.FromImage(image))
                {
                    // Any pixels left uncovered by the scaled draw stay black.
                    graphics.Clear(Color.Black);
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(frame, new Rectangle(0, 0, image.Width, image.Height),
                        new Rectangle(left, top, cropW, cropH), GraphicsUnit.Pixel);
                }
                using (MemoryStream stream = new MemoryStream())
                {
                    image.Save(stream, jpeg ? System.Drawing.Imaging.ImageFormat.Jpeg : System.Drawing.Imaging.ImageFormat.Png);
                    return stream.ToArray();
                }
            }
        }
    }
}
