/*
 * Turns a WPF Image into a clickable colour-coded map. A second image (MapImage) is converted to a
 * GDI+ bitmap. The colour of the pixel under the pointer is looked up in the HotSpots list. Mouse
 * moves and clicks are scaled from control coordinates into that bitmap. On a match the control
 * can flood-fill the region to find its extent, paint a rectangle copied from a cover bitmap over
 * a copy of the displayed image, and raise found, click or double-click events. Lookups need
 * SourceBitmap, which the Loaded handler or LoadSourceBitmap builds; the cover paths also need the
 * flood-fill tool and MapSource, which only Loaded sets. A 200 ms DispatcherTimer and a flag
 * separate single clicks from double clicks.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Bitmap = System.Drawing.Bitmap;

namespace App
{
    /// <summary>
    /// Derives from Image, so the picture shown is this control's own Source, which the cover paths
    /// replace and MapSource restores.
    /// </summary>
    public class ImageMap : Image
    {
        public ToolTip HotSpotTip;
        /// <summary>
        /// Colour map read with GetPixel; its pixel colours are matched against HotSpots, and its
        /// size divided by the control's actual size gives the coordinate ratios.
        /// </summary>
        public Bitmap SourceBitmap;
        /// <summary>
        /// Read at the same pixel coordinates as the covered area, so GetPixel throws if that area
        /// reaches past this bitmap's size.
        /// </summary>
        public Bitmap MoveCoverBitmap;// cover shown on mouse move
        public Bitmap ClickCoverBitmap;// cover shown on mouse click
        private bool isTracking;

        /// <summary>
        /// Its tick clears isDoubleClick, which ends the window in which a second click counts as a
        /// double click.
        /// </summary>
        private DispatcherTimer clickTimer;
        private DateTime lastClickTime;// used to record double click interval
        /// <summary>
        /// Compared with lastClickTime on each move over a hot spot to decide when isHoverReset is
        /// set.
        /// </summary>
        private DateTime lastMoveTime;
        /// <summary>
        /// Supplies the colour map and the size used to reject out-of-range points; the picture
        /// users see is this control's Source.
        /// </summary>
        private Image mapImage;
        private System.String tooltipTitle; // tool tip
        private bool enableTipsOnMouseMove;
        private bool coverOnMouseMove;
        private bool coverOnMouseClick;

        public Image OverlayImage;
        /// <summary>
        /// Unmodified display image, put back as Source when the pointer leaves every hot spot and
        /// before each new cover is painted.
        /// </summary>
        public BitmapSource MapSource;
        /// <summary>
        /// Flood-fill tool whose Segments give the extent of the hot spot under the pointer; it
        /// stays null until Loaded runs.
        /// </summary>
        protected FillToolBase paintState;
        /// <summary>
        /// Entry last found under the pointer, so the tool tip, cover and HotSpotFound happen once
        /// per entry, not on every move.
        /// </summary>
        protected ColorEntry lastHotSpot;

        static ImageMap()
        {
            // Override the metadata of the DefaultStyleKey property.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ImageMap), new FrameworkPropertyMetadata(typeof(ImageMap)));
        }

        private BitmapConverter bitmapConverter = new BitmapConverter();
        /// <summary>
        /// Divides SourceBitmap's size and multiplies the bounds and cover margin back. Nothing
        /// here changes it from 1, so the resize keeps the size and the margin is 2 pixels.
        /// </summary>
        private int scaleFactor = 1;
        /// <summary>
        /// Holds SourceBitmap height divided by ActualHeight and multiplies Y coordinates;
        /// verticalScale holds the width ratio and multiplies X.
        /// </summary>
        public double horizontalScale = 1;
        public double verticalScale = 1;

        /// <summary>
        /// True from a first click until the timer ticks or a second click turns it into a double
        /// click.
        /// </summary>
        private bool isDoubleClick = false;
        private ColorEntryList hotSpots = new ColorEntryList();

        private int hoverCount = 0;
        /// <summary>
        /// Set when more than 1500 ms have passed since lastClickTime while over a hot spot;
        /// cleared when the pointer is over no hot spot.
        /// </summary>
        public bool isHoverReset = false;

        /// <summary>
        /// Constructor for the ImageMap control
        /// </summary>
        [System.Obsolete]
        public ImageMap()
        {
            // The tool tip, timer and handlers must exist before any property setter or mouse
            // event runs, so initialisation comes first.
            InitializeImageMap();
            lastClickTime = DateTime.Now;
        }

        // Defining a public event delegate with EventHandler type parameter
        public event EventHandler<ItemMouseEventArgs> HotSpotFound;

        public event EventHandler<ItemMouseEventArgs> HotSpotNotFound;

        public event EventHandler<ItemMouseEventArgs> HotSpotClicked;

        public event EventHandler<ItemMouseEventArgs> HotSpotDoubleClicked;


        /// <summary>
        /// Only stores the reference; SourceBitmap is not rebuilt until Loaded or LoadSourceBitmap
        /// runs.
        /// </summary>
        [System.ComponentModel.Bindable(true)]
        [System.ComponentModel.Category("Appearance")]
        [System.ComponentModel.Editor("System.Windows.Forms.ImageEditorIndex, System.Design", typeof(System.Drawing.Design.UITypeEditor))]
        [System.ComponentModel.Description("The image associated with the control")]
        public Image MapImage
        {
            get { return mapImage; }
            set { mapImage = value; }
        }



        /// <summary>
        /// Writes straight into HotSpotTip, which the constructor creates. Moves over a hot spot
        /// later overwrite the content with the entry's Code, and HideToolTip empties it.
        /// </summary>
        public System.String TooltipTitle
        {
            get { return tooltipTitle; }
            set
            {
                tooltipTitle = value;
                HotSpotTip.Content = tooltipTitle;
            }
        }

        public bool EnableTipsOnMouseMove
        {
            get { return enableTipsOnMouseMove; }
            set { enableTipsOnMouseMove = value; }
        }

        /// <summary>
        /// Read-only; Content visibility makes the designer serialise the entries rather than
        /// replace the list.
        /// </summary>
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content)]
        public ColorEntryList HotSpots
        {
            get { return hotSpots; }
        }

        public bool IsEnableCoverColorOnMouseMove
        {
            get
            {
                return coverOnMouseMove;
            }
            set
            {
                coverOnMouseMove = value;
            }
        }

        public bool IsEnableCoverColorOnMouseClick
        {
            get
            {
                return coverOnMouseClick;
            }
            set
            {
                coverOnMouseClick = value;
            }
        }


        /// <summary>
        /// Initializes new instance of ImageMap control
        /// </summary>
        [System.Obsolete]
        private void InitializeImageMap()
        {
            isTracking = true;   // Only track mouse moves over hot spot area
            HotSpotTip = new ToolTip();
            // The title is only stored here; it reaches the tool tip only through the TooltipTitle
            // setter.
            tooltipTitle = StringTable.GetString(17706);
            clickTimer = new DispatcherTimer();
            // Example: clicks at 0 ms and 150 ms make a double click; at 0 ms and 250 ms the tick
            // has cleared the flag, so both are single clicks.
            clickTimer.Interval = new TimeSpan(0, 0, 0, 0, 200);  // 如果快速双击时，间隔不要超过0.2秒时
            clickTimer.Tick += (s, args) => { isDoubleClick = false; clickTimer.Stop(); };
            HotSpotTip.Opacity = 0.8;
            HotSpotTip.HasDropShadow = true;
            // Placing the tip at the mouse point keeps it next to the hot spot being hovered.
            HotSpotTip.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;

            // Event handlers
            Focusable = true;
            // Clicks and moves both reach FindHotSpot, which returns nothing until SourceBitmap
            // exists.
            MouseDown += new MouseButtonEventHandler(ImageMap_MouseDown);
            Loaded += new RoutedEventHandler(ImageMap_Loaded);
            SizeChanged += new SizeChangedEventHandler(ImageMap_SizeChanged);

            MouseMove += new System.Windows.Input.MouseEventHandler(OnMouseMoveOverControl);
        }


        /// <summary>
        /// Rebuilds the colour map after MapImage's source changes. The scale ratios are not
        /// recomputed here; UpdateScale does that from the new size.
        /// </summary>
        public void LoadSourceBitmap()
        {
            if (MapImage != null && MapImage.Source != null)
            {
                SourceBitmap = bitmapConverter.ToBitmap(MapImage.Source as BitmapSource);
                // Integer division, so a size not divisible by scaleFactor is truncated.
                SourceBitmap = bitmapConverter.ResizeBitmap(SourceBitmap, SourceBitmap.Width / scaleFactor, SourceBitmap.Height / scaleFactor);
            }
        }

        /// <summary>
        /// Called when image size changed (called when form resizes)
        /// Assumes that imagemap control resized equally
        /// </summary>
        /// <param name="sender">This control</param>
        /// <param name="e">Size changed args</param>
        private void ImageMap_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The ratios depend on ActualWidth and ActualHeight, so they are refreshed on every
            // resize.
            UpdateScale();
        }

        private void ImageMap_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Tests this control's Source but reads MapImage.Source. A null MapImage throws
                // here, and the catch below absorbs it.
                if (Source != null)
                {
                    SourceBitmap = bitmapConverter.ToBitmap(MapImage.Source as BitmapSource);
                    SourceBitmap = bitmapConverter.ResizeBitmap(SourceBitmap, SourceBitmap.Width / scaleFactor, SourceBitmap.Height / scaleFactor);
                    // Example: a 1600x1200 map shown at 800x600 gives 2.0 for both ratios, so each
                    // control pixel covers two map pixels.
                    horizontalScale = SourceBitmap.Height / ActualHeight; // ratio between the map bitmap and the displayed control
                    verticalScale = SourceBitmap.Width / ActualWidth;
                    MapSource = Source as BitmapSource;// keep the original image, it is shown again when the mouse leaves a hot spot
                }

                // Prepare the fill tool used to find hot spot regions
                paintState = new FloodFillTool(paintState);
                // White is the colour the flood fill paints with when it marks the hot spot
                // region.
                paintState.FillColor = System.Drawing.Color.White;
            }
            catch (Exception ex)
            {
                // Failures are only written to debug output, and not in the designer; the control
                // then stays without a map or fill tool.
                if (!System.ComponentModel.DesignerProperties.GetIsInDesignMode(this)) System.Diagnostics.Debug.WriteLine(ex);
            }
        }

        /// <summary>
        /// The int size is divided as a double, so a zero ActualHeight or ActualWidth gives
        /// Infinity (or NaN for 0/0) rather than an exception.
        /// </summary>
        public void UpdateScale()
        {
            if (SourceBitmap != null)
            {

                horizontalScale = SourceBitmap.Height / ActualHeight;
                verticalScale = SourceBitmap.Width / ActualWidth;
            }
        }

        /// <summary>
        /// Called when mouse button clicked
        /// </summary>
        /// <param name="sender">This control</param>
        /// <param name="e">Mouse event</param>
        [System.Obsolete]
        private void ImageMap_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Get current mouse pointer position on this control
            Point p = e.GetPosition(this);
            // Position is relative to this control, so ProcessMouseClick must apply the scale
            // ratios before reading the map.
            ProcessMouseClick(p.X, p.Y, e);
        }


        /// <summary>
        /// Called when mouse moving in control
        /// </summary>
        /// <param name="sender">This control</param>
        /// <param name="e">Mouse event</param>
        [System.Obsolete]
        private void OnMouseMoveOverControl(object sender, MouseEventArgs e)
        {
            // Get current mouse pointer position on this control
            Point p = e.GetPosition(this);
            // When tracking is off, the whole move path is skipped, including restoring MapSource.
            if (isTracking) ProcessMouseMove(p.X, p.Y, e);
        }

        /// <summary>
        /// Restores the plain image when the pointer leaves all hot spots. On entering a different
        /// hot spot it updates the tool tip, optionally paints the move cover, and raises
        /// HotSpotFound.
        /// </summary>
        [System.Obsolete]
        private void ProcessMouseMove(double x, double y, MouseEventArgs mouseArgs)
        {
            // Get hot spot which bounds this point
            ColorEntry hotSpot = FindHotSpot(y, x);

            // Leaving resets lastHotSpot to null, so returning to the same hot spot counts as new
            // again.
            if (hotSpot == null)
            {
                Source = MapSource;
                HideToolTip();
                lastHotSpot = hotSpot;
                isHoverReset = false;
            }
            else
            {
                // invoke an event to the consumer
                ItemMouseEventArgs args = new ItemMouseEventArgs();
                args.Item = hotSpot;
                args.MouseArgs = mouseArgs;

                if (!args.IsSelected)
                {
                    lastMoveTime = DateTime.Now;
                    TimeSpan elapsed = lastMoveTime - lastClickTime;
                    double milliseconds = elapsed.TotalMilliseconds;   //Total time span (milliseconds) between Click events to record timepan for double click
                    // Example: lastClickTime 2000 ms ago gives 2000 > 1500, so both times are
                    // reset to now and isHoverReset becomes true.
                    if (milliseconds > 1500)
                    {
                        lastClickTime = DateTime.Now;
                        lastMoveTime = DateTime.Now;
                        isHoverReset = true;
                    }

                    // Check new hot spot
                    if (hotSpot.Equals(lastHotSpot) == false) // a new hot spot
                    {
                        // The tip opens only if enabled, but its content and IsEnabled are still
                        // updated.
                        if (enableTipsOnMouseMove) HotSpotTip.IsOpen = true;

                        lastHotSpot = hotSpot;
                        HotSpotTip.Content = args.Item.Code;
                        HotSpotTip.IsEnabled = true;
                        if (coverOnMouseMove)
                        {
                            MouseEventArgs mouse = mouseArgs;

                            // Restoring the plain image first keeps an earlier cover from being
                            // copied into the new one.
                            Source = MapSource;
                            Bitmap displayed = bitmapConverter.ToBitmap(Source as BitmapSource).Clone() as Bitmap;

                            // The fill reads the colour map while drawing on a copy of the
                            // displayed picture; both are disposed after the cover is made.
                            paintState.MapBitmap = new EditableBitmap(SourceBitmap, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                            //臨時使用一个物件點出Bitmap                                
                            paintState.DrawBitmap = new EditableBitmap(displayed, System.Drawing.Imaging.PixelFormat.Format32bppArgb);  //帶hotspote 照片

                            Point position = mouse.GetPosition(this);//取得滑鼠現座在image所在位置點
                            System.Drawing.Point mapPoint = new System.Drawing.Point();
                            if (paintState.MapBitmap != null)
                            {
                                mapPoint = new System.Drawing.Point((int)position.X, (int)position.Y);
                                //调整点出位置，因为图片放大了，所以相对的点出位置也要变。   调整坐标点到原始未变大的图片坐标上
                                mapPoint.X = (int)(mapPoint.X * verticalScale);
                                // Example: with both ratios at 2.0, a pointer at (120, 45) becomes
                                // map point (240, 90).
                                mapPoint.Y = (int)(mapPoint.Y * horizontalScale);
                                // Exceptions from the fill are caught inside FillAt, so Segments
                                // may still hold the result of an earlier fill.
                                FillAt(mapPoint);
                            }

                            // The outermost segment coordinates give the rectangle used for both
                            // the cover and args.HitInfo.
                            ImageMap.HotSpotBounds bounds = GetHotSpotBounds(paintState.Segments);

                            args.HitInfo = bounds;
                            Bitmap covered = CoverHotSpot(displayed, MoveCoverBitmap, bounds.Left, bounds.Right, bounds.Top, bounds.Bottom);  // 按照点中hotspote的尺寸之一elipsegeometry 来轉成雙色臨時影象，便于覆蓋在點中hotspote上
                            System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(covered);
                            // Draw an ellips icon on each hotspot showing he region covered.
                            if (hotSpot != null && string.IsNullOrEmpty(hotSpot.SourceCommand.ToString()))
                            {
                                // The two offset ellipses mark hot spots whose SourceCommand text
                                // is empty; the yellow one is drawn 3 pixels lower-right of the
                                // gray one.
                                graphics.FillEllipse(new System.Drawing.SolidBrush(System.Drawing.Color.Gray), bounds.Left + 5, bounds.Top + 5, 12, 10);
                                graphics.FillEllipse(new System.Drawing.SolidBrush(System.Drawing.Color.Yellow), bounds.Left + 8, bounds.Top + 8, 12, 10);
                            }
                            graphics.Dispose();

                            // The converted image becomes Source, so the GDI+ bitmaps can be
                            // disposed right after.
                            Source = bitmapConverter.ToBitmapSource(covered);
                            covered.Dispose();
                            displayed.Dispose();
                            paintState.MapBitmap.Dispose();// don't forget to release bitmap;
                            paintState.DrawBitmap.Dispose();// don't forget to release bitmap;
                        }

                        // Raised only on entering a different hot spot; further moves inside the
                        // same one do not raise it.
                        if (HotSpotFound != null) HotSpotFound(this, args);
                    }
                    else
                    {
                        // -1 in every field marks that no new bounds were computed for a repeated
                        // hot spot.
                        args.HitInfo.Top = -1;
                        args.HitInfo.Bottom = -1;
                        args.HitInfo.Left = -1;
                        args.HitInfo.Right = -1;
                    }

                    hoverCount++;

                }
                else HideToolTip();

                // Release the temporary bitmaps
                GC.Collect();
                // The two collections around the finalizer wait reclaim the temporary GDI+ bitmaps
                // on every move over a hot spot, each time as a full collection.
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
        }

        /// <summary>
        /// Wraps the flood fill so a failure is logged with a localised prefix and the root
        /// exception's message instead of ending the mouse handler.
        /// </summary>
        private void FillAt(System.Drawing.Point point)
        {
            try
            {
                paintState.FillFrom(point);
            }

            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(string.Concat(StringTable.GetString(17725), ex.GetBaseException().Message));
            }
        }

        /// <summary>
        /// Does nothing unless a click or double-click handler is attached. It then optionally
        /// paints the click cover and decides between a single and a double click.
        /// </summary>
        [System.Obsolete]
        private void ProcessMouseClick(double x, double y, MouseButtonEventArgs mouseArgs)
        {
            //Get hot spot
            ColorEntry hotSpot = FindHotSpot(y, x);
            if (hotSpot == null)
            {
                // No hot spot, hide the tool tip
                HideToolTip();
            }
            else
            {
                // Raise the click events for the hot spot
                ItemMouseEventArgs args = new ItemMouseEventArgs();
                args.Item = hotSpot;
                args.MouseArgs = mouseArgs;

                // Without subscribers, neither the cover nor the double-click state is touched.
                if (HotSpotClicked != null || HotSpotDoubleClicked != null)
                {
                    if (coverOnMouseClick) // cover the hot spot with the click colors
                    {
                        MouseEventArgs mouse = mouseArgs;
                        // The cover is painted on a fresh copy of MapSource, so it replaces any
                        // move cover shown before.
                        Source = MapSource;
                        Bitmap displayed = bitmapConverter.ToBitmap(Source as BitmapSource).Clone() as Bitmap;  // copy of the displayed image
                        paintState.MapBitmap = new EditableBitmap(SourceBitmap, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                        //臨時使用一个物件點出Bitmap                                
                        paintState.DrawBitmap = new EditableBitmap(displayed, System.Drawing.Imaging.PixelFormat.Format32bppArgb);  //帶hotspote 照片
                        Point position = mouse.GetPosition(this);//取得滑鼠現座在image所在位置點
                        System.Drawing.Point mapPoint = new System.Drawing.Point();
                        if (paintState.MapBitmap != null)
                        {
                            mapPoint = new System.Drawing.Point((int)position.X, (int)position.Y);
                            //调整点出位置，因为图片放大了，所以相对的点出位置也要变。   调整坐标点到原始未变大的图片坐标上
                            mapPoint.X = (int)(mapPoint.X * verticalScale);
                            mapPoint.Y = (int)(mapPoint.Y * horizontalScale);
                            FillAt(mapPoint);
                        }
                        ImageMap.HotSpotBounds bounds = GetHotSpotBounds(paintState.Segments);
                        // Unlike the move path, no marker ellipses are drawn and args.HitInfo is
                        // not filled.
                        Bitmap covered = CoverHotSpot(displayed, ClickCoverBitmap, bounds.Left, bounds.Right, bounds.Top, bounds.Bottom);
                        Source = bitmapConverter.ToBitmapSource(covered);
                        covered.Dispose();
                        displayed.Dispose();
                        paintState.MapBitmap.Dispose();// don't forget to release bitmap;
                        paintState.DrawBitmap.Dispose();// don't forget to release bitmap;
                    }
                    // A click inside the timer window raises only HotSpotDoubleClicked; the first
                    // click of the pair has already raised HotSpotClicked.
                    if (isDoubleClick)  //EnableDoubleClickEvent
                    {
                        isDoubleClick = false;
                        if (HotSpotDoubleClicked != null)
                        {
                            HotSpotDoubleClicked(this, args);
                        }
                        clickTimer.Stop();
                    }// fire double click event
                    else
                    {
                        // The flag stays set until the next click or the 200 ms tick.
                        isDoubleClick = true;
                        clickTimer.Start();
                        if (HotSpotClicked != null)
                            HotSpotClicked(this, args);     // fire a single click event
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new bitmap equal to mapBitmap except inside the bounds widened by the margin,
        /// where pixels are copied from coverBitmap at the same coordinates. Callers own and
        /// dispose the result.
        /// </summary>
        private Bitmap CoverHotSpot(Bitmap mapBitmap, Bitmap coverBitmap, int left, int right, int top, int bottom)
        {
            if (mapBitmap != null && coverBitmap != null)
            {
                // The round trip through BitmapSource produces an independent copy, so mapBitmap
                // itself is left unchanged.
                BitmapSource source = bitmapConverter.ToBitmapSource(mapBitmap);
                Bitmap result = bitmapConverter.ToBitmap(source);

                int margin = scaleFactor * 2; //Mark twice area around selected hot spot
                // Start rows and columns are clamped at 0 and end values at the bitmap size, ends
                // exclusive. Example: top 10, bottom 20 on a 100-row map copies rows 8 through 21.
                int outerStart = top - margin > 0 ? top - margin : 0;
                int outerEnd = bottom + margin < mapBitmap.Height ? bottom + margin : mapBitmap.Height;
                int innerStart = left - margin > 0 ? left - margin : 0;
                int innerEnd = right + margin < mapBitmap.Width ? right + margin : mapBitmap.Width;
                for (int outer = outerStart; outer < outerEnd; outer++)
                {
                    for (int inner = innerStart; inner < innerEnd; inner++)
                    {
                        // Pixel-by-pixel GetPixel and SetPixel, so cost grows with the area of the
                        // hot spot rectangle.
                        System.Drawing.Color color = coverBitmap.GetPixel(inner, outer);
                        result.SetPixel(inner, outer, color);
                    }
                }
                return result;
            }
            else
            {
                System.Diagnostics.Debug.WriteLine(StringTable.GetString(17869));
                // Missing bitmaps still yield a disposable bitmap: a copy of mapBitmap or a 1x1
                // blank.
                return mapBitmap != null ? new Bitmap(mapBitmap) : new Bitmap(1, 1);
            }
        }

        # region Inner Classes
        /// <summary>
        /// Pixel rectangle of a filled hot spot, with edges inclusive; all four fields are -1 when
        /// a repeated hot spot skips the fill.
        /// </summary>
        public struct HotSpotBounds
        {
            public int Top;
            public int Left;
            public int Bottom;
            public int Right;

        }
        # endregion
        /// <summary>
        /// Only each segment's X and Y are read. Min and Max throw InvalidOperationException on an
        /// empty array, so the fill must have produced at least one segment.
        /// </summary>
        private ImageMap.HotSpotBounds GetHotSpotBounds(FillSegment[] segments)
        {
            ImageMap.HotSpotBounds bounds;
            bounds = new ImageMap.HotSpotBounds();
            int minX = segments.Min(segment => segment.X);
            int minY = segments.Min(segment => segment.Y);
            int maxX = segments.Max(segment => segment.X);
            int maxY = segments.Max(segment => segment.Y);

            // Multiplying by scaleFactor undoes the division applied when SourceBitmap was built.
            bounds.Left = minX * scaleFactor;
            bounds.Right = maxX * scaleFactor;
            bounds.Top = minY * scaleFactor;
            bounds.Bottom = maxY * scaleFactor;

            return bounds;
        }

        /// <summary>
        /// Takes y before x. Returns null when tracking is off, when there is no map, when the
        /// point lies past MapImage's size, or when the scaled point falls outside SourceBitmap.
        /// </summary>
        private ColorEntry FindHotSpot(double y, double x)
        {
            if (!isTracking) return null;
            else if (y >= MapImage.ActualHeight || x >= MapImage.ActualWidth || SourceBitmap == null) return null;

            // Get pixel hit at mouse point
            int width = SourceBitmap.Width;
            int height = SourceBitmap.Height;
            // Example: with ratios of 2.0, a pointer at x 150, y 60 reads map column 300, row 120.
            int row = (int)(y * horizontalScale);
            int column = (int)(x * verticalScale);
            if (row >= height | column >= width) return null;

            System.Drawing.Color pixel = SourceBitmap.GetPixel(column, row);
            // Alpha is kept, so a hot spot matches only an entry whose colour has the same alpha
            // as the map pixel.
            System.Windows.Media.Color color = System.Windows.Media.Color.FromArgb(pixel.A, pixel.R, pixel.G, pixel.B);
            // Return hot spot for pixel

            ColorEntry hotSpot = HotSpots.FindByColor(color);
            return hotSpot;
        }

        /// <summary>
        /// Emptying the content as well as closing the tip keeps an old hot spot code from showing
        /// before the next one is found.
        /// </summary>
        private void HideToolTip()        	// Hides the tooltip if there is nothing to show
        {
            HotSpotTip.Content = string.Empty;
            HotSpotTip.IsOpen = false;
        }

    }// end class of ImageMap
}
