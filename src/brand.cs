/*
 * Paints a brand lockup: each mark is a set of polygons drawn in a fixed design space, and each
 * wordmark is a set of outline polygons read from an embedded resource. Both are scaled to fit a
 * target rectangle by keeping their aspect ratio and centring them with Fit. Lockup stacks a large
 * mark and wordmark above a small pair, sizing both from the screen DPI. Every drawing routine
 * saves and restores the Graphics state, so its transforms and smoothing never reach the caller.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace PrireLix {
    internal static class Brand {
        internal sealed class Lockup : Control {
            internal Lockup() {
                // Double buffering with all painting in WM_PAINT stops flicker, and ResizeRedraw
                // repaints the whole control whenever its size changes.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                    ControlStyles.OptimizedDoubleBuffer, true);
                Size = new Size(260, 64);
                MinimumSize = new Size(190, 64);
                AccessibleName = "PrireLix";
            }
            protected override void OnPaint(PaintEventArgs e) {
                base.OnPaint(e);
                // Layout numbers are given at 96 DPI, so at 144 DPI the scale is 1.5 and the first
                // mark becomes 66 by 60 pixels.
                var scale = e.Graphics.DpiX / 96f;
                DrawMark(e.Graphics, new RectangleF(0,  12 * scale, 44 * scale, 40 * scale), false, false);
                DrawWordmarkTail(e.Graphics, new RectangleF(46 * scale, 16 * scale, 108 * scale, 35 * scale), false,
                    Color.FromArgb(9, 9, 12));
                DrawMark(e.Graphics, new RectangleF(0,  56 * scale, 18 * scale, 17 * scale),  true,  false);
                DrawWordmarkTail(e.Graphics, new RectangleF(20 * scale, 59 * scale, 75 * scale, 14 * scale), true,
                    Color.FromArgb(40, 27, 53));
            }
        }

        private static PointF p(float x, float y) { return new PointF(x, y); }

        /// <summary>
        /// The polygons are in a 168 by 148 design space, and DrawMark relies on that size. The
        /// order of polygons matches RetainColors, so index 2 is the one given the horizontal
        /// gradient.
        /// </summary>
        internal static readonly PointF[][] Retain = {
            new[]{p(0,35),p(46,35),p(46,121),p(0,148)},
            new[]{p(118,35),p(153,35),p(153,60),p(114,90),p(86,63)},
            new[]{p(0,35),p(43,0),p(119,0),p(153,35)},
            new[]{p(86,63),p(168,139),p(105,139),p(52,90)}
        };
        internal static readonly PointF[][] Dradetec = {
            new[]{p(0,29),p(47,66),p(47,114),p(0,144)},
            new[]{p(110,23),p(153,0),p(153,103),p(110,132)},
            new[]{p(0,29),p(47,0),p(153,103),p(110,132)},
            new[]{p(110,61),p(153,103),p(110,132)}
        };
        /// <summary>
        /// These three polygons are filled white only, so they need no colour table. Their 136 by
        /// 127 extent must match DrawMark.
        /// </summary>
        internal static readonly PointF[][] RetainWhite = {
            new[]{p(0,30),p(35,0),p(97,0),p(125,29),p(125,51),p(94,78),p(70,54),p(96,31)},
            new[]{p(0,33),p(37,33),p(37,104),p(0,127)},
            new[]{p(70,54),p(136,120),p(86,120),p(43,76)}
        };
        internal static readonly string[][] RetainColors = {
            new[]{"#601384","#741B9D"}, new[]{"#74199D","#601284"}, new[]{"#AC3FD9","#811AAC"}, new[]{"#BD59EC","#AB32DC"}
        };
        internal static readonly string[][] DradetecColors = {
            new[]{"#5E1281","#741B9D"}, new[]{"#811FA9","#621185"}, new[]{"#BD52EB","#A026D0"}, new[]{"#C76BF3","#AB3BDB"}
        };

        /// <summary>
        /// Scales uniformly by the smaller ratio and centres the result. For example, bounds of 44
        /// by 40 at (0,12) with a 168 by 148 design give a scale of about 0.262, a size of 44 by
        /// 38.8, and a top of about 12.6.
        /// </summary>
        internal static RectangleF Fit(RectangleF bounds, float width, float height) {
            var scale = Math.Min(bounds.Width / width, bounds.Height / height);
            return new RectangleF(bounds.X + (bounds.Width - width * scale) / 2, bounds.Y + (bounds.Height - height * scale) / 2,
                width * scale, height * scale);
        }
        internal static void DrawMark(Graphics g, RectangleF bounds, bool company, bool white) {
            // When company is set it takes priority, so its polygons are used even if white is set
            // too.
            var marks = company ? Dradetec : white ? RetainWhite : Retain;
            float width = company ? 153 : white ? 136 : 168, height = company ? 144 : white ? 127 : 148;
            var target = Fit(bounds, width, height); var state = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias; g.TranslateTransform(target.X, target.Y);
            g.ScaleTransform(target.Width / width, target.Height / height);
            var colors = company ? DradetecColors : RetainColors;
            for (var index = 0; index < marks.Length; index++) {
                if (white) using (var brush = new SolidBrush(Color.White)) g.FillPolygon(brush, marks[index]);
                else {
                    // Polygon 2 gets a gradient toward (width, 35), and the other polygons get one
                    // that runs past the bottom edge.
                    var end = index == 2 ? new PointF(width, 35) : new PointF(width * .3f, height * 1.2f);
                    using (var brush = new LinearGradientBrush(PointF.Empty, end,
                        ColorTranslator.FromHtml(colors[index][0]), ColorTranslator.FromHtml(colors[index][1])))
                        g.FillPolygon(brush, marks[index]);
                }
            }
            g.Restore(state);
        }
        private static GraphicsPath LoadWordmark(string name, int startX) {
            var path = new GraphicsPath();
            // The resource is read as text. Each line holds one polygon made of space-separated
            // "x,y" pairs, parsed with invariant culture so commas never act as decimal
            // separators.
            using (var stream = typeof(Brand).Assembly.GetManifestResourceStream("Dradetec." + name + ".outline")) using (var reader = new StreamReader(stream))
                for (string line; (line = reader.ReadLine()) != null; ) {
                    var tokens = line.Split(' '); var points = new PointF[tokens.Length];
                    for (int index = 0; index < tokens.Length; index++) {
                        var xy = tokens[index].Split(',');
                        points[index] = new PointF(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture));
                    }
                    // A polygon is kept only if every point lies at or right of startX, so only
                    // the part of the wordmark after that x survives.
                    if (Array.TrueForAll(points, pt => pt.X >= startX)) path.AddPolygon(points);
                }
            return path;
        }
        private static void DrawWordmarkTail(Graphics g, RectangleF bounds, bool company, Color color) {
            using (var path = LoadWordmark(company ? "dradetec" : "retain", company ? 62 : 57)) {
                // The bounds are measured after filtering, so the kept part of the wordmark fills
                // the box by itself.
                var source = path.GetBounds(); var target = Fit(bounds, source.Width, source.Height);
                // Matrix calls prepend by default, so points are first shifted to the origin, then
                // scaled, then moved to the target corner.
                using (var fit = new Matrix()) {
                    fit.Translate(target.X, target.Y);
                    fit.Scale(target.Width / source.Width, target.Height / source.Height);
                    fit.Translate(-source.X, -source.Y);
                    path.Transform(fit);
                }
                var state = g.Save();
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var brush = new SolidBrush(color)) g.FillPath(brush, path);
                g.Restore(state);
            }
        }
        internal static System.Drawing.Icon AppIcon {
            get {
                // The icon is cloned before the stream and the original are disposed. The caller
                // owns the returned clone.
                using (var stream = typeof(Brand).Assembly.GetManifestResourceStream("PrireLix.ico"))
                using (var icon = new System.Drawing.Icon(stream)) return (System.Drawing.Icon)icon.Clone();
            }
        }
    }
}
