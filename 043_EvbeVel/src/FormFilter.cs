/*
 * Base window for report filter dialogs that keeps the filter values as untyped dependency
 * properties, seeds them from system variables when it is constructed, and writes them back when
 * the embedded ConfirmGridView raises OK. On load it finds that grid and hooks the grid's OK event
 * and button clicks. It also watches visibility: showing the window backs up the two dates, and
 * hiding it either rolls them back or, if OK was pressed since the last activation, may show a
 * wait window. The field buttonstate links these handlers: OnActivated resets it and grid_OnOk
 * sets it. A non-null result from Call.Method on load skips all of this wiring.
 */
using System;
using System.ComponentModel;
using System.Windows;
using DalnoLio;
using static DalnoLio.Sys;
using GarviDor;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Editors;
using System.Windows.Threading;
using System.IO;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Linq;

namespace EvbeVel
{
    public class FormFilter : Form
    {
        #region ==========  DependencyProperty  ==========
        /// <summary>
        /// Defaults are evaluated once, when the class is initialized, so the date, month and year
        /// defaults are those of the day the type was first used, not of each new dialog; every
        /// property is typed object, so readers must cast, as the constructor does for M_NGAY_MS.
        /// </summary>
        public static readonly DependencyProperty M_NGAY_CT1Property = DependencyProperty.Register("M_NGAY_CT1", typeof(object), typeof(FormFilter), new UIPropertyMetadata(DateTime.Today.Date));
        public static readonly DependencyProperty M_NGAY_CT2Property = DependencyProperty.Register("M_NGAY_CT2", typeof(object), typeof(FormFilter), new UIPropertyMetadata(DateTime.Today.Date));
        public static readonly DependencyProperty M_THANG1Property = DependencyProperty.Register("M_THANG1", typeof(object), typeof(FormFilter), new UIPropertyMetadata(DateTime.Today.Month));
        public static readonly DependencyProperty M_THANG2Property = DependencyProperty.Register("M_THANG2", typeof(object), typeof(FormFilter), new UIPropertyMetadata(DateTime.Today.Month));
        public static readonly DependencyProperty M_KY1Property = DependencyProperty.Register("M_KY1", typeof(object), typeof(FormFilter), new PropertyMetadata(DateTime.Today.Month));
        public static readonly DependencyProperty M_KY2Property = DependencyProperty.Register("M_KY2", typeof(object), typeof(FormFilter), new PropertyMetadata(DateTime.Today.Month));
        public static readonly DependencyProperty M_NAM_THANG1Property = DependencyProperty.Register("M_NAM_THANG1", typeof(object), typeof(FormFilter), new PropertyMetadata(DateTime.Today.Year));
        public static readonly DependencyProperty M_NAM_THANG2Property = DependencyProperty.Register("M_NAM_THANG2", typeof(object), typeof(FormFilter), new PropertyMetadata(DateTime.Today.Year));
        public static readonly DependencyProperty M_NAM_KY1Property = DependencyProperty.Register("M_NAM_KY1", typeof(object), typeof(FormFilter), new PropertyMetadata(DateTime.Today.Year));
        public static readonly DependencyProperty M_NAM_KY2Property = DependencyProperty.Register("M_NAM_KY2", typeof(object), typeof(FormFilter), new PropertyMetadata(DateTime.Today.Year));
        public static readonly DependencyProperty M_NAM_THANGProperty = DependencyProperty.Register("M_NAM_THANG", typeof(object), typeof(FormFilter), new PropertyMetadata(DateTime.Today.Year));
        public static readonly DependencyProperty M_NAM_KYProperty = DependencyProperty.Register("M_NAM_KY", typeof(object), typeof(FormFilter), new PropertyMetadata(DateTime.Today.Year));
        public static readonly DependencyProperty M_THANGProperty = DependencyProperty.Register("M_THANG", typeof(object), typeof(FormFilter), new PropertyMetadata(DateTime.Today.Month));
        public static readonly DependencyProperty M_KYProperty = DependencyProperty.Register("M_KY", typeof(object), typeof(FormFilter), new PropertyMetadata(DateTime.Today.Month));
        /// <summary>
        /// Code and account filters default to an empty string, and M_MAU_BC_NT and M_MA_CT default
        /// to the boxed int 0; the constructor does not seed M_MA_CT, so it stays 0 until set
        /// through the property.
        /// </summary>
        public static readonly DependencyProperty M_TKProperty = DependencyProperty.Register("M_TK", typeof(object), typeof(FormFilter), new UIPropertyMetadata(""));
        public static readonly DependencyProperty M_TK_DUProperty = DependencyProperty.Register("M_TK_DU", typeof(object), typeof(FormFilter), new PropertyMetadata(""));
        public static readonly DependencyProperty M_DS_TKProperty = DependencyProperty.Register("M_DS_TK", typeof(object), typeof(FormFilter), new PropertyMetadata(""));
        public static readonly DependencyProperty M_DS_TK_DUProperty = DependencyProperty.Register("M_DS_TK_DU", typeof(object), typeof(FormFilter), new PropertyMetadata(""));
        public static readonly DependencyProperty M_MA_KHProperty = DependencyProperty.Register("M_MA_KH", typeof(object), typeof(FormFilter), new UIPropertyMetadata(""));
        public static readonly DependencyProperty M_MA_BPProperty = DependencyProperty.Register("M_MA_BP", typeof(object), typeof(FormFilter), new PropertyMetadata(""));
        public static readonly DependencyProperty M_MA_VTProperty = DependencyProperty.Register("M_MA_VT", typeof(object), typeof(FormFilter), new UIPropertyMetadata(""));
        public static readonly DependencyProperty M_MA_KHOProperty = DependencyProperty.Register("M_MA_KHO", typeof(object), typeof(FormFilter), new UIPropertyMetadata("")); 
        public static readonly DependencyProperty M_MA_DVCSProperty = DependencyProperty.Register("M_MA_DVCS", typeof(object), typeof(FormFilter), new UIPropertyMetadata("")); 
        public static readonly DependencyProperty M_NGAY_MSProperty = DependencyProperty.Register("M_NGAY_MS", typeof(object), typeof(FormFilter), new UIPropertyMetadata(DateTime.Today.Date));
        public static readonly DependencyProperty M_MAU_BC_NTProperty = DependencyProperty.Register("M_MAU_BC_NT", typeof(object), typeof(FormFilter), new UIPropertyMetadata(0));
        public static readonly DependencyProperty M_MA_CTProperty = DependencyProperty.Register("M_MA_CT", typeof(object), typeof(FormFilter), new UIPropertyMetadata(0));
        #endregion

