/*
 * Displays one image at a time from a folder: JPEG 2000 files (.jp2/.j2k) are decoded by an
 * external command-line decoder into a temporary BMP, and other formats are loaded directly. The
 * constructor reads the decoder and temp paths from the registry, checks the command-line file,
 * decodes it and builds a sorted list of same-folder files with supported extensions. The keys
 * step through that list by setting currentFileName, rerunning Expand and raising notifications,
 * so the bound ImageSource getter reloads the image. Zoom is driven by the slider through a scale
 * transform, and the scroll handlers keep the mouse point or viewport centre fixed while zooming
 * and let the left button drag-pan.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Viewer2000
{
   public partial class MainWindow: Window, INotifyPropertyChanged
   {
      /// <summary>
      /// Full path of the BMP the decoder writes; every JPEG 2000 file reuses it, so each decode
      /// overwrites the previous one.
      /// </summary>
      string tempImage;
      /// <summary>
      /// Registry value, or the default install path when the value is absent.
      /// </summary>
      string kduPath;

      public MainWindow ()
      {
         // get KDU path from registry
         kduPath=Convert.ToString(Registry.GetValue("HKEY_CURRENT_USER\\Software\\Sample Author\\Viewer2000", "kdu_expand.exe path", @"C:\Program Files (x86)\Kakadu\kdu_expand.exe"));
         // Without the decoder the window closes and construction stops before any other field is
         // set.
         if (!File.Exists(kduPath))
         {
            MessageBox.Show("Kdu_expand not found!\nPlease download the Win32 exceutables from http://www.kakadusoftware.com/ and set its correct path in the Windows registry.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
            return;
         }

         // check if the program was launched with a valid .jp2/.j2k file
         currentFileName=Environment.GetCommandLineArgs()
                         .Skip(1)
                         .FirstOrDefault();
         // File.Exists is false for a null name, and the && keeps IsSupportedExt from running on
         // it, so launching without arguments reaches the error branch.
         if (File.Exists(currentFileName) && IsSupportedExt())
         {
            // Directory.GetFiles on this folder returns full paths, and Change finds the current
            // file with an exact IndexOf match, so this name must be full too.
            currentFileName=Path.GetFullPath(currentFileName);
            // get temp image path from registry
            tempImage=Convert.ToString(Registry.GetValue("HKEY_CURRENT_USER\\Software\\Sample Author\\Viewer2000", "optional ramdisk path", @"R:\"));
            if (!Directory.Exists(tempImage)) // ramdisk path invalid, get system temp
               tempImage=Path.GetTempPath();

            // Plain concatenation, so the directory must end with a separator; GetTempPath's
            // result does.
            tempImage+="viewer2000.bmp";

            // clean previous image w/o a message, if not available - error message will be shown
            if (Expand()==-1)
               ClearTemporaryImage();

            // add other supported extensions
            fileNames=new List<string>();
            // Includes the current file itself, since its extension already passed IsSupportedExt;
            // the sort fixes the order used by Change, Home and End.
            AddExtensions();
            fileNames.Sort();

            // Backing fields are set directly so no PropertyChanged fires before the bindings
            // exist.
            _imageStretch=Stretch.Uniform;
            _imageSource=tempImage;
            _imageLabel=currentFileName;
            InitializeComponent();
            // Scale 1.0 matches slider value 10, because OnSliderValueChanged divides by 10.
            scaleTransform.ScaleX=1.0;
            scaleTransform.ScaleY=1.0;
            slider.Value=10;
            scrollViewer.VerticalScrollBarVisibility=ScrollBarVisibility.Disabled;
            scrollViewer.HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled;
            // Attached after the initial value is set, so that assignment doesn't run the zoom
            // handler.
            slider.ValueChanged+=OnSliderValueChanged;

            // Bindings to ImageSource, ImageLabel and ImageStretch resolve against this window
            // from here on.
            DataContext=this;
         } else
         {
            MessageBox.Show("No .jp2/.j2k file!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
         }
      }

      void AddExtensions()
      {
         List<string> exts=GetExtensions();
         foreach (string ext in exts)
         {
            // A Windows pattern like "*.tif" can also match ".tiff" files; the exact lowercase
            // check keeps a.tiff only under "tiff", so it is listed once, while "IMG.JPG" still
            // passes as "jpg".
            fileNames.AddRange(Directory.GetFiles(Path.GetDirectoryName(currentFileName), "*."+ext).Where(f => Path.GetExtension(f).TrimStart('.').ToLower()==ext));
         }
      }

      /// <summary>
      /// Case-insensitive: "Photo.PNG" gives "png", which matches.
      /// </summary>
      bool IsSupportedExt()
      {
         List<string> exts=GetExtensions();
         return exts.Any(p => p ==
            Path.GetExtension(currentFileName).TrimStart('.').ToLower());
      }

      /// <summary>
      /// Entries have no dot and must stay lowercase, since both callers compare against lowercased
      /// extensions.
      /// </summary>
      static List<string> GetExtensions()
      {
         return new List<string>()
         {
            "jp2",
            "j2k",
            "jpg",
            "tif",
            "tiff",
            "png",
            "bmp",
            "hdp",
            "wdp"
         };
      }

      /// <summary>
      /// Overwrites tempImage with a 128×128 black BMP so a failed decode shows black instead of
      /// the previous image; stride is 128×3 = 384 bytes, buffer 128×384 = 49152 zero bytes. Any
      /// exception is ignored.
      /// </summary>
      void ClearTemporaryImage()
      {
         try 
         {
            const int bmpHeight=128;
            const int bmpWidth=128;
            BitmapSource empty=BitmapSource.Create(bmpWidth, bmpHeight, 96, 96, PixelFormats.Bgr24, null, new byte[bmpHeight*bmpWidth*(PixelFormats.Bgr24.BitsPerPixel/8)], bmpWidth*(PixelFormats.Bgr24.BitsPerPixel/8));
            FileStream stream=new FileStream(tempImage, FileMode.Create);
            BmpBitmapEncoder encoder=new BmpBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(empty));
            encoder.Save(stream);
            stream.Close();
         } catch (Exception)
         {
         }
      }

      public event PropertyChangedEventHandler PropertyChanged;

      /// <summary>
      /// Nothing may be subscribed yet, hence the null check.
      /// </summary>
      public void OnPropertyChanged(string propName)
      {
         if (PropertyChanged!=null)
            PropertyChanged(this, new PropertyChangedEventArgs(propName));
      }

      /// <summary>
      /// Returns the decoder's exit code, or 0 without running anything for non-JPEG 2000 files;
      /// callers treat only -1 as failure.
      /// </summary>
      int Expand()
      {
         int exitCode=0;
         if (Path.GetExtension(currentFileName).ToLower()==".jp2" || Path.GetExtension(currentFileName).ToLower()==".j2k")
         {
            // Paths are quoted so names with spaces stay single arguments.
            ProcessStartInfo processStartInfo = new ProcessStartInfo(kduPath,
               String.Format("-i \"{0}\" -o \"{1}\"", currentFileName, tempImage));
            processStartInfo.CreateNoWindow=true;
            // Redirection needs UseShellExecute false; the captured error text goes into the
            // failure message.
            processStartInfo.RedirectStandardError=true;
            processStartInfo.UseShellExecute=false;
            Process process = Process.Start(processStartInfo);
            // Blocks the UI thread until the BMP is fully written, so ImageSource never reads a
            // partial file.
            process.WaitForExit();
            exitCode=process.ExitCode;
            if (exitCode==-1)
               MessageBox.Show(String.Format("{0}\n\n{1}", currentFileName, process.StandardError.ReadToEnd()), "Error reading image", MessageBoxButton.OK, MessageBoxImage.Error);
         }
         return exitCode;
      }

      /// <summary>
      /// Moves one position; at either end nothing happens. With 5 files, forward from index 4
      /// fails 4&lt;4 and backward from 0 fails 0&gt;=1. If the name isn't in the list, IndexOf
      /// gives -1, so forward goes to index 0 and backward does nothing.
      /// </summary>
      void Change(bool forward)
      {
         const int changeBy=1;

         int index=fileNames.IndexOf(currentFileName);
         if (forward)
         {
            if (index<fileNames.Count-changeBy)
            {
               currentFileName=fileNames[index+changeBy];
               PerformChange();
            }
         } else
         {
            if (index>=changeBy)
            {
               currentFileName=fileNames[index-changeBy];
               PerformChange();
            }
         }
      }

      /// <summary>
      /// Decoding precedes the notification so the getter reads the new BMP; the ImageLabel setter
      /// raises its own notification.
      /// </summary>
      void PerformChange()
      {
         if (Expand()==-1)
            ClearTemporaryImage();

         OnPropertyChanged("ImageSource");
         ImageLabel=currentFileName;
      }

      /// <summary>
      /// Recomputed on every read: picks the temp BMP for JPEG 2000 files, else the file itself,
      /// and loads it anew.
      /// </summary>
      public BitmapSource ImageSource
      {
         get
         {
            if (Path.GetExtension(currentFileName).ToLower()==".jp2" || Path.GetExtension(currentFileName).ToLower()==".j2k")
               _imageSource=tempImage;
            else
               _imageSource=currentFileName;

            if (_imageSource != null)
            {
               BitmapImage bmpImg = new BitmapImage();
               using (FileStream stream = File.OpenRead(_imageSource))
               {
                  bmpImg.BeginInit();
                  // OnLoad reads everything before the using block closes the stream, releasing
                  // tempImage so the next decode can overwrite it.
                  bmpImg.CacheOption = BitmapCacheOption.OnLoad;
                  bmpImg.StreamSource = stream;
                  bmpImg.EndInit();
               }
               return ConvertBitmapTo96DPI(bmpImg);
            }
            return null;
         }
      }

      /// <summary>
      /// Copies pixels into a Bgra32 bitmap tagged 96 DPI so WPF shows one pixel per
      /// device-independent unit; a 300-DPI file would otherwise render at 96/300 of its pixel
      /// size. A 1000-pixel row gives stride 4000 bytes.
      /// </summary>
      public static BitmapSource ConvertBitmapTo96DPI(BitmapImage bitmapImage)
      {
         const double targetDpi=96;

         int originalWidth=bitmapImage.PixelWidth;
         int originalHeight=bitmapImage.PixelHeight;
         int stride=originalWidth*4;

         byte[] pixelData = new byte[stride * originalHeight];
         new FormatConvertedBitmap(bitmapImage, PixelFormats.Bgra32, null, 0).CopyPixels(pixelData, stride, 0);

         return BitmapSource.Create(originalWidth, originalHeight, targetDpi, targetDpi, PixelFormats.Bgra32, null, pixelData, stride);
      }

      string currentFileName;
      List<string> fileNames;

      string _imageSource;
      /// <summary>
      /// The setter stores the full path; the getter exposes only the file name for display.
      /// </summary>
      public string ImageLabel
      {
         get
         {
            return Path.GetFileName(_imageLabel);
         }
         set
         {
            _imageLabel=value;
            OnPropertyChanged("ImageLabel");
         }
      }
      string _imageLabel;

      /// <summary>
      /// Uniform fits the window; None shows actual pixels, zoomed by the slider.
      /// </summary>
      Stretch _imageStretch;
      public Stretch ImageStretch
      {
         get
         {
            return _imageStretch;
         }
         set
         {
            _imageStretch=value;
            OnPropertyChanged("ImageStretch");
         }
      }

      private void Window_KeyDown (object sender, KeyEventArgs e)
      {
         switch (e.Key)
         {
            case Key.Escape:
               Close();
               break;
            // Fit mode: scrollbars disabled because the image never exceeds the viewport.
            case Key.Divide:
               ImageStretch=Stretch.Uniform;
               scrollViewer.VerticalScrollBarVisibility=ScrollBarVisibility.Disabled;
               scrollViewer.HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled;
               break;
            // Actual-size mode: scrollbars hidden but scrolling still works, and slider 10 resets
            // the scale to 1.0.
            case Key.Multiply:
               ImageStretch=Stretch.None;
               scrollViewer.VerticalScrollBarVisibility=ScrollBarVisibility.Hidden;
               scrollViewer.HorizontalScrollBarVisibility=ScrollBarVisibility.Hidden;
               slider.Value=10;
               break;
            case Key.PageDown:
               Change(true);
               break;
            case Key.PageUp:
               Change(false);
               break;
            // Home and End jump to the first and last listed file.
            case Key.Home:
               currentFileName=fileNames[0];
               PerformChange();
               break;
            case Key.End:
               currentFileName=fileNames[fileNames.Count-1];
               PerformChange();
               break;
         }
      }

      /// <summary>
      /// Viewport centre in image coordinates, recorded on each zoom as the fallback anchor.
      /// </summary>
      Point? lastCenterPositionOnTarget;
      /// <summary>
      /// Image point under the mouse at a wheel event; consumed by a single ScrollChanged.
      /// </summary>
      Point? lastMousePositionOnTarget;
      /// <summary>
      /// Set only during a left-button drag.
      /// </summary>
      Point? lastDragPoint;

      /// <summary>
      /// Slider 15 gives scale 1.5, 5 gives 0.5. The centre is recorded before layout changes the
      /// extent, for OnScrollViewerScrollChanged to use.
      /// </summary>
      void OnSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
      {
         scaleTransform.ScaleX=e.NewValue/10;
         scaleTransform.ScaleY=e.NewValue/10;
         Point centerOfViewport = new Point(scrollViewer.ViewportWidth/2, scrollViewer.ViewportHeight/2);
         lastCenterPositionOnTarget=scrollViewer.TranslatePoint(centerOfViewport, img);
      }

      /// <summary>
      /// Acts only when zoom changed the extent. It measures how far the anchor moved in image
      /// units, scales that by extent/ActualWidth and shifts the offsets back; a shift of −50 with
      /// extent 2000 and ActualWidth 1000 gives multiplier 2, so the offset grows by 100.
      /// </summary>
      void OnScrollViewerScrollChanged(object sender, ScrollChangedEventArgs e)
      {
         if (e.ExtentHeightChange != 0 || e.ExtentWidthChange != 0)
         {
            Point? targetBefore = null;
            Point? targetNow = null;

            if (!lastMousePositionOnTarget.HasValue)
            {
               if (lastCenterPositionOnTarget.HasValue)
               {
                  Point centerOfViewport =
                      new Point(scrollViewer.ViewportWidth/2,
                                scrollViewer.ViewportHeight/2);
                  Point centerOfTargetNow =
                        scrollViewer.TranslatePoint(centerOfViewport, img);

                  targetBefore=lastCenterPositionOnTarget;
                  targetNow=centerOfTargetNow;
               }
            } else
            {
               targetBefore=lastMousePositionOnTarget;
               targetNow=Mouse.GetPosition(img);

               // Cleared so the mouse anchor serves one zoom step; later changes fall back to the
               // centre.
               lastMousePositionOnTarget=null;
            }

            if (targetBefore.HasValue)
            {
               double dXInTargetPixels=targetNow.Value.X-targetBefore.Value.X;
               double dYInTargetPixels=targetNow.Value.Y-targetBefore.Value.Y;

               double multiplicatorX=e.ExtentWidth/img.ActualWidth;
               double multiplicatorY=e.ExtentHeight/img.ActualHeight;

               double newOffsetX=scrollViewer.HorizontalOffset-dXInTargetPixels*multiplicatorX;
               double newOffsetY=scrollViewer.VerticalOffset-dYInTargetPixels*multiplicatorY;

               // With both extent and image size at 0 the ratio is NaN, and scrolling is skipped.
               if (double.IsNaN(newOffsetX) || double.IsNaN(newOffsetY))
               {
                  return;
               }

               scrollViewer.ScrollToHorizontalOffset(newOffsetX);
               scrollViewer.ScrollToVerticalOffset(newOffsetY);
            }
         }
      }

      /// <summary>
      /// Moving the mouse right by 10 scrolls left by 10 so the content follows the cursor;
      /// lastDragPoint is updated each time, so deltas stay incremental.
      /// </summary>
      void OnMouseMove(object sender, MouseEventArgs e)
      {
         if (lastDragPoint.HasValue)
         {
            Point posNow=e.GetPosition(scrollViewer);

            double dX=posNow.X-lastDragPoint.Value.X;
            double dY=posNow.Y-lastDragPoint.Value.Y;

            lastDragPoint=posNow;

            scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset-dX);
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset-dY);
         }
      }

      void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
      {
         scrollViewer.Cursor=Cursors.Arrow;
         scrollViewer.ReleaseMouseCapture();
         lastDragPoint=null;
      }

      /// <summary>
      /// Drags start only inside the viewport, leaving clicks on the scrollbars to them; capture
      /// keeps move and release events arriving outside the control.
      /// </summary>
      void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
      {
         Point pos=e.GetPosition(scrollViewer);
         if (pos.X <= scrollViewer.ViewportWidth && pos.Y < scrollViewer.ViewportHeight) //make sure we still can use the scrollbars
         {
            scrollViewer.Cursor=Cursors.SizeAll;
            lastDragPoint=pos;
            Mouse.Capture(scrollViewer);
         }
      }

      /// <summary>
      /// Each wheel event moves the slider one step (0.1 scale) whatever the Delta size; the mouse
      /// point is stored first so the zoom anchors on it, and Handled stops the ScrollViewer's own
      /// wheel scrolling.
      /// </summary>
      void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
      {
         lastMousePositionOnTarget=Mouse.GetPosition(img);

         if (e.Delta > 0)
         {
            slider.Value+=1;
         }
         if (e.Delta < 0)
         {
            slider.Value-=1;
         }

         e.Handled=true;
      }
   }
}
