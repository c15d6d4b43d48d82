/*
 * Draws a speech-bubble style icon as vector geometry and, when run through Main, turns it into
 * PNG and ICO files. Image builds a frozen DrawingImage on a 256-unit canvas. Main scales that
 * drawing to each size, encodes each size as a PNG, saves the 256 px PNG on its own, and packs
 * every PNG into one multi-resolution icon. TrayIcon reads an icon back from an embedded resource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

internal static class IconAssets
{
    // Geometry is normalized to a 256px grid. DrawingGroup scaling keeps the
    // same vector look at every icon size and in the bubble variant.
    internal static DrawingImage Image(bool bubble = false)
    {
        var g = new DrawingGroup();
        using (var c = g.Open())
        {
            // The transparent square fixes the drawing's bounds to the full 256x256 canvas.
            // Without it, the bounds would shrink to the visible shapes and shift the icon when it
            // is drawn into a rect.
            c.DrawRectangle(Brushes.Transparent, null, new Rect(0,0,256,256));
            c.PushTransform(new MatrixTransform(1.38,0,0,1.38,-42,-49));
            var silver = new LinearGradientBrush(bubble ? Color.FromRgb(151,160,181) : Color.FromRgb(155,164,186),
                                                 bubble ? Color.FromRgb(102,115,143) : Color.FromRgb(105,118,147), 45);
            c.DrawRoundedRectangle(silver, null, new Rect(91,68,105,82),12,12);
            c.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(140,255,255,255)),3), new Point(98,88), new Point(189,88));
            foreach (double x in new double[]{103,113,123})
                c.DrawEllipse(new SolidColorBrush(Color.FromArgb(200,255,255,255)), null, new Point(x,79),2,2);
            var white = new LinearGradientBrush(bubble ? Color.FromRgb(248,249,249) : Color.FromRgb(254,255,255),
                                                bubble ? Color.FromRgb(218,224,235) : Color.FromRgb(224,230,241), 45);
            if (!bubble) c.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(25,62,73,101)), null, new Rect(55,101,112,87),24,24);
            c.DrawRoundedRectangle(white, new Pen(new SolidColorBrush(Color.FromRgb(247,249,253)),2), new Rect(51,93,112,87),24,24);
            c.DrawGeometry(white, null, Geometry.Parse("M 70,161 L 64,197 L 103,169 Z"));
            var blue = new SolidColorBrush(Color.FromRgb(108,123,154));
            foreach (double x in new double[]{82,107,132}) c.DrawEllipse(blue, null, new Point(x,136),6,6);
            c.Pop();
        }
        // Freezing makes the drawing immutable, so it can be shared and used from any thread.
        g.Freeze();
        return new DrawingImage(g);
    }
    internal static System.Drawing.Icon TrayIcon()
    {
        using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ChatOverlay.ico"))
            return (System.Drawing.Icon)new System.Drawing.Icon(s).Clone();
    }
    [STAThread]
    public static void Main(string[] args)
    {
        string dir = args.Length > 0 ? args[0] : "assets";
        Directory.CreateDirectory(dir);
        var images = new List<byte[]>();
        var sizes = new[]{16,24,32,48,64,128,256};
        foreach (int size in sizes)
        {
            var visual = new DrawingVisual();
            using (var c = visual.RenderOpen())
            {
                // Scales the 256-unit drawing down to the target size, for example 16/256 = 0.0625
                // for the 16 px frame.
                c.PushTransform(new ScaleTransform(size/256.0, size/256.0));
                c.DrawImage(Image(), new Rect(0,0,256,256));
                c.Pop();
            }
            var bitmap = new RenderTargetBitmap(size,size,96,96,PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var m = new MemoryStream()) { encoder.Save(m); images.Add(m.ToArray());
                if (size == 256) File.WriteAllBytes(Path.Combine(dir,"ChatOverlay.png"), m.ToArray()); }
        }
        using (var f = new BinaryWriter(File.Create(Path.Combine(dir,"ChatOverlay.ico"))))
        {
            // ICO header: reserved 0, type 1 for an icon, then the image count.
            f.Write((ushort)0); f.Write((ushort)1); f.Write((ushort)sizes.Length);
            // Image data begins after the 6-byte header and one 16-byte directory entry per size,
            // so 6 + 16*7 = 118 for the seven sizes.
            int offset = 6 + 16*sizes.Length;
            for (int i=0;i<sizes.Length;i++) {
                // Width and height are single bytes, so 256 is written as 0 as the ICO format
                // defines. The colour count and reserved bytes are zero.
                f.Write((byte)(sizes[i]==256?0:sizes[i])); f.Write((byte)(sizes[i]==256?0:sizes[i])); f.Write((byte)0); f.Write((byte)0);
                // Planes 1 and 32 bits per pixel come next, then each PNG's length and offset. The
                // offset advances by each length, matching the order in which the images are
                // written below.
                f.Write((ushort)1); f.Write((ushort)32); f.Write(images[i].Length); f.Write(offset); offset += images[i].Length; }
            foreach (var image in images) f.Write(image);
        }
    }
}