        #region ==========  Property  ==========
        /// <summary>
        /// These wrappers only forward to GetValue and SetValue; WPF bindings call SetValue
        /// directly, so logic added to these setters would not run for bound edits.
        /// </summary>
        public object M_NGAY_CT1
        {
            get { return GetValue(M_NGAY_CT1Property); }
            set { this.SetValue(M_NGAY_CT1Property, value); }
        }

        public object M_NGAY_CT2
        {
            get { return GetValue(M_NGAY_CT2Property); }
            set { this.SetValue(M_NGAY_CT2Property, value); }
        }

        public object M_THANG1
        {
            get { return GetValue(M_THANG1Property); }
            set { this.SetValue(M_THANG1Property, value); }
        }

        public object M_THANG2
        {
            get { return GetValue(M_THANG2Property); }
            set { this.SetValue(M_THANG2Property, value); }
        }

        public object M_KY1
        {
            get => GetValue(M_KY1Property);
            set => SetValue(M_KY1Property, value);
        }

        public object M_KY2
        {
            get => GetValue(M_KY2Property);
            set => SetValue(M_KY2Property, value);
        }
        public object M_NAM_THANG1
        {
            get { return GetValue(M_NAM_THANG1Property); }
            set { this.SetValue(M_NAM_THANG1Property, value); }
        }

        public object M_NAM_THANG2
        {
            get { return GetValue(M_NAM_THANG2Property); }
            set { this.SetValue(M_NAM_THANG2Property, value); }
        }

        public object M_NAM_KY1
        {
            get => GetValue(M_NAM_KY1Property);
            set => SetValue(M_NAM_KY1Property, value);
        }

        public object M_NAM_KY2
        {
            get => GetValue(M_NAM_KY2Property);
            set => SetValue(M_NAM_KY2Property, value);
        }

        public object M_NAM_THANG
        {
            get => GetValue(M_NAM_THANGProperty);
            set => SetValue(M_NAM_THANGProperty, value);
        }

        public object M_NAM_KY
        {
            get => GetValue(M_NAM_KYProperty);
            set => SetValue(M_NAM_KYProperty, value);
        }
        public object M_THANG
        {
            get => GetValue(M_THANGProperty);
            set => SetValue(M_THANGProperty, value);
        }

        public object M_KY
        {
            get => GetValue(M_KYProperty);
            set => SetValue(M_KYProperty, value);
        }

