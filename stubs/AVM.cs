// Replacement for the associative memory library (AVM.api, AVM.Struct) that MainForm calls and no registry
// serves: own code worked out from MainForm's calls, with only those members. Each associative base is one
// learned view of an object, kept at 1/2^levels of the object size; a region's similarity to a base is the
// normalised cross-correlation of their gray values (0 to 1, a flat region matches nothing).
// Load reads the replacement's own file, little-endian: object width, height, levels, current index (int32
// each), write/read counter (int64), base count (int32); then per base: its object data (int32), hits
// (uint64) and its (width >> levels) x (height >> levels) gray bytes, row by row.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Emgu.CV;
using Emgu.CV.Structure;
using AVM.Struct;

namespace AVM.Struct
{
    /// <summary>Centres of an object over the calls it has been followed: the newest at 99, older ones below.</summary>
    public struct MCvTrajectory
    {
        public int Age;
        public Point[] Pnt;
    }

    public struct MCvObjDsr32S
    {
        public Rectangle ObjRect;
        public MCvTrajectory Trj;
        public int Data;
    }
}

namespace AVM.api
{
    public class CvAssociativeMemory32S
    {
        /// <summary>A region at least this similar to a base of its object is the same view (Write).</summary>
        const double cWriteSim = 0.8;
        /// <summary>The similarity from which Read recognises a base.</summary>
        const double cReadSim = 0.5;

        class ABase
        {
            public float[] View;
            public IntPtr Data; // the object's int, where Read can point to it
            public ulong Hits;
        }

        Size _objSize;
        int _levels;
        int _curIndex;
        long _wrRdCounter;
        List<ABase> _bases = new List<ABase>();
        Image<Gray, byte> _image;
        float[,] _small;
        List<MCvObjDsr32S> _tracked = new List<MCvObjDsr32S>();

        /// <summary>An empty memory for objects of objSize; levels 0 leaves the pyramid depth to the first write.
        /// The other two are kept as MainForm passes them; this replacement needs neither.</summary>
        public void Create(Size objSize, int levels, int density, bool adaptive)
        {
            _objSize = objSize;
            _levels = levels;
            _bases = new List<ABase>();
        }

