/*
 * A WPF viewer window that shows one still image or one video at a time, sizes the window to the
 * content, and lets the user zoom, rotate and pan it or step through the other supported files in
 * the same folder. LoadImage is the entry point: it picks the video or image path by extension,
 * decodes images on a BackgroundWorker, and polls a DispatcherTimer until a video reports its
 * size. Every load path ends in AfterLoadImage, which lists the neighbouring files, builds the
 * title and clears the loading flag. Mouse and key handlers only change the shared zoom, angle and
 * pan fields, and FitToWindow is the one place that turns them into a render transform. The cursor
 * shows Wait while either NowLoading is true or MovieAdjusted is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.IO;
using System.Windows.Threading;
using System.ComponentModel;


namespace WpfApplication1
{
    /// <summary>
    /// Image that copies its public ScalingMode field into VisualBitmapScalingMode on every render,
    /// so a change to the field shows up on the next render pass. FitToWindow sets it to
    /// HighQuality before it assigns a transform.
    /// </summary>
    public class BetterImage : Image
    {
        public BitmapScalingMode ScalingMode = BitmapScalingMode.HighQuality;
        protected override void OnRender(DrawingContext dc)
        {
            this.VisualBitmapScalingMode = this.ScalingMode;
            base.OnRender(dc);
        }
    }
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Pixel size of the last decoded still image. Only the image load path sets it, and the O,
        /// V and H keys read it, so it stays 0x0 until an image has loaded.
        /// </summary>
        Size originalSize = new Size(0, 0);

        /// <summary>
        /// Zoom steps per axis, one per wheel notch, which FitToWindow turns into a scale factor.
        /// For example, +3 gives 1.05^3 ≈ 1.158 and -3 gives 0.95^3 ≈ 0.857; because the count is
        /// an integer, +1 followed by -1 returns exactly to 1.0.
        /// </summary>
        int magRateX = 0;
        int magRateY = 0;
        /// <summary>
        /// Rotation accumulated from right-button drags; 3 px of horizontal movement adds 1 degree.
        /// </summary>
        double Angle = 0; // degree
        /// <summary>
        /// Last pointer position seen by Window_MouseMove, used to compute the drag delta on the
        /// next move.
        /// </summary>
        double mouseX = 0;
        double mouseY = 0;
        /// <summary>
        /// Pan offset in device-independent pixels, accumulated from left-button drags.
        /// </summary>
        double TransX = 0;
        double TransY = 0;
        /// <summary>
        /// Built in code in Window_Loaded rather than declared in XAML, so it is null before the
        /// window loads; window1_SizeChanged checks for that.
        /// </summary>
        private BetterImage image1;
        private bool _MovieAdjusted = true;
        /// <summary>
        /// False while a video's natural size is still unknown and AdjusterTimer is polling for it.
        /// Setting it true restores the Arrow cursor only when NowLoading is also false, so the
        /// Wait cursor stays while either flag is busy.
        /// </summary>
        private bool MovieAdjusted
        {
            get { return _MovieAdjusted; }
            set
            {
                _MovieAdjusted = value;
                if (value == false)
                {
                    Cursor = System.Windows.Input.Cursors.Wait;
                }
                else if (value == true && NowLoading == false)
                {
                    Cursor = System.Windows.Input.Cursors.Arrow;
                }
            }
        }
        private bool _NowLoading = false;
        /// <summary>
        /// True while a still image decodes in the background; Window_KeyDown ignores every key
        /// while it is set. Clearing it restores the Arrow cursor only if no video size adjustment
        /// is pending.
        /// </summary>
        private bool NowLoading
        {
            get { return _NowLoading; }
            set
            {
                _NowLoading = value;
                if (value == true)
                {
                    Cursor = System.Windows.Input.Cursors.Wait;
                }
                else if (value == false && MovieAdjusted == true)
                {
                    Cursor = System.Windows.Input.Cursors.Arrow;
                }
            }
        }
        /// <summary>
        /// Supported files in the current file's folder, in the active sort order. It is set to an
        /// empty array when there is no file or when listing fails.
        /// </summary>
        private string[] neighborFiles;
        /// <summary>
        /// Position of the current file in neighborFiles, or -1 when its path string matches no
        /// entry.
        /// </summary>
        private int currentFileIndex = 0;
        /// <summary>
        /// Toggled by the S key. True sorts by file name; false sorts by last write time, newest
        /// first.
        /// </summary>
        private bool sortByName = false;
        /// <summary>
        /// Path of the last file passed through AfterLoadImage; the S key reloads it so the list is
        /// re-sorted.
        /// </summary>
        private string currentFilename;

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Puts zoom, rotation and pan back to identity but does not apply them; callers follow it
        /// with FitToWindow or a layout change that calls it.
        /// </summary>
        private void ResetTransforms()
        {
            magRateX = 0;
            magRateY = 0;
            TransX = 0;
            TransY = 0;
            Angle = 0;
        }
        /// <summary>
        /// Builds the transform in the order scale, rotate, translate. Because TransformGroup
        /// applies its children in order, the pan moves the element in screen directions whatever
        /// the angle, and scaling and rotation happen around RenderTransformOrigin. The image is
        /// checked before the video, and if neither is visible nothing is applied.
        /// </summary>
        private void FitToWindow()
        {
            double ScaleX = 1, ScaleY = 1;
            // Zooming in multiplies by 1.05 per step and zooming out by 0.95 per step, so 0 steps
            // leaves the scale at 1.
            if (magRateX > 0)
            {
                ScaleX = Math.Pow(1.05, magRateX);
            }
            else if (magRateX < 0)
            {
                ScaleX = Math.Pow(0.95, -magRateX);
            }

            if (magRateY > 0)
            {
                ScaleY = Math.Pow(1.05, magRateY);
            }
            else if (magRateY < 0)
            {
                ScaleY = Math.Pow(0.95, -magRateY);
            }

            //the transformation of scale, angle, translation
            var transform = new TransformGroup();
            transform.Children.Add(new ScaleTransform(ScaleX, ScaleY));
            transform.Children.Add(new RotateTransform(Angle));
            transform.Children.Add(new TranslateTransform(TransX, TransY));
            if (image1.Visibility == Visibility.Visible)
            {
                image1.ScalingMode = BitmapScalingMode.HighQuality;
                image1.RenderTransform = transform;
            }
            else if (mediaElement1.Visibility == Visibility.Visible)
            {
                mediaElement1.RenderTransform = transform;
            }
        }
        /// <summary>
        /// Extensions are compared after lowercasing. ".gif" is in the media list, so GIF files
        /// take the MediaElement path.
        /// </summary>
        private readonly string[] supportedImageExt = { ".jpg", ".png", ".jpeg", ".jpe", ".bmp", ".tiff", ".tif", ".ico", ".icon" };
        private readonly string[] supportedMediaExt = { ".mp4", ".m4v", ".avi", ".gif", ".wmv", ".3gp", ".mpeg", ".mpg", ".mkv", ".m2ts", ".flv" };

        /// <summary>
        /// Lowercases the extension from Path.GetExtension and compares it against whichever lists
        /// are enabled. For example, "A.JPG" gives ".jpg", which matches an image extension; a name
        /// with no extension gives "" and matches nothing.
        /// </summary>
        private bool HasSupportedExt(string filename, bool matchImage, bool matchMedia)
        {
            int i, l;
            string ext = Path.GetExtension(filename).ToLower();

            if (matchImage)
            {
                l = supportedImageExt.Count();
                for (i = 0; i < l; i++)
                {
                    if (ext == supportedImageExt[i])
                        return true;
                }
            }

            if (matchMedia)
            {
                l = supportedMediaExt.Count();
                for (i = 0; i < l; i++)
                {
                    if (ext == supportedMediaExt[i])
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Fills neighborFiles with the supported files directly in the folder of filename, sorted
        /// as sortByName says, and records where filename sits. Directory.GetFiles throws if the
        /// folder cannot be listed; AfterLoadImage catches that. An empty name gives an empty list
        /// and index 0.
        /// </summary>
        private void EnumNeighbors(string filename)
        {
            if (filename == "")
            {
                currentFileIndex = 0;
                neighborFiles = new string[0] { };
                return;
            }
            List<string> files = new List<string>();
            // Only the top level of the folder is read; subfolders are not searched.
            string[] filePaths = Directory.GetFiles(Path.GetDirectoryName(filename));
            int i, l = filePaths.Count();
            for (i = 0; i < l; i++)
            {
                if (HasSupportedExt(filePaths[i], true, true))
                    files.Add(filePaths[i]);
            }

            // ファイル名順
            l = files.Count();
            neighborFiles = new string[l];
            for (i = 0; i < l; i++)
            {
                neighborFiles[i] = files[i];
            }

            if (sortByName)
            {
                string[] fn = new string[l];
                for (i = 0; i < l; i++)
                {
                    fn[i] = Path.GetFileName(neighborFiles[i]);
                }
                // Sorts the file-name keys and reorders the full paths along with them, so paths
                // end up in name order while keeping their folder part.
                Array.Sort(fn, neighborFiles);
            }
            else
            {
                // 更新日順
                DateTime[] dateTimes = new DateTime[l];
                for (i = 0; i < l; i++)
                {
                    dateTimes[i] = File.GetLastWriteTime(neighborFiles[i]);
                }

                // Sorting ascending by write time and then reversing puts the newest file first;
                // files with equal times also end up in reverse order.
                Array.Sort(dateTimes, neighborFiles);
                Array.Reverse(neighborFiles);
            }
            // 自身の位置を探す
            currentFileIndex = -1;
            // The match is an exact string comparison with the full path. If the path was written
            // differently (for example, in different case), the index stays -1, the title shows
            // 0/N, Right goes to index 0 and Left wraps to the last file.
            l = neighborFiles.Count();
            for (i = 0; i < l; i++)
            {
                if (neighborFiles[i] == filename)
                    currentFileIndex = i;
            }
        }
        /// <summary>
        /// Common end of every load path. It builds the title "name : (index+1/count)", stores that
        /// in SavedTitle before the sort label is added, re-runs layout when the window size did
        /// not change, and finally clears NowLoading.
        /// </summary>
        private void AfterLoadImage(string fileName, Size prevWindowSize)
        {
            try
            {
                currentFilename = fileName;
                EnumNeighbors(fileName);
                Title = String.Format("{0} : ({1}/{2})",
                    Path.GetFileName(fileName), currentFileIndex + 1, neighborFiles.Count());
                SavedTitle = Title;

                if (sortByName)
                {
                    Title += "(ファイル名順)";
                }
                else
                {
                    Title += "(更新日順)";
                }
            }
            catch
            {
                // Any failure while listing or titling empties the list, so the arrow keys (which
                // need more than one file) do nothing.
                currentFileIndex = 0;
                neighborFiles = new string[0] { };
            }
            // If the new content left the window the same size, SizeChanged will not fire, so the
            // handler is called directly; it does not read its event argument, so null is
            // accepted.
            if ((prevWindowSize.Width == this.window1.Width) && (prevWindowSize.Height == this.window1.Height))
            {
                window1_SizeChanged(this.window1, null);
            }
            // Cleared last, so keys stay blocked until the list and layout are ready.
            NowLoading = false;
        }
        /// <summary>
        /// Shows the error grid in place of both viewers and puts the file name and exception
        /// message in the title. It shrinks the window to 256x256 and leaves NowLoading to
        /// AfterLoadImage, which callers run afterward.
        /// </summary>
        private void ExceptionWhileLoadImage(Exception ex, string fileName)
        {
            image1.Visibility = System.Windows.Visibility.Hidden;
            mediaElement1.Visibility = System.Windows.Visibility.Hidden;
            battenGrid.Visibility = System.Windows.Visibility.Visible;

            Title = String.Format("{0}を読み込めませんでした({1})", System.IO.Path.GetFileName(fileName), ex.Message);
            window1.Width = 256;
            window1.Height = 256;
        }
        /// <summary>
        /// Loads fileName into the image or video viewer and sizes the window to it. Videos and
        /// unsupported files finish synchronously through AfterLoadImage at the end; images return
        /// at once and finish in the worker's completion handler.
        /// </summary>
        private void LoadImage(string fileName)
        {
            // Restores Normal state first so the size assignments below take effect and the frame
            // is measured in its normal size.
            window1.WindowState = WindowState.Normal;

            // Subtracting the client size from RenderSize gives the width and height taken by the
            // window frame.
            Size borderSize = S_Util.GetClientSize.Get(this);
            borderSize.Width = this.RenderSize.Width - borderSize.Width;
            borderSize.Height = this.RenderSize.Height - borderSize.Height;

            // Largest client area that still lets the whole window fit inside the desktop work
            // area.
            double maxWidth = System.Windows.SystemParameters.WorkArea.Width - borderSize.Width;
            double maxHeight = System.Windows.SystemParameters.WorkArea.Height - borderSize.Height;

            double clientWidth = 0, clientHeight = 0;
            bool imageMode = false;

            ResetTransforms();
            battenGrid.Visibility = System.Windows.Visibility.Hidden;

            // Kept so AfterLoadImage can tell whether the window size changed during the load.
            double prevWindowWidth = window1.Width, prevWindowHeight = window1.Height;
            // Clears any pending size adjustment from a previous video, so a still-running
            // AdjusterTimer returns early on its next tick.
            MovieAdjusted = true;

            // An empty name shows the error grid with an empty file list and a help title, then
            // returns without AfterLoadImage.
            if (fileName == "")
            {
                ExceptionWhileLoadImage(new Exception(), "");
                EnumNeighbors(fileName);
                Title = "F1を押すとヘルプが出ます";
                return;
            }

            try
            {
                if (HasSupportedExt(fileName, false, true))
                {
                    // Clearing the image source releases the previous picture before the video
                    // starts.
                    image1.Source = null;
                    mediaElement1.Source = new System.Uri(fileName);
                    mediaElement1.Visibility = System.Windows.Visibility.Visible;

                    // The media may not have opened yet right after Source is set, in which case
                    // these are 0 and the timer below polls for the real size.
                    clientWidth = mediaElement1.NaturalVideoWidth;
                    clientHeight = mediaElement1.NaturalVideoHeight;

                    // HDRだと128x128になるので，とりあえずそれっぽいサイズにしておく
                    MovieAdjusted = false;
                    // The product is nonzero only when both width and height are known.
                    if (clientWidth * clientHeight != 0)
                    {
                        this.Width = clientWidth + borderSize.Width;
                        this.Height = clientHeight + borderSize.Height;
                        MovieAdjusted = true;
                    }
                    if (!MovieAdjusted)
                    {
                        // The timer is created once and reused, so the Tick handler is attached
                        // only once; each tick is 100 ms apart.
                        if (AdjusterTimer == null)
                        {
                            AdjusterTimer = new DispatcherTimer();
                            AdjusterTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                            AdjusterTimer.Tick += AdjusterTimer_Tick;
                        }
                        AdjusterTimer.Start();
                    }
                }
                else if (HasSupportedExt(fileName, true, false))
                {
                    // Clearing the video source stops any playing video. imageMode tells the end
                    // of this method to skip AfterLoadImage, because the completion handler calls
                    // it.
                    mediaElement1.Source = null;
                    imageMode = true;
                    NowLoading = true;
                    BackgroundWorker worker = new BackgroundWorker();
                    BitmapImage bi = null;
                    Exception workerEX = null;
                    // Runs on a thread-pool thread. CacheOption OnLoad decodes the whole file
                    // during EndInit, so the stream can be closed afterward, and Freeze lets the
                    // bitmap be used from the UI thread. Errors are stored in workerEX instead of
                    // being thrown.
                    worker.DoWork += (s, arg) =>
                    {
                        try
                        {
                            BitmapImage bmpImage = new BitmapImage();
                            FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                            bmpImage.BeginInit();
                            bmpImage.CacheOption = BitmapCacheOption.OnLoad;
                            bmpImage.CreateOptions = BitmapCreateOptions.None;
                            bmpImage.StreamSource = stream;
                            bmpImage.EndInit();
                            bmpImage.Freeze();
                            stream.Close();
                            bi = bmpImage;
                        }
                        catch (Exception ex)
                        {
                            workerEX = ex;
                        }
                    };
                    // Runs on the UI thread, because the BackgroundWorker was started from it, so
                    // it can touch the controls and the window directly.
                    worker.RunWorkerCompleted += (s, arg) =>
                    {
                        if (workerEX != null)
                        {
                            ExceptionWhileLoadImage(workerEX, fileName);
                            AfterLoadImage(fileName, new Size(prevWindowWidth, prevWindowHeight));
                            return;
                        }
                        image1.Source = bi;

                        mediaElement1.Visibility = System.Windows.Visibility.Hidden;
                        image1.Visibility = System.Windows.Visibility.Visible;

                        // Shrinks the client area to fit the work area while keeping the aspect
                        // ratio, moving the window to the work-area edge on each clamped axis. For
                        // example, a 4000x3000 image with a maximum of 1900x1000 becomes 1900x1425
                        // after the width clamp and about 1333x1000 after the height clamp.
                        clientWidth = bi.PixelWidth;
                        clientHeight = bi.PixelHeight;
                        if (clientWidth > maxWidth)
                        {
                            clientWidth = maxWidth;
                            clientHeight = bi.PixelHeight * maxWidth / bi.PixelWidth;
                            window1.Left = System.Windows.SystemParameters.WorkArea.Left;
                        }
                        if (clientHeight > maxHeight)
                        {
                            clientWidth = (clientWidth * maxHeight / clientHeight);
                            clientHeight = maxHeight;
                            window1.Top = System.Windows.SystemParameters.WorkArea.Top;
                        }

                        window1.Width = clientWidth + borderSize.Width;
                        window1.Height = clientHeight + borderSize.Height;

                        image1.Width = clientWidth;
                        image1.Height = clientHeight;

                        // The full pixel size is kept even when the window was shrunk, so the O
                        // key can show the image at 1:1.
                        originalSize.Width = bi.PixelWidth;
                        originalSize.Height = bi.PixelHeight;
                        AfterLoadImage(fileName, new Size(prevWindowWidth, prevWindowHeight));


                    };
                    // Returns immediately; the rest of LoadImage runs before decoding finishes.
                    worker.RunWorkerAsync();
                }
                else
                {
                    // Extension in neither list: show the error grid with a message naming the
                    // file.
                    battenGrid.Visibility = System.Windows.Visibility.Visible;
                    image1.Visibility = System.Windows.Visibility.Hidden;
                    mediaElement1.Visibility = System.Windows.Visibility.Hidden;
                    Title = String.Format("サポートされてない形式、またはファイルがありません({0})",
                        fileName);
                    window1.Width = 256;
                    window1.Height = 256;
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown synchronously here, such as from building the Uri, end up
                // here. Setting imageMode to false makes sure AfterLoadImage still runs; errors
                // inside the worker are handled by its own completion handler instead.
                imageMode = false;
                ExceptionWhileLoadImage(ex, fileName);
            }
            if (imageMode == false)
            {
                AfterLoadImage(fileName, new Size(prevWindowWidth, prevWindowHeight));
            }
        }
        DispatcherTimer AdjusterTimer = null;
        /// <summary>
        /// Polls every 100 ms until the video reports a nonzero height. It then sizes the grid, and
        /// the window if it is in Normal state, to the natural video size, applies the reset
        /// transform, stops itself and marks the video adjusted.
        /// </summary>
        private void AdjusterTimer_Tick(object sender, EventArgs e)
        {
            Size clientSize = S_Util.GetClientSize.Get(this);
            Size borderSize = new Size(this.RenderSize.Width - clientSize.Width, this.RenderSize.Height - clientSize.Height);

            //このタイマー内で設定した値がMediaEndedイベントを惹起して
            //再帰的な呼び出し
            if (MovieAdjusted)
                return;

            if (mediaElement1.Visibility == System.Windows.Visibility.Hidden)
                return;

            if (mediaElement1.NaturalVideoHeight != 0)
            {
                ResetTransforms();
                grid1.Width = mediaElement1.NaturalVideoWidth;
                grid1.Height = mediaElement1.NaturalVideoHeight;

                if (WindowState == System.Windows.WindowState.Normal)
                {
                    this.Width = mediaElement1.NaturalVideoWidth + borderSize.Width;
                    this.Height = mediaElement1.NaturalVideoHeight + borderSize.Height;
                }
                FitToWindow();
                AdjusterTimer.Stop();
                MovieAdjusted = true;
                // Hiding the image makes later visibility checks in FitToWindow and the key
                // handlers act on the video.
                image1.Visibility = System.Windows.Visibility.Hidden;
            }
        }
        /// <summary>
        /// Creates the image control centered in grid1 and hidden, with its origin at the middle so
        /// scaling and rotation pivot about its center, then loads the file named by
        /// App.InitialImageName.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            image1 = new BetterImage();
            image1.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            image1.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            image1.Visibility = System.Windows.Visibility.Hidden;
            image1.RenderTransformOrigin = new Point(0.5, 0.5);
            grid1.Children.Add(image1);

            LoadImage(App.InitialImageName);
        }
        /// <summary>
        /// Each wheel event is one zoom step, whatever the size of Delta. Holding LeftCtrl freezes
        /// the X axis and holding LeftShift freezes the Y axis, so Ctrl+wheel zooms only vertically
        /// and Shift+wheel only horizontally; the right-hand Ctrl and Shift keys are not checked.
        /// </summary>
        private void Window_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta < 0)    // 縮小
            {
                if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl))
                    ;
                else
                    magRateX--;
                if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift))
                    ;
                else
                    magRateY--;
                FitToWindow();
            }
            else if (e.Delta > 0)   // 拡大
            {
                if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl))
                    ;
                else
                    magRateX++;
                if (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift))
                    ;
                else
                    magRateY++;
                FitToWindow();
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (NowLoading)
                return;
            // The frame size is measured again here, and screenSize is the largest client area
            // that fits the work area; the O, V and H keys use both.
            Size clientSize = S_Util.GetClientSize.Get(this);
            Size borderSize = new Size(this.RenderSize.Width - clientSize.Width, this.RenderSize.Height - clientSize.Height);
            Size screenSize = new Size(System.Windows.SystemParameters.WorkArea.Width - borderSize.Width,
                                        System.Windows.SystemParameters.WorkArea.Height - borderSize.Height);

            Size tmpSIZE = new Size();
            // help
            if (e.Key == Key.F1)
            {
                AboutWindow aw = new AboutWindow();
                aw.ShowDialog();
            }

            // コピー
            if (e.Key == System.Windows.Input.Key.C
                && (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                // For a still image, the bitmap source is copied as it is. For a video, a separate
                // MediaPlayer is opened on the same file at the same position, and that frame is
                // drawn into a 96-dpi bitmap at the natural video size.
                if (image1.Visibility == System.Windows.Visibility.Visible)
                {
                    Clipboard.SetImage((BitmapSource)image1.Source);
                }
                else if (mediaElement1.Visibility == System.Windows.Visibility.Visible)
                {
                    Cursor = System.Windows.Input.Cursors.Wait;

                    var rtb = new RenderTargetBitmap(
                        mediaElement1.NaturalVideoWidth,
                        mediaElement1.NaturalVideoHeight,
                        96, 96, PixelFormats.Pbgra32);

                    var mp = new MediaPlayer();
                    mp.ScrubbingEnabled = true;
                    mp.Open(mediaElement1.Source);
                    mp.Pause();
                    mp.Position = mediaElement1.Position;

                    // Sleeps and then pumps the dispatcher at Background priority, so MediaPlayer
                    // events can be processed on this thread; it loops until the file has fully
                    // downloaded and the width is known, with no time limit.
                    while (mp.DownloadProgress < 1.0 || mp.NaturalVideoWidth == 0)
                    {
                        System.Threading.Thread.Sleep(100);
                        Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
                    }

                    var dv = new DrawingVisual();

                    using (var dc = dv.RenderOpen())
                    {
                        // Drawing the player onto the visual captures the frame at the position
                        // set above.
                        dc.DrawVideo(mp, new Rect(0, 0, mediaElement1.NaturalVideoWidth, mediaElement1.NaturalVideoHeight));
                    }
                    rtb.Render(dv);
                    Clipboard.SetImage(rtb);
                    rtb = null;

                    mp.Close();
                    mp = null;

                    Cursor = System.Windows.Input.Cursors.Arrow;
                }
            }

            if (e.Key == Key.F)
            {   // ウィンドウにフィットさせる
                // Sizes the grid and the visible element to the current client area. With Image's
                // default Uniform stretch, this fits the picture inside the window while keeping
                // its aspect ratio.
                ResetTransforms();
                grid1.Width = S_Util.GetClientSize.Get(this).Width;
                grid1.Height = S_Util.GetClientSize.Get(this).Height;

                if (image1.Visibility == System.Windows.Visibility.Visible)
                {
                    image1.Width = grid1.Width;
                    image1.Height = grid1.Height;
                }
                if (mediaElement1.Visibility == System.Windows.Visibility.Visible)
                {
                    mediaElement1.Width = grid1.Width;
                    mediaElement1.Height = grid1.Height;
                }
                FitToWindow();
            }
            else if (e.Key == Key.O)
            {   // オリジナルサイズ
                // For an image, the window is capped at the screen area but the grid and image
                // take the full pixel size, so a larger image extends past the window edges. For a
                // video, the window is resized only in Normal state.
                ResetTransforms();
                if (image1.Visibility == System.Windows.Visibility.Visible)
                {
                    tmpSIZE.Width = Math.Min(originalSize.Width, screenSize.Width);
                    tmpSIZE.Height = Math.Min(originalSize.Height, screenSize.Height);
                    this.Width = tmpSIZE.Width + borderSize.Width;
                    this.Height = tmpSIZE.Height + borderSize.Height;
                    grid1.Width = originalSize.Width;
                    grid1.Height = originalSize.Height;

                    image1.Width = originalSize.Width;
                    image1.Height = originalSize.Height;
                }
                if (mediaElement1.Visibility == System.Windows.Visibility.Visible)
                {
                    grid1.Width = mediaElement1.NaturalVideoWidth;
                    grid1.Height = mediaElement1.NaturalVideoHeight;

                    if (WindowState == System.Windows.WindowState.Normal)
                    {
                        this.Width = mediaElement1.NaturalVideoWidth + borderSize.Width;
                        this.Height = mediaElement1.NaturalVideoHeight + borderSize.Height;
                    }
                }
                FitToWindow();
            }
            else if (e.Key == Key.V)
            {   // 縦フィット
                WindowState = System.Windows.WindowState.Normal;
                ResetTransforms();
                if (image1.Visibility == System.Windows.Visibility.Visible)
                {
                    // The width follows the aspect ratio at full screen height. For example, an
                    // 800x1200 image with a usable height of 1000 becomes about 667x1000. The
                    // width is not capped.
                    tmpSIZE.Width = originalSize.Width * screenSize.Height / originalSize.Height;
                    tmpSIZE.Height = screenSize.Height;
                    this.Width = tmpSIZE.Width + borderSize.Width;
                    this.Height = tmpSIZE.Height + borderSize.Height;
                    grid1.Width = tmpSIZE.Width;
                    grid1.Height = tmpSIZE.Height;

                    image1.Width = tmpSIZE.Width;
                    image1.Height = tmpSIZE.Height;
                    this.Top = System.Windows.SystemParameters.WorkArea.Top;
                }
                if (mediaElement1.Visibility == System.Windows.Visibility.Visible)
                {
                    tmpSIZE.Width = mediaElement1.NaturalVideoWidth * screenSize.Height / mediaElement1.NaturalVideoHeight;
                    tmpSIZE.Height = screenSize.Height;
                    this.Width = tmpSIZE.Width + borderSize.Width;
                    this.Height = tmpSIZE.Height + borderSize.Height;
                    grid1.Width = tmpSIZE.Width;
                    grid1.Height = tmpSIZE.Height;
                    this.Top = System.Windows.SystemParameters.WorkArea.Top;
                }
                FitToWindow();
            }
            else if (e.Key == Key.H)
            {   // 横フィット
                WindowState = System.Windows.WindowState.Normal;
                ResetTransforms();
                if (image1.Visibility == System.Windows.Visibility.Visible)
                {
                    // The height follows the aspect ratio at full screen width. For example, a
                    // 1600x900 image with a usable width of 1900 becomes 1900x1069. For images
                    // only, a window taller than the work area is clamped back to it.
                    tmpSIZE.Height = originalSize.Height * screenSize.Width / originalSize.Width;
                    tmpSIZE.Width = screenSize.Width;
                    this.Width = tmpSIZE.Width + borderSize.Width;
                    this.Height = tmpSIZE.Height + borderSize.Height;
                    if (this.Height > System.Windows.SystemParameters.WorkArea.Height)
                    {
                        this.Height = System.Windows.SystemParameters.WorkArea.Height;
                        this.Top = System.Windows.SystemParameters.WorkArea.Top;
                    }

                    grid1.Width = tmpSIZE.Width;
                    grid1.Height = tmpSIZE.Height;

                    image1.Width = tmpSIZE.Width;
                    image1.Height = tmpSIZE.Height;
                    this.Left = System.Windows.SystemParameters.WorkArea.Left;
                }
                if (mediaElement1.Visibility == System.Windows.Visibility.Visible)
                {
                    tmpSIZE.Height = mediaElement1.NaturalVideoHeight * screenSize.Width / mediaElement1.NaturalVideoWidth;
                    tmpSIZE.Width = screenSize.Width;
                    this.Width = tmpSIZE.Width + borderSize.Width;
                    this.Height = tmpSIZE.Height + borderSize.Height;
                    grid1.Width = tmpSIZE.Width;
                    grid1.Height = tmpSIZE.Height;
                    this.Left = System.Windows.SystemParameters.WorkArea.Left;
                }
                FitToWindow();
            }

            // ファイルを切り替え
            if (neighborFiles.Count() > 1)
            {
                // Navigation wraps around in both directions and is skipped when the folder has
                // one file or none.
                if (e.Key == System.Windows.Input.Key.Left)
                {
                    int i = currentFileIndex - 1;
                    if (i < 0)
                        i = neighborFiles.Count() - 1;
                    LoadImage(neighborFiles[i]);
                }
                else if (e.Key == System.Windows.Input.Key.Right)
                {
                    int i = currentFileIndex + 1;
                    if (i >= neighborFiles.Count())
                        i = 0;
                    LoadImage(neighborFiles[i]);
                }
            }
            if (e.Key == System.Windows.Input.Key.S)
            {
                // Reloading the same file rebuilds neighborFiles in the new order and updates the
                // sort label in the title.
                sortByName = !sortByName;
                LoadImage(currentFilename);
            }
        }

        private void mediaElement1_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Looping is done by seeking back instead of restarting from zero.
            mediaElement1.Position = TimeSpan.FromMilliseconds(1); // 即ループすると誤動作する
        }

        private void window1_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Only file drops get the Copy effect. Marking the event handled keeps other handlers
            // from changing that choice.
            if (e.Data.GetDataPresent(DataFormats.FileDrop, true) == true)
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }

            e.Handled = true;
        }

        private void window1_Drop(object sender, DragEventArgs e)
        {
            string[] fileNames
                = (string[])e.Data.GetData(DataFormats.FileDrop);
            // Only the first dropped file is loaded; the others in its folder are reachable with
            // the arrow keys.
            LoadImage(fileNames[0]);
        }

        private void window1_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (image1 == null) return;

            // A still image is stretched to the client area and the grid follows it; a video only
            // resizes the grid. In both cases FitToWindow then reapplies the current zoom, angle
            // and pan.
            if (image1.Visibility == System.Windows.Visibility.Visible)
            {
                image1.Width = S_Util.GetClientSize.Get(this).Width;
                image1.Height = S_Util.GetClientSize.Get(this).Height;
                grid1.Width = image1.Width;
                grid1.Height = image1.Height;


                FitToWindow();
            }
            if (mediaElement1.Visibility == System.Windows.Visibility.Visible)
            {
                grid1.Width = S_Util.GetClientSize.Get(this).Width;
                grid1.Height = S_Util.GetClientSize.Get(this).Height;

                FitToWindow();
            }
        }

        private void grid1_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        /// <summary>
        /// マウスの左右の位置（マウスがウインドウの左端にある時が0，右にある時が最大値）から，
        /// メディアの再生時刻を計算し，タイトル文字列にして表示する．
        /// </summary>
        /// <param name="mouse_x">ウインドウ座標系における位置</param>
        /// <returns>マウスがメディアの外にいる場合は-1，それ以外は再生時刻</returns>
        private double MousePosToTitle(double mouse_x)
        {
            if (mediaElement1.Visibility != System.Windows.Visibility.Visible)
            {
                // 静止画を表示している
                return -1;
            }
            if (mediaElement1.NaturalDuration == System.Windows.Duration.Automatic)
            {
                return -1; // 何らかの理由でメディアが読みこめていない
            }
            // The position is proportional to x across the window width and is not clamped. For
            // example, x = 200 in an 800-wide window on a 60 s video gives 15000 ms and the title
            // "0:00:15 / 0:01:00". A point left of the window gives a negative value, which
            // callers skip.
            var new_position = mouse_x / window1.ActualWidth * mediaElement1.NaturalDuration.TimeSpan.TotalMilliseconds;
            var new_position_string = TimeSpan.FromMilliseconds(new_position).ToString("g");
            var total_time_string = mediaElement1.NaturalDuration.TimeSpan.ToString("g");
            this.Title = String.Format("{0} / {1}", new_position_string, total_time_string);

            return new_position;
        }

        private void window1_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Point p = e.GetPosition(this);
            if (e.ChangedButton == System.Windows.Input.MouseButton.Middle)
            {
                // 時刻表示
                MousePosToTitle(p.X);
            }
        }


        private void Window_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The delta is measured from the last move event, not from where the button was
            // pressed; the stored position is updated on every move, whether or not a button is
            // down.
            Point mp = e.GetPosition(this);
            double dx = mp.X - mouseX;
            double dy = mp.Y - mouseY;
            if (e.RightButton == System.Windows.Input.MouseButtonState.Pressed)
            {   // 回転
                Angle = Angle + dx / 3;
                FitToWindow();
            }
            else if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {   // 移動
                TransX = TransX + dx;
                TransY = TransY + dy;
                FitToWindow();
            }
            else if (e.MiddleButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                // 時刻表示
                MousePosToTitle(mp.X);
            }

            mouseX = mp.X;
            mouseY = mp.Y;
        }
        /// <summary>
        /// Title without the sort label, restored once a middle-button seek is committed.
        /// </summary>
        string SavedTitle = "";

        private void window1_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Releasing the middle button seeks to the time under the pointer. For a still image,
            // MousePosToTitle returns -1, so nothing is sought and the title is left as it is.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Middle)
            {
                // 時刻表示を消去．再生時刻も変更
                Point p = e.GetPosition(this);
                double position = MousePosToTitle(p.X);
                if (position >= 0)
                {
                    if (position < 1) // 1ms以下への変更は許さない．即ループすると誤動作する
                    {
                        position = 1;
                    }
                    mediaElement1.Position = TimeSpan.FromMilliseconds(position);
                    Title = SavedTitle;
                }
            }
        }
        private void window1_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Leaving the window while the middle button is held commits the seek just as a
            // release would; a pointer past the right edge maps beyond the total duration.
            if (e.MiddleButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                // 時刻表示を消去．再生時刻も変更
                Point p = e.GetPosition(this);
                double position = MousePosToTitle(p.X);
                if (position >= 0)
                {
                    if (position < 1) // 1ms以下への変更は許さない．即ループすると誤動作する
                    {
                        position = 1;
                    }
                    mediaElement1.Position = TimeSpan.FromMilliseconds(position);
                    Title = SavedTitle;
                }
            }
        }
    }
}