        public object M_TK
        {
            get => GetValue(M_TKProperty);
            set => SetValue(M_TKProperty, value);
        }
        public object M_TK_DU
        {
            get => GetValue(M_TK_DUProperty);
            set => SetValue(M_TK_DUProperty, value);
        }
        public object M_DS_TK
        {
            get => GetValue(M_DS_TKProperty);
            set => SetValue(M_DS_TKProperty, value);
        }
        public object M_DS_TK_DU
        {
            get => GetValue(M_DS_TK_DUProperty);
            set => SetValue(M_DS_TK_DUProperty, value);
        }
        public object M_MA_KH
        {
            get => GetValue(M_MA_KHProperty);
            set => SetValue(M_MA_KHProperty, value);
        }

        public object M_MA_BP
        {
            get => GetValue(M_MA_BPProperty);
            set => SetValue(M_MA_BPProperty, value);
        }

        public object M_MA_VT
        {
            get => GetValue(M_MA_VTProperty);
            set => SetValue(M_MA_VTProperty, value);
        }

        public object M_MA_KHO
        {
            get => GetValue(M_MA_KHOProperty);
            set => SetValue(M_MA_KHOProperty, value);
        }
        public object M_MA_DVCS
        {
            get => GetValue(M_MA_DVCSProperty);
            set => SetValue(M_MA_DVCSProperty, value);
        }
        public object M_NGAY_MS
        {
            get => GetValue(M_NGAY_MSProperty);
            set => SetValue(M_NGAY_MSProperty, value);
        }
        public object M_MAU_BC_NT
        {
            get => GetValue(M_MAU_BC_NTProperty);
            set => SetValue(M_MAU_BC_NTProperty, value);
        }
        public object M_MA_CT
        {
            get => GetValue(M_MA_CTProperty);
            set => SetValue(M_MA_CTProperty, value);
        }
        #endregion
        /// <summary>
        /// Starts at 0, grid_OnOk sets it to 1 and OnActivated resets it to 0; the visibility
        /// handler reads it to choose between rollback and the wait window.
        /// </summary>
        private int buttonstate = 0;
        /// <summary>
        /// Captured in the constructor for the single-period fields; grid_OnOk compares them with
        /// the current values to decide whether the single-period choice overwrites the first bound
        /// of the range.
        /// </summary>
        private object oldmnamthang;
        private object oldmnamky;
        private object oldmthang;
        private object oldmky;
        /// <summary>
        /// Backups of the two dates, taken each time the window becomes visible and restored by
        /// Rollback; both are null until the first show.
        /// </summary>
        private object bkngay1, bkngay2;
        ConfirmGridView grid;
        /// <summary>
        /// Shared by all instances and loaded at most once by IsShowWait; null means it has not
        /// been loaded yet.
        /// </summary>
        private static string[] ExceptionProjects = null;
        /// <summary>
        /// Used when NoWait.txt is absent; splitting on ';' gives three entries.
        /// </summary>
        private static string[] DefaultExceptionProjects = "Ingia_tb;Ingia_tbdd;Ingia_ntxt".Split(';');
        /// <summary>
        /// Loaded is hooked and ResizeMode is set before the design-mode check, so those two steps
        /// also happen in the designer; everything after the check reads runtime system variables.
        /// </summary>
        public FormFilter()
        {
            Loaded += FormFilterReport_Loaded;
            if (ReportLib.IsSetMode()) ResizeMode = ResizeMode.NoResize;
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            DateTime ngay;
            // If the stored value's text does not parse as a date, M_NGAY_CT1 keeps its default of
            // today, and the same holds for M_NGAY_CT2 below.
            if (DateTime.TryParse(StartupBase.SysObj.GetSysVar("M_ngay_ct1").ToString(), out ngay))
                M_NGAY_CT1 = ngay;
            if (DateTime.TryParse(StartupBase.SysObj.GetSysVar("M_ngay_ct2").ToString(), out ngay))
                M_NGAY_CT2 = ngay;
            M_MA_KH = StartupBase.SysObj.GetSysVar("M_MA_KH");
            M_MA_BP = StartupBase.SysObj.GetSysVar("M_MA_BP");
            M_MAU_BC_NT = StartupBase.SysObj.GetSysVar("M_MAU_BC_NT");
            M_MA_VT = StartupBase.SysObj.GetSysVar("M_MA_VT");
            M_MA_KHO = StartupBase.SysObj.GetSysVar("M_MA_KHO");
            M_NGAY_MS = StartupBase.SysObj.GetSysVar("M_NGAY_MS");
            M_MA_DVCS = StartupBase.SysObj.GetSysVar("M_MA_DVCS");
            // A DateTime equal to default(DateTime) is treated as no date and stored as null; any
            // non-null value here must be a DateTime or the cast throws.
            if (M_NGAY_MS != null && (DateTime)M_NGAY_MS == default(DateTime)) M_NGAY_MS = null;
            M_THANG1 = DalnoLio.Sys.Var.M_THANG1;
            M_THANG2 = DalnoLio.Sys.Var.M_THANG2;
            M_KY1 = DalnoLio.Sys.Var.M_KY1;
            M_KY2 = DalnoLio.Sys.Var.M_KY2;
            M_NAM_KY1 = DalnoLio.Sys.Var.M_NAM_KY1;
            M_NAM_KY2 = DalnoLio.Sys.Var.M_NAM_KY2;
            M_NAM_THANG1 = DalnoLio.Sys.Var.M_NAM_THANG1;
            M_NAM_THANG2 = DalnoLio.Sys.Var.M_NAM_THANG2;
            // The chained assignment gives oldmnamthang the same object that is stored in
            // M_NAM_THANG, so the reference comparison in grid_OnOk sees no change until a new
            // value is stored.
            oldmnamthang = M_NAM_THANG = M_NAM_THANG1;
            oldmnamky = M_NAM_KY = M_NAM_KY1;
            oldmthang = M_THANG = M_THANG1;
            oldmky = M_KY = M_KY1;
            M_TK = Var["M_TK"];
            M_TK_DU = Var["M_TK_DU"];
            M_DS_TK = Var["M_DS_TK"];
            M_DS_TK_DU = Var["M_DS_TK_DU"];
        }