        public bool Load(string fileName)
        {
            try
            {
                using (BinaryReader r = new BinaryReader(File.OpenRead(fileName)))
                {
                    Create(new Size(r.ReadInt32(), r.ReadInt32()), r.ReadInt32(), 1, true);
                    _curIndex = r.ReadInt32();
                    _wrRdCounter = r.ReadInt64();
                    for (int n = r.ReadInt32(); n > 0; n--)
                    {
                        int data = r.ReadInt32();
                        ulong hits = r.ReadUInt64();
                        byte[] view = r.ReadBytes((_objSize.Width >> _levels) * (_objSize.Height >> _levels));
                        Learn(Normalise(Array.ConvertAll(view, g => (float)g)), data).Hits = hits;
                    }
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public int GetTotalABases() { return _bases.Count; }
        public int GetTotalLevels() { return _levels; }
        public int GetCurIndex() { return _curIndex; }
        public long GetWrRdCounter() { return _wrRdCounter; }

        /// <summary>The image the next calls work on; it is scaled down once, when first needed.</summary>
        public void SetImage(Image<Gray, byte> image, Image<Gray, byte> mask)
        {
            _image = image;
            _small = null;
        }

        float[,] Small()
        {
            if (_small != null) return _small;
            Bitmap bmp = _image.Bitmap;
            int s = 1 << _levels;
            _small = new float[bmp.Height / s, bmp.Width / s];
            BitmapData bits = bmp.LockBits(new Rectangle(Point.Empty, bmp.Size), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            byte[] px = new byte[bits.Stride * bmp.Height];
            Marshal.Copy(bits.Scan0, px, 0, px.Length);
            bmp.UnlockBits(bits);
            for (int y = 0; y < _small.GetLength(0) * s; y++)
                for (int x = 0; x < _small.GetLength(1) * s; x++)
                    _small[y / s, x / s] += px[y * bits.Stride + x * 3] / (float)(s * s);
            return _small;
        }

        /// <summary>Gray values of the object-size region at (x, y) of the scaled image.</summary>
        float[] Region(int x, int y)
        {
            float[,] small = Small();
            int w = _objSize.Width >> _levels, h = _objSize.Height >> _levels;
            float[] v = new float[w * h];
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                    v[j * w + i] = small[y + j, x + i];
            return v;
        }

        /// <summary>Zero mean and unit length, so that a dot product is the correlation; null when flat.</summary>
        static float[] Normalise(float[] v)
        {
            double sum = 0, sq = 0;
            foreach (float g in v) { sum += g; sq += g * g; }
            double mean = sum / v.Length, spread = sq - sum * mean;
            if (spread < v.Length) return null; // less than one gray level of spread
            float norm = (float)Math.Sqrt(spread);
            return Array.ConvertAll(v, g => (float)((g - mean) / norm));
        }

        ABase Learn(float[] view, int data)
        {
            ABase b = new ABase { View = view, Data = Marshal.AllocHGlobal(sizeof(int)), Hits = 1 };
            Marshal.WriteInt32(b.Data, data);
            _bases.Add(b);
            return b;
        }

        /// <summary>The most similar base (of the given object, if one is given) and its similarity.</summary>
        double Best(float[] view, int? data, out ABase best)
        {
            best = null;
            double bestSim = 0;
            if (view == null) return 0;
            foreach (ABase b in _bases)
            {
                if (data != null && Marshal.ReadInt32(b.Data) != data) continue;
                double sim = 0;
                for (int k = 0; k < view.Length; k++) sim += view[k] * b.View[k];
                if (sim > bestSim) { bestSim = sim; best = b; }
            }
            return bestSim;
        }

        /// <summary>Learns the region as object data: a hit for a like base, else (with update) a new base.</summary>
        public void Write(Rectangle rect, int data, bool update)
        {
            if (_levels == 0)
            {
                while ((_objSize.Width >> (_levels + 1)) >= 16) _levels++;
                _small = null;
            }
            _wrRdCounter++;
            float[] view = Normalise(Region(rect.X >> _levels, rect.Y >> _levels));
            ABase like;
            if (Best(view, data, out like) >= cWriteSim) like.Hits++;
            else if (update && view != null) like = Learn(view, data);
            else return;
            _curIndex = _bases.IndexOf(like);
        }

        /// <summary>The base that the region recalls, when it is at least cReadSim alike.</summary>
        public bool Read(Rectangle rect, ref Rectangle retRect, ref IntPtr userData, ref UInt64 baseIndex,
            ref UInt64 hits, ref double similarity, bool strongAssociations)
        {
            _wrRdCounter++;
            ABase b;
            double sim = Best(Normalise(Region(rect.X >> _levels, rect.Y >> _levels)), null, out b);
            if (sim < cReadSim) return false;
            retRect = rect;
            userData = b.Data;
            baseIndex = (ulong)_bases.IndexOf(b);
            hits = b.Hits;
            similarity = sim;
            return true;
        }

        /// <summary>
        /// Finds the best non-overlapping object-size regions at or above readThreshold in the whole image and
        /// links each to the nearest object of the same data found by the previous call, growing its trajectory.
        /// With integrate, a found region below writeThreshold becomes a new base of its object.
        /// </summary>
        public Seq<MCvObjDsr32S> ObjectTracking(MemStorage storage, bool integrate, double writeThreshold, double readThreshold)
        {
            float[,] small = Small();
            int w = _objSize.Width >> _levels, h = _objSize.Height >> _levels;
            List<Tuple<double, Point, ABase, float[]>> found = new List<Tuple<double, Point, ABase, float[]>>();
            for (int y = 0; y + h <= small.GetLength(0); y++)
                for (int x = 0; x + w <= small.GetLength(1); x++)
                {
                    ABase b;
                    float[] view = Normalise(Region(x, y));
                    double sim = Best(view, null, out b);
                    if (sim >= readThreshold) found.Add(Tuple.Create(sim, new Point(x, y), b, view));
                }
            found.Sort((a, b) => b.Item1.CompareTo(a.Item1));

            Seq<MCvObjDsr32S> objects = new Seq<MCvObjDsr32S>(storage);
            List<MCvObjDsr32S> tracked = new List<MCvObjDsr32S>();
            foreach (Tuple<double, Point, ABase, float[]> f in found)
            {
                Rectangle rect = new Rectangle(f.Item2.X << _levels, f.Item2.Y << _levels, _objSize.Width, _objSize.Height);
                if (tracked.Exists(t => t.ObjRect.IntersectsWith(rect))) continue;
                int data = Marshal.ReadInt32(f.Item3.Data);
                if (integrate && f.Item1 < writeThreshold) Learn(f.Item4, data);
                MCvObjDsr32S obj = new MCvObjDsr32S { ObjRect = rect, Data = data, Trj = Follow(rect, data) };
                tracked.Add(obj);
                objects.Push(obj);
            }
            _tracked = tracked;
            return objects;
        }

        MCvTrajectory Follow(Rectangle rect, int data)
        {
            Point centre = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
            MCvTrajectory trj = new MCvTrajectory { Age = 1, Pnt = new Point[100] };
            double nearest = double.MaxValue;
            foreach (MCvObjDsr32S prev in _tracked)
            {
                Point p = prev.Trj.Pnt[99];
                double d = Math.Sqrt((p.X - centre.X) * (p.X - centre.X) + (p.Y - centre.Y) * (p.Y - centre.Y));
                if (prev.Data != data || d >= nearest) continue;
                nearest = d;
                Array.Copy(prev.Trj.Pnt, 1, trj.Pnt, 0, 99);
                trj.Age = Math.Min(prev.Trj.Age + 1, 100);
            }
            trj.Pnt[99] = centre;
            return trj;
        }
    }
}
