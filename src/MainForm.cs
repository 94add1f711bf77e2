using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Emgu.CV;
using Emgu.CV.Structure;
using AVM.Struct;
using AVM.api;

namespace RcgExample
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Number of object names known to the demo; also the index written during training, so it
        /// must stay within the name table size.
        /// </summary>
        const int cObjMaxNum = 4;
        const string cVideoFileName = "RcgTraining4s.avi";
        const string cRcgDataFileName = "am_example.dat";

        /// <summary>
        /// Stays null if opening the video throws, and then no memory is created and no frame
        /// handler is attached.
        /// </summary>
        Capture _capture; // Создаем объект захвата
        CvAssociativeMemory32S _am; // AVM-библиотека для распознавания объектов
        /// <summary>
        /// Frames shown with only the green region before training starts; counted down once per
        /// idle call.
        /// </summary>
        int _PauseLoop = 200; // Пауза в начале работы
        /// <summary>
        /// Frames used for training; when it reaches zero the form switches to tracking.
        /// </summary>
        int _TrainingLoop = 600; // Количество циклов обучения
        static MCvFont _font = new MCvFont(Emgu.CV.CvEnum.FONT.CV_FONT_HERSHEY_DUPLEX, 1.0, 1.0); // Шрифт для вывода информации об объектах

        public MainForm()
        {
            InitializeComponent();

            // The field is always null here, so opening is attempted once per form.
            if (_capture == null)
            {
                try
                {
                    _capture = new Capture(cVideoFileName);
                }
                catch (NullReferenceException ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            if (_capture != null)
            {
                _am = new CvAssociativeMemory32S();

                // Попытаемся загрузить данные для распознавания объектов
                // из файла
                if (_am.Load(cRcgDataFileName) == true)
                {
                    LogBox.Items.Add(String.Format("Load associative bases from file: {0:S}", cRcgDataFileName));
                    LogBox.Items.Add(String.Format("   Associative bases ......... {0:D}", _am.GetTotalABases()));
                    LogBox.Items.Add(String.Format("   Associative Levels ........ {0:D}", _am.GetTotalLevels()));
                    LogBox.Items.Add(String.Format("   Current base index ........ {0:D}", _am.GetCurIndex()));
                    LogBox.Items.Add(String.Format("   Wr/Rd counter ............. {0:D}", _am.GetWrRdCounter()));
                }
                else // Если файла нет, то создадим новую пустую ассоциативную память
                {
                    LogBox.Items.Add(String.Format("Recognition data is not loaded. File: \"{0:S}\" not found.", cRcgDataFileName));
                    Size objSize = new Size();
                    objSize.Width = 80;
                    objSize.Height = 80;
                    // A fresh memory has an 80x80 object size, matching the training region below.
                    _am.Create(objSize, 0, 1, true); // Глубина пирамиды сигналов не определена, поэтому она будет определена в процессе обучения
                }

                // Frames are pulled whenever the UI is idle, so the pause and training counts are
                // frame counts, not time.
                Application.Idle += new EventHandler(ProcessFrame);
            }
        }

        /// <summary>
        /// Функция обработки видео потока
        /// </summary>
        void ProcessFrame(object sender, EventArgs e)
        {
            Image<Bgr, byte> frame = _capture.QueryFrame(); // Получаем кадр
            using (MemStorage mStor = new MemStorage()) // Хранилище для внутренних объектов библиотеки для анализа видео
            {
                // Rewinding to zero milliseconds loops the video; this call shows no frame and
                // skips the counters.
                if (frame == null) // Если кадр пустой (видео закончилось), то начинаем сначала
                {
                    _capture.SetCaptureProperty(Emgu.CV.CvEnum.CAP_PROP.CV_CAP_PROP_POS_MSEC, 0);
                    return;
                }
                // Определим область, в которой будет происходить распознавание (тренировка) объектов
                Rectangle recognRect = new Rectangle();
                // Fixed 80x80 region at (84,38); its size equals the size the new memory is
                // created with.
                recognRect.X = 84;
                recognRect.Y = 38;
                recognRect.Width = 80;
                recognRect.Height = 80;

                /* Ожидание, пока библиотека в примере инициализируется */
                if (_PauseLoop > 0)
                {
                    // Нарисуем окно в котором все будет происходить
                    frame.Draw(recognRect, new Bgr(Color.Green), 2);

                    _PauseLoop--;
                }
                else
                {
                    // Отбирать изображение из серой гаммы
                    _am.SetImage(frame.Convert<Gray, Byte>(), null);

                    /* Тренировка памяти */
                    if (_TrainingLoop > 0)
                    {
                        // Обучим распознавать объект
                        // 1 - Парик
                        // 2 - Игрушка "Сердце" с экраном
                        // 3 - Книжка
                        // 4 - Открытка
                        int targetObjIndex = cObjMaxNum;
                        // Тренируем объект
                        _am.Write(
                            recognRect, // Указываем, где объект
                            targetObjIndex, // Индекс объекта для названия объекта
                            true // Разрешаем обновлять память
                            );

                        // Считаем объект обратно
                        Rectangle retRect = new Rectangle();
                        // Outputs filled by Read; they start at zero so a failed read leaves known
                        // values.
                        UInt64 targetAVimageIdx = 0;
                        UInt64 targetAVimageHits = 0;
                        double targetSimMeasure = 0;
                        IntPtr targetUserDataPtr = IntPtr.Zero;
                        if (_am.Read(recognRect, // Обрасть в которой ожидаем объект
                            ref retRect, // Область распознанного объекта
                            ref targetUserDataPtr, // Пользовательские данные
                            ref targetAVimageIdx, // Индекс ассоциации при распознавании
                            ref targetAVimageHits, // Количество ассоциативных совпадений
                            ref targetSimMeasure, // Оценка похожести
                            false) == true) // Разрешить выделять более существенные ассоциации
                        {
                            // The user data read back is the int stored by Write, so a mismatch
                            // means the memory returned a different object.
                            int objIndex = (int)Marshal.PtrToStructure(targetUserDataPtr, typeof(int));
                            if (targetObjIndex != objIndex)
                                LogBox.Items.Add("Memory write/read error!!!");

                            StatusLine.Text = String.Format("Hit => Associative base Idx[{0:D5}], Hits[{1:D5}], Sim[{2:F2}], Total bases = {3:D}",
                                targetAVimageIdx, targetAVimageHits, targetSimMeasure, _am.GetTotalABases());
                        }
                        frame.Draw(recognRect, new Bgr(Color.Red), 2);
                        _TrainingLoop--;

                        // Reported once, on the frame where the last training step ran.
                        if (_TrainingLoop == 0) StatusLine.Text = "Status: recognition is started.";
                    }
                    /* Если процедура тренировки памяти завершена, то распознаем информацию с видео */
                    else
                    {
                        // Создадим динамический массив для хранения объектов
                        Seq<MCvObjDsr32S> objList = _am.ObjectTracking(
                            mStor, // Список для внутренних объектов
                            true, // Интегрировать найденные объекты в текущую базу памяти (true).
                            0.54, // Пороговая оценка принадлежности для формирования ассоциативного вектора при обучении
                            0.45 // Пороговая оценка принадлежности для формирования ассоциативного вектора при чтении,
                                // должна быть ниже, чем пороговая оценка принадлежности для обучения.
                            );
                        // Each tracked item carries its region, trajectory and the object index
                        // stored at training.
                        foreach (MCvObjDsr32S el in objList)
                        {
                            // Рисуем область, в которой объект был найден
                            frame.Draw(el.ObjRect, new Bgr(Color.Blue), 2);

                            // Если объект ездит, то рисуем траекторию
                            if (el.Trj.Age > 2)
                            {
                                // The trajectory keeps its newest point at index 99 and older ones
                                // below it; for Age 4 this draws segments 96-97, 97-98 and 98-99.
                                for (int i = 1; i < el.Trj.Age; i++)
                                {
                                    // Рисуем линии
                                    frame.Draw(new LineSegment2D(el.Trj.Pnt[100 - i - 1], el.Trj.Pnt[100 - i]), new Bgr(Color.AliceBlue), 2);
                                }
                                // Рисуем текущее положение зеленой точкой
                                frame.Draw(new CircleF(el.Trj.Pnt[99], 4), new Bgr(Color.LimeGreen), 2);
                            }

                            // Indexed by el.Data - 1, so Data 1 maps to the first name and
                            // training index 4 to "Post card"; a Data outside 1..4 would fall
                            // outside the array.
                            string[] objName = 
                            {
                            "Mr. Smith",
                            "Toy \"Heart\"",
                            "Book",
                            "Post card"
                            };

                            // Напишем наименование объекта
                            frame.Draw(objName[el.Data - 1], ref _font,
                                new Point(el.ObjRect.X + 10, el.ObjRect.Y + el.ObjRect.Height + 24),
                                new Bgr(Color.Yellow));
                        }
                    }
                }
                // Очистим хранилище
                mStor.Clear();

                // Shows the annotated frame; drawing above always happens before this so all
                // overlays appear. The box paints the frame it holds, so only the one shown before
                // is released.
                IDisposable shownFrame = capturedImageBox.Image;
                capturedImageBox.Image = frame;
                if (shownFrame != null) shownFrame.Dispose();
            }
        }
    }
}