        /// <summary>
        /// Returns true only when waiting is enabled globally and this form's full type name
        /// contains none of the excluded names followed by a dot.
        /// </summary>
        private bool IsShowWait()
        {
            if (!StartupBase.IsDoWaiting) return false;
            if (ExceptionProjects == null)
            {
                try
                {
                    // NoWait.txt under the startup path holds one excluded name per line.
                    var path = Path.Combine(StartupBase.SysObj.M_StartUp_Path, "NoWait.txt");
                    if (!File.Exists(path)) ExceptionProjects = DefaultExceptionProjects;
                    else
                        ExceptionProjects = File.ReadAllLines(path);
                }
                catch (Exception)
                {
                    // A failed read is cached as an empty list, so this call returns false, but
                    // later calls return true because no name is excluded.
                    ExceptionProjects = new string[0];
                    return false;
                }
            }

            var name = GetType().ToString();

            // With the default list, for example, a type named Ingia_tb.FormX matches "Ingia_tb."
            // and gets no wait window, while Ingia_tbdd.FormX does not match that entry but does
            // match "Ingia_tbdd.".
            if (ExceptionProjects.Any(x => name.Contains(x + ".")))
                return false;
            return true;
        }

        private void ShowWaitWindow()
        {
            if (IsShowWait())
                GarriLio.Browse.Wait.Show();
        }

