/*
 * Shows an image and treats a second, colour-coded MapImage as a hit map: the pixel colour under
 * the pointer, scaled from control to bitmap coordinates, selects a HotSpotElement from HotSpots
 * by colour. Loaded builds the lookup bitmap m_bmp, the pixel array, the scale factors and the
 * shared flood filler, and saves the displayed Source as the default image, so hotspot lookups and
 * fills depend on it having run. Mouse moves raise HotSpotFound and drive the tooltip; mouse downs
 * raise HotSpotClicked. Both paths, and DoFloodFill, can highlight a region by flood filling from
 * the pointer, always starting again from the saved default image.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Design;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ToolEditCommand.FloodFill;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace ToolEditCommand
{
    /// <summary>
    /// Derives from the WPF Image, so Source is the picture the user sees, while this class only
    /// reads MapImage for colour lookups.
    /// </summary>
    public class ImageMap : System.Windows.Controls.Image
    {
        /// <summary>
        /// Points the default style key at ImageMap so WPF looks for a theme style keyed by this
        /// type instead of the Image style.
        /// </summary>
        static ImageMap()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ImageMap),
                                                                      new FrameworkPropertyMetadata(typeof(ImageMap)));
        }
        private string CurrentToolTip;
        private string NewToolTip;
        public ToolTip m_tooltip;
        public BitmapImage m_Hbmp;
        /// <summary>
        /// Gates all hotspot lookups: GetUnderlyingHotSpot returns null while it is false, and
        /// InitializeAsSmartPictureBox sets it to true.
        /// </summary>
        private bool m_beSmart;

        /// <summary>
        /// Start of the hover timing window, reset to now once more than 1500 ms have passed since
        /// it was last set.
        /// </summary>
        private DateTime t1;
        private DateTime t2;
        private System.Collections.ICollection Icollection;

        /// <summary>
        /// Handlers are wired here, and t1 starts the hover timing window at construction.
        /// </summary>
        public ImageMap()
        {
            InitializeAsSmartPictureBox();
            this.t1 = DateTime.Now;
        }
        private Image _mapImage;

        private String m_tooltipTitle;
        private bool m_enableOnMouseMove;
        private bool m_enableCoverColorOnMouseMove = false;
        private bool m_enableCoverColorOnMouseClick;
        /// <summary>
        /// Per-pixel copy of MapImage; GetUnderlyingHotSpot uses its upper bounds to reject
        /// positions outside the bitmap.
        /// </summary>
        private PixelColor[,] Pixels_bmp;
        public Image _imageAfterConvert;
        private System.Drawing.Bitmap m_bmp2;
        /// <summary>
        /// Displayed image saved at load; every highlight starts from it, and moving off a hotspot
        /// restores it.
        /// </summary>
        public BitmapSource _defaultBitmapSource;
        /// <summary>
        /// One filler shared by hover, click and DoFloodFill, so a FillColor set by DoFloodFill
        /// also colours later hover and click highlights.
        /// </summary>
        protected FloodFill.AbstractFloodFiller floodFiller;
        /// <summary>
        /// Drawing copy of MapImage used for GetPixel lookups; null until Loaded has converted it.
        /// </summary>
        public System.Drawing.Bitmap m_bmp;
        public event EventHandler<HotSpotEventArgs> HotSpotFound;
        public event EventHandler<HotSpotEventArgs> HotSpotClicked;

        [Bindable(true)]
        [Description("The image associated with the control")]
        [Category("Appearance")]
        [Editor("System.Windows.Forms.ImageEditorIndex, System.Design", typeof(UITypeEditor))]
        public Image MapImage
        {
            // Reading the property also fills Pixels_bmp on first access, so code that reads
            // MapImage before Pixels_bmp, as GetUnderlyingHotSpot does, finds the array built.
            get
            {
                if (_mapImage != null)
                {
                    if (Pixels_bmp == null)
                        Pixels_bmp = BitmapImageHelper.GetPixels(_mapImage.Source as BitmapSource);
                    return _mapImage;
                }
                else
                {
                    return _mapImage;
                }
            }
            set { _mapImage = value; }
        }

        public string TooltipTitle
        {
            get { return m_tooltipTitle; }
            // Assigns the text to the ToolTip property of m_tooltip itself; the hover text shown
            // comes from the hotspot Title set as Content.
            set
            {
                m_tooltipTitle = value;
                m_tooltip.ToolTip = m_tooltipTitle;
            }
        }

        /// <summary>
        /// When false, hovering still updates the tooltip content but never opens it.
        /// </summary>
        public bool EnableTipsOnMouseMove
        {
            get { return m_enableOnMouseMove; }
            set { m_enableOnMouseMove = value; }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public HotSpotElementCollection HotSpots
        {
            get { return m_hotSpots; }
        }

        /// <summary>
        /// Design-time editor that shows a modal file dialog filtered to text files and returns the
        /// chosen path.
        /// </summary>
        internal class FilteredFileNameEditor : UITypeEditor
        {
            private Microsoft.Win32.OpenFileDialog ofd =new Microsoft.Win32.OpenFileDialog();
            public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
            {
                return UITypeEditorEditStyle.Modal;
            }

            public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
            {
                ofd.FileName = value.ToString();
                ofd.Filter = "Text File|*.txt|All Files|*.*";
                if (ofd.ShowDialog().HasValue)
                {
                    return ofd.FileName;
                }
                return base.EditValue(context, provider, value);
            }
        }

        private HotSpotElementCollection m_hotSpots = new HotSpotElementCollection();


        int count = 0;
        /// <summary>
        /// Ratio of source height to displayed height; it scales vertical (Y) positions. Example: a
        /// source 600 high shown 300 high gives 2, so pointer Y 100 reads pixel row 200.
        /// </summary>
        public double x_rate=1;
        /// <summary>
        /// Ratio of source width to displayed width; it scales horizontal (X) positions.
        /// </summary>
        public double y_rate=1;

        public bool IsEnableCoverColorOnMouseMove
        {
            get { return m_enableCoverColorOnMouseMove; }
            set { m_enableCoverColorOnMouseMove = value; }
        }
        public bool IsEnableCoverColorOnMouseClick
        {
            get { return m_enableCoverColorOnMouseClick; }
            set { m_enableCoverColorOnMouseClick = value; }
        }

        /// <summary>
        /// Sets up the tooltip, placed at the mouse point and drawn partly transparent, and
        /// subscribes every handler.
        /// </summary>
        private void InitializeAsSmartPictureBox()
        {
            m_beSmart = true;
            this.m_tooltip = new ToolTip();
            this.m_tooltipTitle = "You're on";
            this.m_tooltip.Opacity = 0.8;
            this.m_tooltip.HasDropShadow = true;
            this.m_tooltip.Placement = PlacementMode.MousePoint;
            MouseDown += ImageMap_MouseDown;
            Loaded += OnLoaded;
            SizeChanged += ImageMap_SizeChanged;
            this.MouseMove += OnMouseMoveOverControl;
            this.PreviewKeyDown += ImageMap_KeyDown;
        }
        private void ImageMap_KeyDown(object sender, KeyEventArgs e)
        {

        }

        /// <summary>
        /// Recomputes both scale factors whenever layout changes the displayed size, so pointer
        /// positions keep mapping to the right bitmap pixels.
        /// </summary>
        private void ImageMap_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (Source != null)
            {
                x_rate = Source.Height / ActualHeight;
                y_rate = Source.Width / ActualWidth;
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Source != null)
                {
                    x_rate = Source.Height / ActualHeight;
                    y_rate = Source.Width / ActualWidth;
                    // m_bmp and Pixels_bmp are built from MapImage, not from Source; the guard
                    // above only tests Source.
                    m_bmp = BitmapImageHelper.ConvertBitMapImageToBitmap(MapImage.Source as BitmapSource);

                    BitmapSource bm = MapImage.Source as BitmapSource;

                    Pixels_bmp = BitmapImageHelper.GetPixels(MapImage.Source as BitmapSource);
                    byte[] pixels = BitmapImageHelper.ConvertToByteArray(Pixels_bmp);

                    byte[] backedUpPixelsArr = pixels;

                    // Rebuilds an image from the pixel bytes with a stride of 4 bytes per pixel,
                    // e.g. 640 pixels wide gives 2560 bytes per row.
                    var bmi = BitmapSource.Create(bm.PixelWidth, bm.PixelHeight, bm.DpiX, bm.DpiY, bm.Format, bm.Palette, pixels, bm.PixelWidth * 4);
                    Image img1 = new Image();
                    img1.Source = bmi;
                    _imageAfterConvert = img1;

                    floodFiller = new FloodFill.QueueLinearFloodFiller(floodFiller);
                    // Light coral stays the highlight colour until DoFloodFill sets another.
                    floodFiller.FillColor = System.Drawing.Color.LightCoral;
                    // Saved after the conversions, so a failure above leaves _defaultBitmapSource
                    // null.
                    _defaultBitmapSource = Source as BitmapSource;
                }    

            }
            catch (Exception ex)
            {
                // In the designer, errors are swallowed without logging.
                if (!System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
                {
                    GarviDor.ErrorLog.CatchMessage(ex);
                }
            }
        }
        /// <summary>
        /// Same calculation as the size handler but without its null check on Source; GetColor
        /// calls it before every read.
        /// </summary>
        public void UpdateRate()
        {
            x_rate = Source.Height / ActualHeight;
            y_rate = Source.Width / ActualWidth;
        }
        /// <summary>
        /// Maps a control position to bitmap pixels and returns the colour from m_bmp. Example:
        /// shown at half size (both rates 2), point (50, 30) reads pixel (100, 60).
        /// </summary>
        public System.Drawing.Color GetColor(Point p)
        {
            UpdateRate();
            System.Drawing.Color Cl = m_bmp.GetPixel((int)(p.X*y_rate), (int)(p.Y*x_rate));
            return Cl;
        }
        /// <summary>
        /// Any mouse button starts the click path, with the position taken relative to this
        /// control.
        /// </summary>
        private void ImageMap_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Point p = e.GetPosition(this);
            PrepareAndRaiseClickEvent(p.X, p.Y, e);
        }
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
        }
        protected virtual void OnClickInternal(object sender, MouseEventArgs e)
        {

        }
        private void OnMouseMoveOverControl(object sender, MouseEventArgs e)
        {
            Point p = e.GetPosition(this);
            if (m_beSmart == true)
            {
                PrepareAndRaiseFoundEvent(p.X, p.Y, e);
            }
        }
        #region Hover
        /// <summary>
        /// Hotspot found by the previous mouse move; the tooltip and highlight are redone only when
        /// the hotspot under the pointer differs from it.
        /// </summary>
        protected HotSpotElement old_elem=null;
        /// <summary>
        /// GetUnderlyingHotSpot receives the vertical position first.
        /// </summary>
        private void PrepareAndRaiseFoundEvent(double horizontal, double vertical, MouseEventArgs e)
        {
            HotSpotElement HotSpot = GetUnderlyingHotSpot(vertical, horizontal);
            // Off any hotspot: restores the unhighlighted image, hides the tooltip and clears
            // old_elem so that re-entering the same hotspot triggers again.
            if (HotSpot == null)
            {
                Source = _defaultBitmapSource;
                this.HideTooltip();
                old_elem = HotSpot;
                return;
            }
            HotSpotEventArgs args = new HotSpotEventArgs();
            args.HotSpot = HotSpot;
            args.mouseArg = e;
            // Handlers run before the tooltip check so they can set CancelTooltip.
            if (HotSpotFound != null)
            {
                HotSpotFound(this, args);
            }
                if (args.CancelTooltip == false)
            {
                t2 = DateTime.Now;
                // Elapsed time since t1; after more than 1500 ms the window restarts, e.g. a hover
                // at 2000 ms resets both stamps.
                double tinh = (t2 - t1).TotalMilliseconds;
                if (tinh > 1500)
                {
                    t1 = DateTime.Now;
                    t2 = DateTime.Now;
                }
                // Moving within one hotspot arrives here with an equal element and skips the rest.
                if (!(HotSpot.Equals(old_elem)))
                {
                    if (m_enableOnMouseMove == true) this.m_tooltip.IsOpen = true;
                    old_elem = HotSpot;
                    Debug.WriteLine(args.HotSpot.Description);
                    this.m_tooltip.Content = args.HotSpot.Title;
                    this.m_tooltip.ClipToBounds = true;

                    // Highlight: reset Source, give the filler copies of the hit map and the
                    // default image, fill from the pointer converted to pixels, then paint the
                    // filled positions onto a fresh copy of the default image.
                    if (m_enableCoverColorOnMouseMove == true)
                    {
                  
                        MouseEventArgs e1 = e;

                            Source =  _defaultBitmapSource;
                            System.Drawing.Bitmap bitmap = m_bmp.Clone() as Bitmap;
                            System.Drawing.Bitmap filled_bitmap = BitmapImageHelper.ConvertBitMapImageToBitmap(Source as BitmapSource).Clone() as Bitmap;

                            // The filler gets clones, so m_bmp itself is not handed over.
                            floodFiller.Bitmap = new EditableBitmap(bitmap, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                            floodFiller.Filled_Bitmap = new EditableBitmap(filled_bitmap, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

                            Point pt = e1.GetPosition(this);
                            if (floodFiller.Bitmap != null)
                            {
                                // Example: y_rate 2 and x_rate 1.5 turn pointer (120, 80) into
                                // pixel (240, 120).
                                System.Drawing.Point pt1 = new System.Drawing.Point((int)pt.X, (int)pt.Y);
                                pt1.X =(int)( pt1.X *y_rate);
                                pt1.Y =(int)( pt1.Y *x_rate);
                                DoFill(pt1);
                            }

                            System.Drawing.Bitmap bm_source = BitmapImageHelper.ConvertBitMapImageToBitmap(_defaultBitmapSource);
                            // Hover uses ChangeAPartOfBitmap2, while the click path uses
                            // ChangeAPartOfBitmap.
                            System.Drawing.Bitmap res=BitmapImageHelper.ChangeAPartOfBitmap2(bm_source,floodFiller.FillPostionArray);
                            Source = BitmapImageHelper.ConvertBitMapToImageBitmap(res);
    
                    }
                }
                count++;
            }
            else
            {
                // A handler that sets CancelTooltip closes the tooltip for this move.
                HideTooltip();
            }
        }
        /// <summary>
        /// Runs the shared filler from a pixel point. On failure it shows a message box naming only
        /// the exception type, and callers go on with whatever FillPostionArray and Filled_Bitmap
        /// then hold.
        /// </summary>
        private void DoFill(System.Drawing.Point pt)
        {
            try
            {
                floodFiller.FloodFill(pt);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(string.Format("An exception of type '{0}' occurred when performing the fill operation.", ex.GetType().Name));
            }


        }


        #endregion
        #region Click
        /// <summary>
        /// This passes the positions on as the hover path does. The highlight is drawn
        /// only when HotSpotClicked has subscribers, and it is drawn before they run, so handlers
        /// see the highlighted Source. args.mouseArg is null when called from DoFloodFill.
        /// </summary>
        private void PrepareAndRaiseClickEvent(double horizontal, double vertical, MouseButtonEventArgs e)
        {
            HotSpotElement HotSpot = GetUnderlyingHotSpot(vertical, horizontal);
            // Unlike the hover path, this leaves Source unchanged, so any highlight stays on
            // screen.
            if (HotSpot == null)
            {
                this.HideTooltip();
                return;
            }

                    HotSpotEventArgs args = new HotSpotEventArgs();
                    args.HotSpot = HotSpot;
                    args.mouseArg = e;
                    if (HotSpotClicked != null)
                    {

                        // Same steps as the hover highlight, run only when clicks are set to
                        // highlight.
                        if (m_enableCoverColorOnMouseClick == true)
                        { 
                            MouseEventArgs e1 = e;
                            Source = _defaultBitmapSource;
                            System.Drawing.Bitmap bitmap = m_bmp.Clone() as Bitmap;
                            System.Drawing.Bitmap filled_bitmap = BitmapImageHelper.ConvertBitMapImageToBitmap(Source as BitmapSource).Clone() as Bitmap;

                            floodFiller.Bitmap = new EditableBitmap(bitmap, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                            floodFiller.Filled_Bitmap = new EditableBitmap(filled_bitmap, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

                            // With no mouse arguments, the given control position is used.
                            Point pt = e1 != null ? e1.GetPosition(this) : new Point(horizontal, vertical);
                            if (floodFiller.Bitmap != null)
                            {
                                System.Drawing.Point pt1 = new System.Drawing.Point((int)pt.X, (int)pt.Y);
                                pt1.X = (int)(pt1.X * y_rate);
                                pt1.Y = (int)(pt1.Y * x_rate);
                                DoFill(pt1);
                            }

                            System.Drawing.Bitmap bm_source = BitmapImageHelper.ConvertBitMapImageToBitmap(_defaultBitmapSource);
                            System.Drawing.Bitmap res = BitmapImageHelper.ChangeAPartOfBitmap(bm_source, floodFiller.FillPostionArray);
                            Source = BitmapImageHelper.ConvertBitMapToImageBitmap(res);

                        }
                        HotSpotClicked(this, args);
                    }
            
        }
        #endregion

        /// <summary>
        /// Fills from a control position in the given WPF colour and shows the filler's
        /// Filled_Bitmap directly, without a hotspot lookup or any event; the colour stays on the
        /// shared filler.
        /// </summary>
        public void DoFloodFill(Point p,System.Windows.Media.Color fillColor)
        {
            // Alpha is carried over, so a partly transparent WPF colour gives a partly transparent
            // fill.
            floodFiller.FillColor = System.Drawing.Color.FromArgb(fillColor.A, fillColor.R, fillColor.G, fillColor.B);
            Source = _defaultBitmapSource;
            System.Drawing.Bitmap bitmap = m_bmp.Clone() as Bitmap;
            System.Drawing.Bitmap filled_bitmap = BitmapImageHelper.ConvertBitMapImageToBitmap(Source as BitmapSource).Clone() as Bitmap;

            floodFiller.Bitmap = new EditableBitmap(bitmap, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            floodFiller.Filled_Bitmap = new EditableBitmap(filled_bitmap, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            if (floodFiller.Bitmap != null)
            {
                System.Drawing.Point pt = new System.Drawing.Point();
                pt.X = (int)(p.X*y_rate );
                pt.Y = (int)(p.Y *x_rate);
                

                DoFill(pt);


            }
            BitmapSource s= BitmapImageHelper.ConvertBitMapToImageBitmap(floodFiller .Filled_Bitmap.Bitmap );
            Source =s;
        }
        /// <summary>
        /// Same fill with a Drawing colour, then runs the click path at the same control position,
        /// which raises HotSpotClicked when a hotspot lies under it.
        /// </summary>
        public void DoFloodFill(Point p,System.Drawing.Color fillColor)
        {
            floodFiller.FillColor =fillColor;
            Source = _defaultBitmapSource;
            System.Drawing.Bitmap bitmap = m_bmp.Clone() as Bitmap;
            System.Drawing.Bitmap filled_bitmap = BitmapImageHelper.ConvertBitMapImageToBitmap(Source as BitmapSource).Clone() as Bitmap;

            floodFiller.Bitmap = new EditableBitmap(bitmap, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            floodFiller.Filled_Bitmap = new EditableBitmap(filled_bitmap, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            if (floodFiller.Bitmap != null)
            {
                System.Drawing.Point pt = new System.Drawing.Point();
                pt.X = (int)(p.X*y_rate );
                pt.Y = (int)(p.Y *x_rate);
                

                DoFill(pt);


            }
            BitmapSource s= BitmapImageHelper.ConvertBitMapToImageBitmap(floodFiller .Filled_Bitmap.Bitmap );
            Source =s;
            // When click highlighting is on and handlers exist, that path resets Source to the
            // default image and draws its own highlight, replacing the image set just above.
            PrepareAndRaiseClickEvent(p.X, p.Y,null);
        }

        /// <summary>
        /// Recolours the pixels whose first index runs from X2 up to Y2 and whose second index runs
        /// from X1 up to Y1, end bounds excluded, then builds an image from the array.
        /// </summary>
        private BitmapImage ToMau(BitmapImage btm, int X1, int X2, int Y1, int Y2, System.Windows.Media.Color color)
        {
            PixelColor[,] Pixels = BitmapImageHelper.GetPixels(btm);
            for (int i = X1; i < Y1; i++)
            {
                for (int j = X2; j < Y2; j++)
                {
                    Pixels[j, i].SetColor(color);
                }
            }
            // Row size in bytes, rounded up to whole bytes: 100 pixels at 32 bits gives (3200 + 7)
            // / 8 = 400.
            int stride = int.Parse((((btm.PixelWidth * btm.Format.BitsPerPixel) + 7) / 8).ToString()); //mảng theo hàng
            Image img1 = new Image();
            img1.Source = BitmapSource.Create(btm.PixelWidth, btm.PixelHeight, btm.DpiX, btm.DpiY, btm.Format, btm.Palette, Pixels, stride);
            BitmapImage sq = img1.Source as BitmapImage;

            return sq;
        }

        /// <summary>
        /// Compares red, green and blue only; alpha is ignored.
        /// </summary>
        private bool SoSanhMau(System.Windows.Media.Color c1, System.Windows.Media.Color c2)
        {
            if (c1.B == c2.B && c1.G == c2.G && c1.R == c2.R ) return true;
            else return false;
        }

        private Rectangle GetRectHotSpot(Point clickedPoint, System.Windows.Media.Color hotSpotColor, BitmapImage btm)
        {
            
            Rectangle r = new Rectangle();
            return r;
        }


        /// <summary>
        /// Returns null before Loaded has built m_bmp. GetPixel takes column first. The lookup
        /// colour includes alpha.
        /// </summary>
        private HotSpotElement GetUnderlyingHotSpot(double vertical, double horizontal)
        {
            
            // Returns null when lookups are off, when the position is at or past MapImage Height
            // or Width, or when m_bmp is not built yet.
            if (m_beSmart == false )
            {
                return null;
            }
            else if (vertical >= MapImage.Height || horizontal >= MapImage.Width || m_bmp==null)
            {
                return null;
            }
            else
            {
                // Highest valid index of each array dimension, e.g. 299 for 300 entries.
                int l1=Pixels_bmp.GetUpperBound(0);
                int l2= Pixels_bmp.GetUpperBound(1);

                int row = (int)(vertical * x_rate);
                int column = (int)(horizontal * y_rate);
                // Rows are checked against the first dimension and columns against the second;
                // because the test is >=, the last index of each also returns null.
                if (row >= l1 | column >= l2)
                {
                    return null;
                }
                // Reads the colour at the scaled pixel; the hotspot whose colour matches, or null,
                // is the result.
                System.Drawing.Color cl = m_bmp.GetPixel(column, row);
                System.Windows.Media.Color sc = System.Windows.Media.Color.FromArgb(cl.A, cl.R, cl.G, cl.B);
                HotSpotElement element = HotSpots.FindHotSpot(sc);
                return element;
            }
        }
        /// <summary>
        /// Clears the text set by TooltipTitle and closes the popup.
        /// </summary>
        private void HideTooltip()
        {
            this.m_tooltip.ToolTip = string.Empty;
            m_tooltip.IsOpen = false;
        }
    }

    /// <summary>
    /// Pixel value kept twice, as separate BGRA bytes and as a WPF Color; every constructor and
    /// SetColor keep both in step.
    /// </summary>
    public class PixelColor
    {

        public byte Blue;
        public byte Green;
        public byte Red;
        public byte Alpha;

        public Color color;
        public PixelColor()
        {
            // The default is all channels zero, which is transparent black.
            Alpha = Red = Green = Blue = 0;
            color = new Color { A = 0, R = 0, B = 0, G = 0 };
        }

        /// <summary>
        /// Parameters follow blue, green, red, alpha order.
        /// </summary>
        public PixelColor(byte _Blue, byte _Green, byte _Red, byte _Alpha)
        {
            color = new Color();
            Blue = color.B = _Blue;
            Green = color.G = _Green;
            Red = color.R = _Red;
            Alpha = color.A = _Alpha;
        }

        public PixelColor(Color color)
        {
            Blue = color.B;
            Red = color.R;
            Green = color.G;
            Alpha = color.A;
            this.color = color;
        }

        /// <summary>
        /// Copies each channel into both the byte fields and the stored Color.
        /// </summary>
        public void SetColor(Color _color)
        {
            Blue = color.B = _color.B;
            Red = color.R = _color.R;
            Green = color.G = _color.G;
            Alpha = color.A = _color.A;
        }
    }
}
