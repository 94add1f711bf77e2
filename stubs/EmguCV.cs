// Stand-in for the part of Emgu CV 2.x that MainForm calls (no registry serves that library): own code
// with only the called members. Capture reads Motion JPEG AVI files; images are System.Drawing bitmaps.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Emgu.CV.CvEnum
{
    public enum FONT { CV_FONT_HERSHEY_DUPLEX }
    public enum CAP_PROP { CV_CAP_PROP_POS_MSEC }
}

namespace Emgu.CV.Structure
{
    public struct Bgr
    {
        public Color Color;
        public Bgr(Color color) { Color = color; }
    }

    public struct Gray { }

    public struct MCvFont
    {
        public double VScale;
        public MCvFont(FONT font, double hscale, double vscale) { VScale = vscale; }
    }

    public struct LineSegment2D
    {
        public Point P1, P2;
        public LineSegment2D(Point p1, Point p2) { P1 = p1; P2 = p2; }
    }

    public struct CircleF
    {
        public PointF Center;
        public float Radius;
        public CircleF(PointF center, float radius) { Center = center; Radius = radius; }
    }
}

namespace Emgu.CV
{
    /// <summary>
    /// Frames of a Motion JPEG AVI file: the file's RIFF chunks are walked once, each "..dc" chunk is one frame.
    /// </summary>
    public class Capture
    {
        readonly byte[] _file;
        readonly List<int> _frames = new List<int>();
        int _usPerFrame = 40000;
        int _next;

        public Capture(string fileName)
        {
            try
            {
                _file = File.ReadAllBytes(fileName);
                Walk(12, _file.Length);
            }
            catch (IOException) { }
            if (_frames.Count == 0)
                throw new NullReferenceException("Unable to create capture from " + fileName);
        }

        void Walk(int pos, int end)
        {
            while (pos + 8 <= end)
            {
                string id = Encoding.ASCII.GetString(_file, pos, 4);
                int size = BitConverter.ToInt32(_file, pos + 4);
                if (id == "LIST") Walk(pos + 12, pos + 8 + size);
                else if (id == "avih") _usPerFrame = BitConverter.ToInt32(_file, pos + 8);
                else if (id.EndsWith("dc")) _frames.Add(pos);
                pos += 8 + size + (size & 1);
            }
        }

        /// <summary>The next frame, or null after the last.</summary>
        public Image<Bgr, byte> QueryFrame()
        {
            if (_next >= _frames.Count) return null;
            int pos = _frames[_next++];
            using (MemoryStream jpeg = new MemoryStream(_file, pos + 8, BitConverter.ToInt32(_file, pos + 4)))
            using (System.Drawing.Image decoded = System.Drawing.Image.FromStream(jpeg))
                return new Image<Bgr, byte>(new Bitmap(decoded));
        }

        /// <summary>Moves to the frame shown at the given time in milliseconds.</summary>
        public void SetCaptureProperty(CAP_PROP property, double value)
        {
            _next = (int)(value * 1000 / _usPerFrame);
        }
    }

    public class Image<TColor, TDepth> : IDisposable where TColor : struct
    {
        public Bitmap Bitmap { get; private set; }

        public Image(Bitmap bitmap) { Bitmap = bitmap; }

        void Paint(Bgr color, int thickness, Action<Graphics, Pen> draw)
        {
            using (Graphics g = Graphics.FromImage(Bitmap))
            using (Pen pen = new Pen(color.Color, thickness))
                draw(g, pen);
        }

        public void Draw(Rectangle rect, Bgr color, int thickness) { Paint(color, thickness, (g, pen) => g.DrawRectangle(pen, rect)); }

        public void Draw(LineSegment2D line, Bgr color, int thickness) { Paint(color, thickness, (g, pen) => g.DrawLine(pen, line.P1, line.P2)); }

        public void Draw(CircleF circle, Bgr color, int thickness)
        {
            Paint(color, thickness, (g, pen) => g.DrawEllipse(pen, circle.Center.X - circle.Radius, circle.Center.Y - circle.Radius, 2 * circle.Radius, 2 * circle.Radius));
        }

        /// <summary>Writes the message with its baseline's left end at the given point.</summary>
        public void Draw(string message, ref MCvFont font, Point bottomLeft, Bgr color)
        {
            float size = 22 * (float)font.VScale;
            Paint(color, 1, (g, pen) =>
            {
                using (Font f = new Font(FontFamily.GenericSansSerif, size, GraphicsUnit.Pixel))
                using (Brush brush = new SolidBrush(color.Color))
                    g.DrawString(message, f, brush, bottomLeft.X, bottomLeft.Y - size);
            });
        }

        /// <summary>A gray copy (luminance in every channel); the only conversion MainForm asks for.</summary>
        public Image<TOtherColor, TOtherDepth> Convert<TOtherColor, TOtherDepth>() where TOtherColor : struct
        {
            float[] y = { 0.299f, 0.587f, 0.114f };
            Bitmap copy = new Bitmap(Bitmap.Width, Bitmap.Height);
            using (ImageAttributes gray = new ImageAttributes())
            using (Graphics g = Graphics.FromImage(copy))
            {
                gray.SetColorMatrix(new ColorMatrix(new[] { new[] { y[0], y[0], y[0], 0, 0 }, new[] { y[1], y[1], y[1], 0, 0 }, new[] { y[2], y[2], y[2], 0, 0 }, new[] { 0f, 0, 0, 1, 0 }, new[] { 0f, 0, 0, 0, 1 } }));
                g.DrawImage(Bitmap, new Rectangle(Point.Empty, copy.Size), 0, 0, copy.Width, copy.Height, GraphicsUnit.Pixel, gray);
            }
            return new Image<TOtherColor, TOtherDepth>(copy);
        }

        public void Dispose() { Bitmap.Dispose(); }
    }

    /// <summary>Holds the items of the sequences made on it until it is cleared.</summary>
    public class MemStorage : IDisposable
    {
        internal readonly List<IList> Blocks = new List<IList>();

        public void Clear()
        {
            foreach (IList block in Blocks) block.Clear();
            Blocks.Clear();
        }

        public void Dispose() { Clear(); }
    }

    public class Seq<T> : IEnumerable<T>
    {
        readonly List<T> _items = new List<T>();

        public Seq(MemStorage storage) { storage.Blocks.Add(_items); }

        public void Push(T item) { _items.Add(item); }

        public IEnumerator<T> GetEnumerator() { return _items.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace Emgu.CV.UI
{
    /// <summary>A picture box that keeps the last image given and paints its bitmap, so the caller must not dispose it while it is shown.</summary>
    public class ImageBox : PictureBox
    {
        Image<Bgr, byte> _image;

        public new Image<Bgr, byte> Image
        {
            get { return _image; }
            set { _image = value; base.Image = value.Bitmap; }
        }
    }
}