        /// <summary>
        /// Runs on the grid's OK: it marks OK as pressed, copies the filter values into the shared
        /// Var store, then pushes the dates and unit code to the report and queues a refresh of the
        /// report properties.
        /// </summary>
        private void grid_OnOk(object sender, RoutedEventArgs e)
        {
            buttonstate = 1;
            // A null date is not written, so Var keeps its previous value for that key.
            if (M_NGAY_CT1 != null)
                Var["M_NGAY_CT1"] = M_NGAY_CT1;
            if (M_NGAY_CT2 != null)
                Var["M_NGAY_CT2"] = M_NGAY_CT2;
            Var["M_TK"] = M_TK;
            Var["M_MA_KH"] = M_MA_KH;
            Var["M_MA_BP"] = M_MA_BP;
            Var["M_MAU_BC_NT"] = M_MAU_BC_NT;
            Var["M_MA_VT"] = M_MA_VT;
            Var["M_MA_KHO"] = M_MA_KHO;
            Var["M_NGAY_MS"] = M_NGAY_MS;
            Var["M_MA_DVCS"] = M_MA_DVCS;
            Var["M_MA_CT"] = M_MA_CT;

            // These != tests compare object references, not values, so any new value stored by an
            // editor counts as a change; if the single month is changed from 3 to 4, for example,
            // M_THANG1 becomes 4 before being written to Var below, while M_THANG2 is left as is.
            if (oldmnamthang != M_NAM_THANG) M_NAM_THANG1 = M_NAM_THANG;
            if (oldmnamky != M_NAM_KY) M_NAM_KY1 = M_NAM_KY;
            if (oldmthang != M_THANG) M_THANG1 = M_THANG;
            if (oldmky != M_KY) M_KY1 = M_KY;

            // The range bounds are written after the single-period values have been folded in
            // above, so Var receives the updated first bounds.
            Var["M_THANG1"] = M_THANG1;
            Var["M_THANG2"] = M_THANG2;
            Var["M_KY1"] = M_KY1;
            Var["M_KY2"] = M_KY2;
            Var["M_NAM_THANG1"] = M_NAM_THANG1;
            Var["M_NAM_THANG2"] = M_NAM_THANG2;
            Var["M_NAM_KY1"] = M_NAM_KY1;
            Var["M_NAM_KY2"] = M_NAM_KY2;

            Var["M_TK"] = M_TK;
            Var["M_TK_DU"] = M_TK_DU;
            Var["M_DS_TK"] = M_DS_TK;
            Var["M_DS_TK_DU"] = M_DS_TK_DU;

            // The report receives the dates as they stand, including null, unlike the Var writes
            // above, which skip null dates.
            Report.Properties["M_NGAY_CT1"] = M_NGAY_CT1;
            Report.Properties["M_NGAY_CT2"] = M_NGAY_CT2;
            Report.Printing.SetValue("M_MA_DVCS", M_MA_DVCS.ToString());
            
            // Queued at Background priority, so Update runs only after the current event handling
            // has returned and any higher-priority dispatcher work is done.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Report.Properties.Update();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Each activation clears the OK mark, so a later hide counts as a cancel unless OK is
        /// pressed again.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            buttonstate = 0;
            base.OnActivated(e);
        }

        private void FormFilterReport_Loaded(object sender, RoutedEventArgs e)
        {
            // A non-null result means the named method handled loading, and none of the handlers
            // below are attached, so visibility, OK and cancel handling stay off.
            var ret = Call.Method("EvbeVel0.FormFilter", "FormFilterReport_Loaded", null, new[] { sender, e });
            if (ret != null)
                return;

            IsVisibleChanged += FormFilter_IsVisibleChanged;
            var descendant = Infragistics.Windows.Utilities.GetDescendantFromType(this, typeof(ConfirmGridView), false);
            // Without a ConfirmGridView the visibility handler is still attached but OK is never
            // hooked, so buttonstate stays 0 and every hide rolls the dates back.
            if (descendant == null) return;
            grid = (ConfirmGridView)descendant;
            grid.OnOk += grid_OnOk;
            // Clicks bubbling up from any button inside the grid reach btnCancel_Click, which
            // filters them by button name.
            grid.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(btnCancel_Click));
            Closed += (s, a) =>
            {
                grid.OnOk -= grid_OnOk;
            };

            // Move the first handler to the end of the invocation list
            var ev = grid.ListEventOnOk();
            // If grid_OnOk is the only handler, removing and re-adding it changes nothing;
            // otherwise the moved handler now runs after grid_OnOk and the others.
            var eventtop = (ConfirmGridView.OkHandler)ev[0];
            grid.OnOk -= eventtop;
            grid.OnOk += eventtop;
        }

        /// <summary>
        /// Showing the window backs up the dates; hiding it without an OK since the last activation
        /// restores them, and hiding it after OK shows the wait window when IsShowWait allows.
        /// </summary>
        private void FormFilter_IsVisibleChanged(object o, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                bkngay1 = M_NGAY_CT1;
                bkngay2 = M_NGAY_CT2;
            }
            else
            {
                if (buttonstate == 0) Rollback();
                else ShowWaitWindow();
            }
        }

        /// <summary>
        /// Shared click handler for every button in the grid; only a Button named btnCancel acts,
        /// and null event args or sources that are not a Button are ignored.
        /// </summary>
        private void btnCancel_Click(object o, RoutedEventArgs e)
        {
            if (e == null) return;
            Button b = e.OriginalSource as Button;
            if (b == null) return;
            switch (b.Name)
            {
                case "btnCancel":
                    Rollback();
                    break;
            }
        }

        /// <summary>
        /// Restores the dates saved at the last show, both on the window and in Var; a null backup
        /// leaves that date untouched, so before the first show nothing changes.
        /// </summary>
        private void Rollback()
        {
            if (bkngay1 != null)
            {
                M_NGAY_CT1 = bkngay1;
                Var["M_ngay_ct1"] = bkngay1;
            }
            if (bkngay2 != null)
            {
                M_NGAY_CT2 = bkngay2;
                Var["M_ngay_ct2"] = bkngay2;
            }
        }
    }
}
