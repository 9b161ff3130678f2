/*
 * A second self-check suite aimed at board parsing on a fixed synthetic roster, splitting feed
 * lines without a screen divider, deserializing the crop reply JSON, and default area bounds. Run
 * writes PASS lines and returns 0, or 4 with the exception at the first failure. Fixture is a
 * separate entry point that runs the board parser on a reply saved as JSON and writes the values
 * to an output file, returning 0 or 5.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;

namespace Recon {
    public static class SmoothChecks {
        static void Check(bool ok, string label, List<string> log) {
            if (!ok) throw new Exception("FAIL: " + label);
            log.Add("PASS: " + label);
        }
        /// <summary>
        /// Every fixture word is 10 high, so words on the same y share a line.
        /// </summary>
        static Word W(string text, double x, double y, double width) { return new Word { Text = text, X = x, Y = y, W = width, H = 10 }; }
        /// <summary>
        /// Headers sit on y=150, and four rows follow 110 px apart from y=200. Each row starts with
        /// a number at x=222 left of the name, and each zero sits slightly left of its header. The
        /// fourth row, at y=530, is the target player.
        /// </summary>
        static OcrResult BoardFixture() {
            var ocr = new OcrResult { Ok = true };
            ocr.Words.AddRange(new[] { W("Players", 430, 150, 35), W("Kills", 641, 150, 27), W("Assists", 711, 150, 35), W("Deaths", 793, 150, 32), W("Revives", 871, 150, 35) });
            for (int r = 0; r < 4; r++) {
                double y = 200 + r * 110;
                ocr.Words.AddRange(new[] { W("122", 222, y, 16), W(r == 3 ? "Kestrel" : "Player" + r, 260, y, 70), W("0", 623, y, 6), W("0", 704, y, 6), W("0", 785, y, 6), W("0", 866, y, 6) });
            }
            return ocr;
        }
        public static int Run(string report) {
            var log = new List<string>();
            try {
                var cfg = new LiveConfig { Columns = LiveConfig.WardogsColumns() };
                var ocr = BoardFixture();
                var values = LiveParser.Board(ocr, "Kestrel", 1100, cfg);
                Check(values.Count == 4 && values["Kills"] == 0 && values["Deaths"] == 0 && values["Assists"] == 0 && values["Revives"] == 0,
                    "WARDOGS-shaped fixture maps all four zero columns, not level 122", log);
                // The stray "A" is placed at x=222 on the row at y=480, inside the roster.
                ocr.Words.Add(W("A", 222, 480, 9));
                values = LiveParser.Board(ocr, "Kestrel", 1100, cfg);
                Check(values["Assists"] == 0, "random A in a player row cannot become the assists heading", log);
                // .2018 of a 1100-wide image is about x=222, far from the visible Assists header
                // at x=711, so the visible labels must win.
                cfg.Columns["Assists"] = .2018;
                values = LiveParser.Board(ocr, "Kestrel", 1100, cfg);
                Check(values["Assists"] == 0, "coherent visible labels override obsolete calibration", log);
                // Removing the Deaths header forces the calibrated columns, which are reset to
                // defaults first.
                ocr.Words.RemoveAll(w => w.Text == "Deaths");
                cfg.Columns = LiveConfig.WardogsColumns();
                values = LiveParser.Board(ocr, "Kestrel", 1100, cfg);
                Check(values.Count == 4 && values["Deaths"] == 0, "calibrated fallback requires and reads a multirow roster", log);
                ocr.Words.RemoveAll(w => w.Text.StartsWith("Player"));
                Check(LiveParser.Board(ocr, "MissingPlayer", 1100, cfg).Count == 0, "no exact player row means no stats", log);

                // The feed cases use gaps between word boxes. Case 1 has a 55 px gap with the name
                // on the right, case 2 a 52 px gap with the name on the left. Case 3 has two gaps,
                // 47 and 45, and case 4 only 3.
                var noSeparator = new OcrResult { Ok = true };
                noSeparator.Words.AddRange(new[] { W("Opponent", 25, 500, 60), W("Kestrel", 140, 500, 68) });
                var feed = LiveParser.FeedRows(noSeparator, "Kestrel", 2560, cfg);
                Check(feed.Count == 1 && feed[0].Kind == "Possible death", "short killer name: victim is not mistaken for killer by a midpoint", log);
                noSeparator.Words.Clear();
                noSeparator.Words.AddRange(new[] { W("Kestrel", 25, 500, 68), W("Opponent", 145, 500, 120) });
                feed = LiveParser.FeedRows(noSeparator, "Kestrel", 2560, cfg);
                Check(feed.Count == 1 && feed[0].Kind == "Possible kill", "short feed line is parsed without a screen divider", log);
                noSeparator.Words.Clear();
                noSeparator.Words.AddRange(new[] { W("Kestrel", 25, 500, 68), W("Unclear", 140, 500, 45), W("Opponent", 230, 500, 70) });
                Check(LiveParser.FeedRows(noSeparator, "Kestrel", 2560, cfg).Count == 0, "two similar separator gaps are rejected rather than guessed", log);
                noSeparator.Words.Clear();
                noSeparator.Words.AddRange(new[] { W("Kestrel", 25, 500, 68), W("Opponent", 96, 500, 120) });
                Check(LiveParser.FeedRows(noSeparator, "Kestrel", 2560, cfg).Count == 0, "no visible separator space means no candidate", log);
                // The check only confirms that the string fields survive deserialization
                // unchanged.
                var reply = Store.Json().Deserialize<LiveReply>("{\"Ok\":true,\"BoardImage\":\"cG5n\",\"FeedImage\":\"cG5n\",\"Utc\":\"2026-10-01T00:00:00Z\"}");
                Check(reply.Ok && reply.BoardImage == "cG5n" && reply.FeedImage == "cG5n", "crop-only IPC metadata round trips", log);
                Check(cfg.Board.Valid() && cfg.Feed.Valid() && cfg.Feed.Y > .4 && cfg.Feed.W > .3, "default HUD regions include long feed entries and exclude chat", log);
                log.Add("All " + log.Count + " smooth-pipeline logic checks passed. Synthetic data only.");
                File.WriteAllLines(report, log);
                return 0;
            } catch (Exception e) { log.Add(e.ToString()); File.WriteAllLines(report, log); return 4; }
        }
        /// <summary>
        /// Expected arguments: args[1] is the input reply JSON, args[2] the player name and args[3]
        /// the output path.
        /// </summary>
        public static int Fixture(string[] args) {
            // Separate OCR-worker proof. It does not touch saved data or the game.
            try {
                // With fewer than four arguments, the error text goes to fixture-error.txt instead
                // of an output path.
                if (args.Length < 4) throw new ArgumentException("--fixture-test input.json player output.json");
                var input = Store.Json().Deserialize<LiveReply>(File.ReadAllText(args[1]));
                var cfg = new LiveConfig { Columns = LiveConfig.WardogsColumns() };
                var values = LiveParser.Board(input.Board, args[2], input.Width, cfg);
                // BoardRegistered is true only when the parser returned at least one value.
                File.WriteAllText(args[3], Store.Json().Serialize(new { Board = values, BoardRegistered = values.Count > 0, Width = input.Width, Note = "Read-only diagnostic. No saved match data was changed." }));
                return 0;
            } catch (Exception e) { File.WriteAllText(args.Length > 3 ? args[3] : "fixture-error.txt", e.ToString()); return 5; }
        }
    }
}
