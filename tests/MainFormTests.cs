/*
 * xUnit tests that drive MainForm as the program would. They raise Application.Idle to process
 * frames and read its picture box, status label and log list by control name. Each test builds its
 * own Shown wrapper and disposes it, so no frame handler outlives the test. The tests cover these
 * cases: the video loops back to its first frame, a missing video gives one error box, and
 * recognition data is loaded or the memory starts empty. They also check that training switches to
 * recognition and that tracking draws its colours.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace RcgExample.Tests
{
    /// <summary>MainForm as Program runs it, from the folder that holds the video; each idle call is one frame.</summary>
    public class MainFormTests
    {
        const string cVideo = "RcgTraining4s.avi";
        const string cData = "am_example.dat";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with relative names such
        /// as cVideo and cData resolving beside the test binaries.
        /// </summary>
        public MainFormTests() { Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory; }

        /// <summary>A shown MainForm; disposing it also detaches its frame handler, which later tests' idle calls would reach.</summary>
        sealed class Shown : IDisposable
        {
            public readonly MainForm Form = new MainForm();

            public Shown() { Form.Show(); }

            public void Play(int idleCalls)
            {
                // RaiseIdle runs the Idle handlers on this thread before it returns, so Play
                // returns only after all the requested frames have been processed.
                for (int i = 0; i < idleCalls; i++) Application.RaiseIdle(EventArgs.Empty);
            }

            /// <summary>
            /// The search includes nested controls and takes the first match; if no control has the
            /// name, indexing the empty array throws.
            /// </summary>
            T Find<T>(string name) where T : Control { return (T)Form.Controls.Find(name, true)[0]; }

            public Bitmap Image { get { return (Bitmap)Find<PictureBox>("capturedImageBox").Image; } }
            public string Status { get { return Find<Label>("StatusLine").Text; } }
            public List<string> Log
            {
                get
                {
                    List<string> lines = new List<string>();
                    foreach (object line in Find<ListBox>("LogBox").Items) lines.Add((string)line);
                    return lines;
                }
            }

            public void Dispose()
            {
                // Delegates compare equal by target and method, so this freshly built delegate
                // removes the handler that the form attached for its own ProcessFrame.
                Application.Idle -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), Form, "ProcessFrame");
                Form.Dispose();
            }
        }

        static byte[] Png(Bitmap image)
        {
            // Encoding to PNG turns a bitmap into a byte array, so Assert.Equal can compare two
            // frames pixel for pixel.
            MemoryStream png = new MemoryStream();
            image.Save(png, ImageFormat.Png);
            return png.ToArray();
        }

        [Fact]
        public void PlaysTheVideoInALoopWithTheGreenRegion()
        {
            byte[] firstFrame;
            using (Shown shown = new Shown())
            {
                shown.Play(1);
                Assert.Equal(Color.Green.ToArgb(), shown.Image.GetPixel(84, 78).ToArgb());
                firstFrame = Png(shown.Image);
            }
            using (Shown shown = new Shown())
            {
                shown.Play(102); // 100 frames, a null one that rewinds, then the first again
                Assert.Equal(firstFrame, Png(shown.Image));
            }
        }

        [Fact]
        public void WithoutTheVideoShowsTheCaptureErrorAndRunsNothing()
        {
            List<string> messages = new List<string>();
            // The error box is modal and blocks inside the Shown constructor. This timer ticks on
            // the box's own message loop, reads its text from the private field and closes it so
            // construction can finish.
            Timer closer = new Timer { Interval = 100 };
            closer.Tick += (sender, e) =>
            {
                foreach (Form box in Application.OpenForms)
                    if (!(box is MainForm))
                    {
                        messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                        box.Close();
                        break;
                    }
            };
            // Moving the video away makes the capture fail; the finally block puts it back even
            // when an assertion throws.
            File.Move(cVideo, cVideo + ".away");
            try
            {
                closer.Start();
                using (Shown shown = new Shown())
                {
                    // Stopping the timer once the form exists keeps later ticks from closing
                    // anything else.
                    closer.Stop();
                    shown.Play(1);
                    Assert.Equal(new[] { "Unable to create capture from " + cVideo }, messages);
                    Assert.Empty(shown.Log);
                    Assert.Null(shown.Image);
                }
            }
            finally
            {
                File.Move(cVideo + ".away", cVideo);
            }
        }

        [Fact]
        public void LoadsRecognitionDataOrStartsEmpty()
        {
            using (Shown shown = new Shown())
                Assert.Equal(new[] { "Recognition data is not loaded. File: \"am_example.dat\" not found." }, shown.Log);

            // The layout follows Load: an 80 x 80 object with 2 levels stores (80 >> 2) * (80 >>
            // 2) = 400 gray bytes for each base.
            using (BinaryWriter data = new BinaryWriter(File.Create(cData)))
            {
                data.Write(80); data.Write(80); data.Write(2); data.Write(0); data.Write(7L); // size, levels, index, wr/rd
                data.Write(1); data.Write(4); data.Write(3UL); // one base of object 4 with 3 hits
                // Casting i to byte wraps past 255, so the view runs 0 to 255 and then 0 to 143.
                for (int i = 0; i < 400; i++) data.Write((byte)i);
            }
            try
            {
                using (Shown shown = new Shown())
                    Assert.Equal(new[]
                    {
                        "Load associative bases from file: am_example.dat",
                        "   Associative bases ......... 1",
                        "   Associative Levels ........ 2",
                        "   Current base index ........ 0",
                        "   Wr/Rd counter ............. 7"
                    }, shown.Log);
            }
            finally
            {
                // Deleting the file lets the other tests start with an empty memory.
                File.Delete(cData);
            }
        }

        [Fact]
        public void TrainsTheRegionThenStartsRecognition()
        {
            using (Shown shown = new Shown())
            {
                shown.Play(806); // 200 pause and 599 training frames, each 100 followed by a rewinding call
                Assert.StartsWith("Hit => Associative base Idx[", shown.Status);
                Assert.Equal(Color.Red.ToArgb(), shown.Image.GetPixel(84, 78).ToArgb());
                shown.Play(1);
                Assert.Equal("Status: recognition is started.", shown.Status);
                Assert.DoesNotContain("Memory write/read error!!!", shown.Log);
            }
        }

        [Fact]
        public void TracksThePostCardWithItsBoxTrajectoryAndName()
        {
            using (Shown shown = new Shown())
            {
                shown.Play(812); // 800 frames of pause and training, a rewind, then 4 tracked frames
                HashSet<int> colours = new HashSet<int>();
                // Every distinct colour in the final frame is collected, so each drawing colour
                // only has to appear somewhere in the frame.
                for (int y = 0; y < shown.Image.Height; y++)
                    for (int x = 0; x < shown.Image.Width; x++)
                        colours.Add(shown.Image.GetPixel(x, y).ToArgb());
                foreach (Color drawn in new[] { Color.Blue, Color.AliceBlue, Color.LimeGreen, Color.Yellow })
                    Assert.Contains(drawn.ToArgb(), colours);
            }
        }
    }
}
