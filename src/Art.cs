/*
 * The program's pictures, drawn in code from plain shapes so no image files ship: the logo (a
 * rounded square in the look's accent colour holding a record dot) for the window and the welcome
 * page, and the tray icon, whose dot is lit while recording and hollow otherwise. Gold is the
 * festive third look, with its red and gold.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace LiteClip {
    static class Art {
        [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr icon);

        static System.Drawing.Color Accent(bool gold) { return gold ? System.Drawing.Color.FromArgb(0xC8, 0x18, 0x2F) : System.Drawing.Color.FromArgb(0x4F, 0x6E, 0xF2); }
        static System.Drawing.Color Dot(bool gold) { return gold ? System.Drawing.Color.FromArgb(0xF2, 0xC1, 0x4E) : System.Drawing.Color.White; }

        public static Icon TrayIcon(bool gold, bool recording) {
            using (Bitmap bitmap = new Bitmap(32, 32))
            using (Graphics g = Graphics.FromImage(bitmap)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath square = Rounded(1, 1, 30, 30, 8))
                using (SolidBrush fill = new SolidBrush(recording ? Accent(gold) : System.Drawing.Color.FromArgb(0x56, 0x60, 0x73)))
                    g.FillPath(fill, square);
                using (SolidBrush dot = new SolidBrush(Dot(gold)))
                using (System.Drawing.Pen ring = new System.Drawing.Pen(Dot(gold), 3)) {
                    if (recording) g.FillEllipse(dot, 9, 9, 14, 14);
                    else g.DrawEllipse(ring, 10, 10, 12, 12);
                }
                // The icon made from the bitmap doesn't own its handle, so an owned copy is
                // returned and the handle freed; Ui disposes the copy.
                IntPtr handle = bitmap.GetHicon();
                try { return (Icon)Icon.FromHandle(handle).Clone(); }
                finally { DestroyIcon(handle); }
            }
        }

        static GraphicsPath Rounded(float x, float y, float width, float height, float radius) {
            GraphicsPath path = new GraphicsPath();
            path.AddArc(x, y, radius * 2, radius * 2, 180, 90);
            path.AddArc(x + width - radius * 2, y, radius * 2, radius * 2, 270, 90);
            path.AddArc(x + width - radius * 2, y + height - radius * 2, radius * 2, radius * 2, 0, 90);
            path.AddArc(x, y + height - radius * 2, radius * 2, radius * 2, 90, 90);
            path.CloseFigure();
            return path;
        }

        public static ImageSource Logo(bool gold) {
            System.Drawing.Color accent = Accent(gold), dot = Dot(gold);
            DrawingGroup group = new DrawingGroup();
            group.Children.Add(new GeometryDrawing(new SolidColorBrush(System.Windows.Media.Color.FromRgb(accent.R, accent.G, accent.B)), null,
                new RectangleGeometry(new Rect(0, 0, 64, 64), 16, 16)));
            group.Children.Add(new GeometryDrawing(new SolidColorBrush(System.Windows.Media.Color.FromRgb(dot.R, dot.G, dot.B)), null,
                new EllipseGeometry(new System.Windows.Point(32, 32), 13, 13)));
            DrawingImage image = new DrawingImage(group);
            image.Freeze();
            return image;
        }
    }
}
