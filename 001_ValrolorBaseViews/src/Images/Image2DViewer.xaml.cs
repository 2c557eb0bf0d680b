/*
 * A WPF control that shows 2D images with zoom, pan, a frame counter and display corrections.
 * Frames arrive through SetImage, SetImageBytes, SetImageFromFile or SetImageFreezed, possibly
 * from other threads. Each call takes a new request number under _frameGate, and its pixels are
 * copied into an ImageFrame that QueueFrame stores as the single pending frame, so newer calls
 * supersede older pending or in-flight work. RenderPendingFrame runs on the UI dispatcher, applies
 * PreprocessForDisplay and writes into a reused or new WriteableBitmap. Correction property
 * changes mark the state dirty and redraw the last raw frame. Unloaded suspends frame intake and
 * Loaded resumes it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Valrolor.UI;
using Valrolor.BaseViews.Resources;

namespace Valrolor.BaseViews.Images;

public partial class Image2DViewer : UserControl, INotifyPropertyChanged
{
	#region Variables

    /// <summary>
    /// Ticks once a second on this control's dispatcher to refresh the frames-per-second figure.
    /// </summary>
    readonly DispatcherTimer _fpsTimer;
    /// <summary>
    /// Either a writable surface reused across frames of the same shape and format, or a frozen
    /// bitmap shown by SetImageFreezed.
    /// </summary>
    WriteableBitmap? _surface;
    /// <summary>
    /// Combined in the constructor with scale applied before translate, so the translation is
    /// expressed in viewport units.
    /// </summary>
    readonly ScaleTransform _scale = new ScaleTransform();
    readonly TranslateTransform _translate = new TranslateTransform();
    Point _lastPanPoint;
    /// <summary>
    /// _fitOnLoad records that a fit was requested while the control had no size yet, so
    /// OnViewerLoaded performs it.
    /// </summary>
    bool _isPanning, _fitOnLoad;
    long _frameCount;
    readonly Stopwatch _fpsWatch = new Stopwatch();
    double _fps;
    /// <summary>
    /// Zoom stays between 2% and 4000%; each wheel notch or button step multiplies or divides the
    /// scale by 1.15.
    /// </summary>
    const double MinZoom = .02, MaxZoom = 40, ZoomStep = 1.15;

	/// <summary>
	/// Guards _pendingFrame, _acceptFrames, _correctionsDirty, _renderScheduled and _requestNumber,
	/// which worker threads and the UI thread both touch.
	/// </summary>
	readonly object _frameGate = new object();
	/// <summary>
	/// _pendingFrame is the newest frame not yet drawn; _displayedPixels is the raw, uncorrected
	/// frame last drawn from pixels, kept so corrections can be reapplied without a new frame.
	/// </summary>
	ImageFrame? _pendingFrame, _displayedPixels;
	/// <summary>
	/// _acceptFrames is false between Unloaded and Loaded; _renderScheduled keeps at most one
	/// RenderPendingFrame queued at a time.
	/// </summary>
	bool _acceptFrames = true, _correctionsDirty, _renderScheduled;
	/// <summary>
	/// Bumped by every new request and by SuspendFrames; it starts at 0 and is pre-incremented, so
	/// 0 is never issued and StartImageRequest returns it to mean refused.
	/// </summary>
	long _requestNumber;
	/// <summary>
	/// These initial values match the property defaults, because WPF raises no change callback for
	/// a property left at its default.
	/// </summary>
	byte[] _gray8Lut = BuildIdentityLut8(), _gray8GammaLut = BuildIdentityLut8();
	double _gray8Gamma = 1;
	ushort _g16Black;
	ushort _g16White = 65535;
	/// <summary>
	/// The default window 0..65535 maps a value v to v*255/65535.
	/// </summary>
	byte[] _gray16Lut = BuildGray16Lut(0, 65535, false);
	byte[] _bgrLutB=BuildIdentityLut8(),_bgrLutG=BuildIdentityLut8(),_bgrLutR=BuildIdentityLut8();
	double _bgrGamma=1;byte[] _bgrGammaLut=BuildIdentityLut8();
	/// <summary>
	/// Each handler copies its property value into the field the pixel code reads, then asks for
	/// the current frame to be redrawn.
	/// </summary>
	void OnEnableGray8AutoStretchChanged(bool value){_enableGray8AutoStretch=value;RequestCorrectionRender();}
	void OnApplyGray8LutChanged(bool value){_applyGray8Lut=value;RequestCorrectionRender();}
	void OnGray8LutChanged(byte[]? value){_gray8Lut=CopyLut(value);RequestCorrectionRender();}
	void OnUseGray8GammaChanged(bool value){_useGray8Gamma=value;RequestCorrectionRender();}
	/// <summary>
	/// Gamma is clamped to 0.1..5 and its 256-entry table rebuilt once here, so per-pixel work is
	/// only a lookup.
	/// </summary>
	void OnGray8GammaChanged(double value){_gray8Gamma=Clamp(value,.1,5);_gray8GammaLut=BuildGammaLut(_gray8Gamma);RequestCorrectionRender();}
	void OnEnableGray8ManualStretchChanged(bool value){_enableGray8ManualStretch=value;RequestCorrectionRender();}
	void OnGray8StretchMinChanged(byte value){_gray8StretchMin=value;RequestCorrectionRender();}
	void OnGray8StretchMaxChanged(byte value){_gray8StretchMax=value;RequestCorrectionRender();}
	void OnConvertGray16To8Changed(bool value){_convertGray16To8=value;RequestCorrectionRender();}
	void OnGray16AutoWindowChanged(bool value){_gray16AutoWindow=value;RequestCorrectionRender();}
	/// <summary>
	/// Black, white and invert are baked into the 65536-entry table, so each of these three
	/// handlers rebuilds it.
	/// </summary>
	void OnGray16BlackLevelChanged(ushort value){_g16Black=value;RebuildGray16Lut();RequestCorrectionRender();}
	void OnGray16WhiteLevelChanged(ushort value){_g16White=value;RebuildGray16Lut();RequestCorrectionRender();}
	void OnGray16InvertChanged(bool value){_g16Invert=value;RebuildGray16Lut();RequestCorrectionRender();}
	void OnUseGray16LutChanged(bool value){_useGray16Lut=value;RequestCorrectionRender();}
	void OnApplyBgrLutChanged(bool value){_applyBgrLut=value;RequestCorrectionRender();}
	void OnBgrLutBChanged(byte[]? value){_bgrLutB=CopyLut(value);RequestCorrectionRender();}
	void OnBgrLutGChanged(byte[]? value){_bgrLutG=CopyLut(value);RequestCorrectionRender();}
	void OnBgrLutRChanged(byte[]? value){_bgrLutR=CopyLut(value);RequestCorrectionRender();}
	void OnUseBgrGammaChanged(bool value){_useBgrGamma=value;RequestCorrectionRender();}
	void OnBgrGammaChanged(double value){_bgrGamma=Clamp(value,.1,5);_bgrGammaLut=BuildGammaLut(_bgrGamma);RequestCorrectionRender();}

	#endregion
	#region Propriétés de dépendance du contrôle

	public static readonly DependencyProperty IsAutoFitOnSurfaceChangeProperty =
        DependencyProperty.Register(nameof(IsAutoFitOnSurfaceChange), typeof(bool),
            typeof(Image2DViewer), new PropertyMetadata(true));
    [Description("Ajuste le zoom lors du remplacement de la surface.")]
    [Category("Comportement")]
    public bool IsAutoFitOnSurfaceChange
    {
        get =>(bool)GetValue(IsAutoFitOnSurfaceChangeProperty);
        set => SetValue(IsAutoFitOnSurfaceChangeProperty, value);
    }

    /// <summary>
    /// This and ShowOverlayCounter share a callback that only refreshes the overlay, which reads
    /// both values itself.
    /// </summary>
    public static readonly DependencyProperty IsFrameCounterEnabledProperty =
        DependencyProperty.Register(nameof(IsFrameCounterEnabled), typeof(bool), typeof(Image2DViewer),
            new PropertyMetadata(true, (owner,_)=>
                ((Image2DViewer)owner).OnCounterVisibilityChanged((bool)owner.GetValue(ShowOverlayCounterProperty))));
    [Description("Active le comptage des images affichées.")]
    [Category("Comportement")]
    public bool IsFrameCounterEnabled
    {
        get => (bool)GetValue(IsFrameCounterEnabledProperty);
        set => SetValue(IsFrameCounterEnabledProperty, value);
    }

    public static readonly DependencyProperty ShowOverlayCounterProperty =
        DependencyProperty.Register(nameof(ShowOverlayCounter), typeof(bool), typeof(Image2DViewer),
            new PropertyMetadata(true, (owner,_)=>
                ((Image2DViewer)owner).OnCounterVisibilityChanged((bool)owner.GetValue(ShowOverlayCounterProperty))));
    [Description("Affiche le compteur d’images sur la surface.")]
    [Category("Apparence")]
    public bool ShowOverlayCounter
    {
        get => (bool)GetValue(ShowOverlayCounterProperty);
        set => SetValue(ShowOverlayCounterProperty, value);
    }

    void OnCounterVisibilityChanged(bool value)
    {
        UpdateCounterOverlay();
    }

    public static readonly DependencyProperty OverlayForegroundProperty =
        DependencyProperty.Register(nameof(OverlayForeground), typeof(Brush), typeof(Image2DViewer),
            new PropertyMetadata(Brushes.LawnGreen));
    [Description("Brosse du texte du compteur d’images.")]
    [Category("Apparence")]
    public Brush OverlayForeground
    {
        get => (Brush)GetValue(OverlayForegroundProperty);
        set => SetValue(OverlayForegroundProperty, value);
    }

    public static readonly DependencyProperty OverlayBackgroundProperty =
        DependencyProperty.Register(nameof(OverlayBackground), typeof(Brush), typeof(Image2DViewer),
            new PropertyMetadata(CreateOverlayBackground()));
    [Description("Brosse de fond du compteur d’images.")]
    [Category("Apparence")]
    public Brush OverlayBackground
    {
        get => (Brush)GetValue(OverlayBackgroundProperty);
        set => SetValue(OverlayBackgroundProperty, value);
    }

    public static readonly DependencyProperty OverlayMarginProperty =
        DependencyProperty.Register(nameof(OverlayMargin), typeof(Thickness), typeof(Image2DViewer),
            new PropertyMetadata(new Thickness(8)));
    [Description("Marge du compteur d’images en unités WPF.")]
    [Category("Apparence")]
    public Thickness OverlayMargin
    {
        get => (Thickness)GetValue(OverlayMarginProperty);
        set => SetValue(OverlayMarginProperty, value);
    }

    public static readonly DependencyProperty OverlayFormatStringProperty =
        DependencyProperty.Register(nameof(OverlayFormatString), typeof(string), typeof(Image2DViewer),
            new PropertyMetadata(null,(owner,_)=>((Image2DViewer)owner).UpdateCounterOverlay()));
    [Description("Format du compteur, avec la fréquence puis le nombre d’images.")]
    [Category("Apparence")]
    public string OverlayFormatString
    {
        get => (string?)GetValue(OverlayFormatStringProperty) ?? ResImage2DViewer.CounterFormat;
        set => SetValue(OverlayFormatStringProperty, value);
    }

    /// <summary>
    /// Every correction property forwards its new value through a change callback to the matching
    /// handler above.
    /// </summary>
    public static readonly DependencyProperty EnableGray8AutoStretchProperty=DependencyProperty.Register(nameof(EnableGray8AutoStretch),typeof(bool),typeof(Image2DViewer),new FrameworkPropertyMetadata(false,(s,e)=>((Image2DViewer)s).OnEnableGray8AutoStretchChanged((bool)e.NewValue)));
	[Description("Active le contraste automatique sur les images Gray8.")] [Category("Corrections")]
	public bool EnableGray8AutoStretch{get=>(bool)GetValue(EnableGray8AutoStretchProperty);set=>SetValue(EnableGray8AutoStretchProperty,value);}
	public static readonly DependencyProperty ApplyGray8LutProperty=DependencyProperty.Register(nameof(ApplyGray8Lut),typeof(bool),typeof(Image2DViewer),new FrameworkPropertyMetadata(false,(s,e)=>((Image2DViewer)s).OnApplyGray8LutChanged((bool)e.NewValue)));
	[Description("Applique la table de correspondance Gray8.")] [Category("Corrections")]
	public bool ApplyGray8Lut{get=>(bool)GetValue(ApplyGray8LutProperty);set=>SetValue(ApplyGray8LutProperty,value);}
	public static readonly DependencyProperty Gray8LutProperty=DependencyProperty.Register(nameof(Gray8Lut),typeof(byte[]),typeof(Image2DViewer),new FrameworkPropertyMetadata(null,(s,e)=>((Image2DViewer)s).OnGray8LutChanged((byte[]?)e.NewValue)));
	[Description("Table Gray8 à 256 entrées. Une valeur nulle utilise la table identité.")] [Category("Corrections")]
	public byte[]? Gray8Lut{get=>(byte[]?)GetValue(Gray8LutProperty);set=>SetValue(Gray8LutProperty,value);}
	public static readonly DependencyProperty UseGray8GammaProperty=DependencyProperty.Register(nameof(UseGray8Gamma),typeof(bool),typeof(Image2DViewer),new FrameworkPropertyMetadata(false,(s,e)=>((Image2DViewer)s).OnUseGray8GammaChanged((bool)e.NewValue)));
	[Description("Active la correction gamma Gray8.")] [Category("Corrections")]
	public bool UseGray8Gamma{get=>(bool)GetValue(UseGray8GammaProperty);set=>SetValue(UseGray8GammaProperty,value);}
	public static readonly DependencyProperty Gray8GammaProperty=DependencyProperty.Register(nameof(Gray8Gamma),typeof(double),typeof(Image2DViewer),new FrameworkPropertyMetadata(1.0,(s,e)=>((Image2DViewer)s).OnGray8GammaChanged((double)e.NewValue)));
	[Description("Gamma Gray8 compris entre 0,1 et 5.")] [Category("Corrections")]
	public double Gray8Gamma{get=>(double)GetValue(Gray8GammaProperty);set=>SetValue(Gray8GammaProperty,value);}
	public static readonly DependencyProperty EnableGray8ManualStretchProperty=DependencyProperty.Register(nameof(EnableGray8ManualStretch),typeof(bool),typeof(Image2DViewer),new FrameworkPropertyMetadata(false,(s,e)=>((Image2DViewer)s).OnEnableGray8ManualStretchChanged((bool)e.NewValue)));
	[Description("Active les niveaux de contraste manuels Gray8.")] [Category("Corrections")]
	public bool EnableGray8ManualStretch{get=>(bool)GetValue(EnableGray8ManualStretchProperty);set=>SetValue(EnableGray8ManualStretchProperty,value);}
	public static readonly DependencyProperty Gray8StretchMinProperty=DependencyProperty.Register(nameof(Gray8StretchMin),typeof(byte),typeof(Image2DViewer),new FrameworkPropertyMetadata((byte)0,(s,e)=>((Image2DViewer)s).OnGray8StretchMinChanged((byte)e.NewValue)));
	[Description("Niveau noir du contraste manuel Gray8.")] [Category("Corrections")]
	public byte Gray8StretchMin{get=>(byte)GetValue(Gray8StretchMinProperty);set=>SetValue(Gray8StretchMinProperty,value);}
	public static readonly DependencyProperty Gray8StretchMaxProperty=DependencyProperty.Register(nameof(Gray8StretchMax),typeof(byte),typeof(Image2DViewer),new FrameworkPropertyMetadata((byte)255,(s,e)=>((Image2DViewer)s).OnGray8StretchMaxChanged((byte)e.NewValue)));
	[Description("Niveau blanc du contraste manuel Gray8.")] [Category("Corrections")]
	public byte Gray8StretchMax{get=>(byte)GetValue(Gray8StretchMaxProperty);set=>SetValue(Gray8StretchMaxProperty,value);}
	public static readonly DependencyProperty ConvertGray16To8Property=DependencyProperty.Register(nameof(ConvertGray16To8),typeof(bool),typeof(Image2DViewer),new FrameworkPropertyMetadata(true,(s,e)=>((Image2DViewer)s).OnConvertGray16To8Changed((bool)e.NewValue)));
	[Description("Affiche les images Gray16 sur huit bits.")] [Category("Corrections")]
	public bool ConvertGray16To8{get=>(bool)GetValue(ConvertGray16To8Property);set=>SetValue(ConvertGray16To8Property,value);}
	public static readonly DependencyProperty Gray16AutoWindowProperty=DependencyProperty.Register(nameof(Gray16AutoWindow),typeof(bool),typeof(Image2DViewer),new FrameworkPropertyMetadata(false,(s,e)=>((Image2DViewer)s).OnGray16AutoWindowChanged((bool)e.NewValue)));
	[Description("Déduit les niveaux de contraste des pixels Gray16.")] [Category("Corrections")]
	public bool Gray16AutoWindow{get=>(bool)GetValue(Gray16AutoWindowProperty);set=>SetValue(Gray16AutoWindowProperty,value);}
	public static readonly DependencyProperty Gray16BlackLevelProperty=DependencyProperty.Register(nameof(Gray16BlackLevel),typeof(ushort),typeof(Image2DViewer),new FrameworkPropertyMetadata((ushort)0,(s,e)=>((Image2DViewer)s).OnGray16BlackLevelChanged((ushort)e.NewValue)));
	[Description("Niveau noir du fenêtrage Gray16.")] [Category("Corrections")]
	public ushort Gray16BlackLevel{get=>(ushort)GetValue(Gray16BlackLevelProperty);set=>SetValue(Gray16BlackLevelProperty,value);}
	public static readonly DependencyProperty Gray16WhiteLevelProperty=DependencyProperty.Register(nameof(Gray16WhiteLevel),typeof(ushort),typeof(Image2DViewer),new FrameworkPropertyMetadata((ushort)65535,(s,e)=>((Image2DViewer)s).OnGray16WhiteLevelChanged((ushort)e.NewValue)));
	[Description("Niveau blanc du fenêtrage Gray16.")] [Category("Corrections")]
	public ushort Gray16WhiteLevel{get=>(ushort)GetValue(Gray16WhiteLevelProperty);set=>SetValue(Gray16WhiteLevelProperty,value);}
	public static readonly DependencyProperty Gray16InvertProperty=DependencyProperty.Register(nameof(Gray16Invert),typeof(bool),typeof(Image2DViewer),new FrameworkPropertyMetadata(false,(s,e)=>((Image2DViewer)s).OnGray16InvertChanged((bool)e.NewValue)));
	[Description("Inverse la luminance Gray16.")] [Category("Corrections")]
	public bool Gray16Invert{get=>(bool)GetValue(Gray16InvertProperty);set=>SetValue(Gray16InvertProperty,value);}
	public static readonly DependencyProperty UseGray16LutProperty=DependencyProperty.Register(nameof(UseGray16Lut),typeof(bool),typeof(Image2DViewer),new FrameworkPropertyMetadata(true,(s,e)=>((Image2DViewer)s).OnUseGray16LutChanged((bool)e.NewValue)));
	[Description("Utilise une table précalculée pour la conversion Gray16 en Gray8.")] [Category("Corrections")]
	public bool UseGray16Lut{get=>(bool)GetValue(UseGray16LutProperty);set=>SetValue(UseGray16LutProperty,value);}
	public static readonly DependencyProperty ApplyBgrLutProperty=DependencyProperty.Register(nameof(ApplyBgrLut),typeof(bool),typeof(Image2DViewer),new FrameworkPropertyMetadata(false,(s,e)=>((Image2DViewer)s).OnApplyBgrLutChanged((bool)e.NewValue)));
	[Description("Applique les tables des canaux bleu, vert et rouge.")] [Category("Corrections")]
	public bool ApplyBgrLut{get=>(bool)GetValue(ApplyBgrLutProperty);set=>SetValue(ApplyBgrLutProperty,value);}
	public static readonly DependencyProperty BgrLutBProperty=DependencyProperty.Register(nameof(BgrLutB),typeof(byte[]),typeof(Image2DViewer),new FrameworkPropertyMetadata(null,(s,e)=>((Image2DViewer)s).OnBgrLutBChanged((byte[]?)e.NewValue)));
	[Description("Table du canal bleu à 256 entrées. Une valeur nulle utilise la table identité.")] [Category("Corrections")]
	public byte[]? BgrLutB{get=>(byte[]?)GetValue(BgrLutBProperty);set=>SetValue(BgrLutBProperty,value);}
	public static readonly DependencyProperty BgrLutGProperty=DependencyProperty.Register(nameof(BgrLutG),typeof(byte[]),typeof(Image2DViewer),new FrameworkPropertyMetadata(null,(s,e)=>((Image2DViewer)s).OnBgrLutGChanged((byte[]?)e.NewValue)));
	[Description("Table du canal vert à 256 entrées. Une valeur nulle utilise la table identité.")] [Category("Corrections")]
	public byte[]? BgrLutG{get=>(byte[]?)GetValue(BgrLutGProperty);set=>SetValue(BgrLutGProperty,value);}
	public static readonly DependencyProperty BgrLutRProperty=DependencyProperty.Register(nameof(BgrLutR),typeof(byte[]),typeof(Image2DViewer),new FrameworkPropertyMetadata(null,(s,e)=>((Image2DViewer)s).OnBgrLutRChanged((byte[]?)e.NewValue)));
	[Description("Table du canal rouge à 256 entrées. Une valeur nulle utilise la table identité.")] [Category("Corrections")]
	public byte[]? BgrLutR{get=>(byte[]?)GetValue(BgrLutRProperty);set=>SetValue(BgrLutRProperty,value);}
	public static readonly DependencyProperty UseBgrGammaProperty=DependencyProperty.Register(nameof(UseBgrGamma),typeof(bool),typeof(Image2DViewer),new FrameworkPropertyMetadata(false,(s,e)=>((Image2DViewer)s).OnUseBgrGammaChanged((bool)e.NewValue)));
	[Description("Active la correction gamma des canaux couleur.")] [Category("Corrections")]
	public bool UseBgrGamma{get=>(bool)GetValue(UseBgrGammaProperty);set=>SetValue(UseBgrGammaProperty,value);}
	public static readonly DependencyProperty BgrGammaProperty=DependencyProperty.Register(nameof(BgrGamma),typeof(double),typeof(Image2DViewer),new FrameworkPropertyMetadata(1.0,(s,e)=>((Image2DViewer)s).OnBgrGammaChanged((double)e.NewValue)));
	[Description("Gamma couleur compris entre 0,1 et 5.")] [Category("Corrections")]
	public double BgrGamma{get=>(double)GetValue(BgrGammaProperty);set=>SetValue(BgrGammaProperty,value);}
	/// <summary>
	/// The change only raises PropertyChanged so bindings on the panel visibility refresh.
	/// </summary>
	public static readonly DependencyProperty DisplayCorrectorImagePanelProperty=DependencyProperty.Register(nameof(DisplayCorrectorImagePanel),typeof(bool),typeof(Image2DViewer),new FrameworkPropertyMetadata(true,(s,e)=>((Image2DViewer)s).OnDisplayCorrectorImagePanelChanged((bool)e.NewValue)));
	[Description("Affiche le panneau de correction de l’image.")] [Category("Apparence")]
	public bool DisplayCorrectorImagePanel{get=>(bool)GetValue(DisplayCorrectorImagePanelProperty);set=>SetValue(DisplayCorrectorImagePanelProperty,value);}

    /// <summary>
    /// Frozen because a default value in property metadata is one object shared by every instance
    /// of the control.
    /// </summary>
    static Brush CreateOverlayBackground()
    {
        SolidColorBrush background = new SolidColorBrush(Color.FromArgb(120, 0, 0, 0));
        background.Freeze();
        return background;
    }

    #endregion
	#region Construction

	public Image2DViewer()
    {
        // Created at Background priority on the control's own dispatcher; it starts only when the
        // control is loaded.
        _fpsTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _fpsTimer.Tick += OnFpsTick;
        InitializeComponent();
        // Scale first, then translate: ZoomAt and panning set the translation directly in viewport
        // coordinates.
        TransformGroup transforms = new TransformGroup();
        transforms.Children.Add(_scale);
        transforms.Children.Add(_translate);
        PART_Image.RenderTransform = transforms;
        PART_Viewport.MouseWheel += OnMouseWheel;
        PART_Viewport.MouseLeftButtonDown += OnMouseLeftButtonDown;
        PART_Viewport.MouseLeftButtonUp += OnMouseLeftButtonUp;
        PART_Viewport.MouseMove += OnMouseMove;
        PART_Viewport.MouseLeave += OnMouseLeave;
        PART_Viewport.MouseRightButtonDown += OnRightButtonDown;
        // Losing capture by any other means also ends a pan.
        LostMouseCapture += OnMouseLeave;
        Loaded += OnViewerLoaded;
        Unloaded += OnViewerUnloaded;
        // Sets the initial overlay visibility and text from the property defaults.
        UpdateCounterOverlay();
    }

    #endregion
	#region Chargement et réception des images

	/// <summary>
	/// Encodes the displayed surface, corrections included, as PNG; VerifyAccess limits this to the
	/// UI thread, and file errors propagate to the caller.
	/// </summary>
	public void SaveCurrentImage(string filePath){ if(string.IsNullOrWhiteSpace(filePath)) return; VerifyAccess(); if(_surface==null)return; PngBitmapEncoder encoder=new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(_surface)); using var stream=new FileStream(filePath,FileMode.Create,FileAccess.Write,FileShare.None); encoder.Save(stream); }
	public void SetImageFromFile(string filePath){ if(string.IsNullOrWhiteSpace(filePath))return; long request=StartImageRequest();if(request==0)return;
		// The request is checked again on the worker because a newer call may have replaced it
		// while the item was queued.
		ThreadPool.QueueUserWorkItem(_=>{ if(!IsCurrentRequest(request))return;
			// OnLoad decodes the whole image before the stream closes; only the first frame is
			// used, in its native pixel format.
			try{ using FileStream stream=new(filePath,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete); BitmapSource bitmap=BitmapDecoder.Create(stream,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad).Frames[0];
				QueueFrame(request,CaptureBitmap(bitmap)); }catch(Exception error){ReportLoadFailure(request,error);} }); }
	public void SetImage(BitmapSource bitmap){ if(bitmap==null)return;long request=StartImageRequest();if(request==0)return;
		// A non-frozen bitmap can only be read on its owning dispatcher thread, so capture runs
		// inline when possible and is marshalled otherwise.
		if(bitmap.CheckAccess()){CaptureAndQueue();return;}
		// If the owning dispatcher is shutting down, the request is dropped without a failure
		// report.
		if(bitmap.Dispatcher.HasShutdownStarted)return;
		bitmap.Dispatcher.BeginInvoke(DispatcherPriority.Render,new Action(CaptureAndQueue));
		void CaptureAndQueue(){if(!IsCurrentRequest(request))return;
			try{QueueFrame(request,CaptureBitmap(bitmap));}catch(Exception error){ReportLoadFailure(request,error);}} }
	public void SetImageBytes(byte[] data,int width,int height,int stride,ImagePixelFormat format=ImagePixelFormat.Bgr32,int dpiX=96,int dpiY=96){
		if(data==null||data.Length==0||width<=0||height<=0||stride<=0)return;long request=StartImageRequest();if(request==0)return;
		// When detection fails, the buffer is read as Bgr32.
		if(format==ImagePixelFormat.Auto){format=DetectPixelFormat(data,width,height,stride);if(format==ImagePixelFormat.Auto)format=ImagePixelFormat.Bgr32;}
		// A Bgr32 buffer with one byte per pixel is reinterpreted as Gray8, e.g. width 640, stride
		// 640, length 640*480.
		if(format==ImagePixelFormat.Bgr32&&stride==width&&data.Length==(long)stride*height)format=ImagePixelFormat.Gray8;
		// The last row needs no padding: Bgr24, width 10, stride 32, height 4 gives rowBytes 30
		// and minimum 3*32+30 = 126.
		int bytesPerPixel=ToPixelFormat(format).BitsPerPixel/8;long rowBytes=(long)width*bytesPerPixel,minimum=(height-1L)*stride+rowBytes;
		if(bytesPerPixel==0||stride<rowBytes||data.Length<minimum||dpiX<=0||dpiY<=0){ReportLoadFailure(request,new ArgumentException(ResImage2DViewer.InvalidBuffer,nameof(data)));return;}
		// Only the needed bytes are copied, so the caller may reuse its buffer as soon as this
		// returns.
		byte[] owned=new byte[(int)minimum];Buffer.BlockCopy(data,0,owned,0,owned.Length);
		QueueFrame(request,new ImageFrame(owned,width,height,stride,format,dpiX,dpiY)); }
	public void SetImageFreezed(WriteableBitmap bitmap){ if(bitmap==null)return;
		// A frozen bitmap is shown without copying and without corrections; anything else goes
		// through SetImage, which copies the pixels.
		if(!bitmap.CheckAccess()||!bitmap.IsFrozen){SetImage(bitmap);return;}
		long request=StartImageRequest();if(request!=0)QueueFrame(request,new ImageFrame(bitmap)); }

	#endregion
	#region Réception synchrone des images

	/// <summary>
	/// Bytes per pixel come from stride/width, e.g. width 100 and stride 300 give Bgr24. Padded
	/// rows, a length other than stride*height, or Rgb24 and Bgra32 layouts cannot be detected and
	/// yield Auto.
	/// </summary>
	public static ImagePixelFormat DetectPixelFormat(byte[] data,int width,int height,int stride){
		if(data==null||width<=0||height<=0||stride<=0||data.Length!=(long)stride*height||stride%width!=0)
			return ImagePixelFormat.Auto;
		return (stride/width)switch{1=>ImagePixelFormat.Gray8,2=>ImagePixelFormat.Gray16,3=>ImagePixelFormat.Bgr24,
			4=>ImagePixelFormat.Bgr32,_=>ImagePixelFormat.Auto};
	}
	public static ImagePixelFormat FromPixelFormat(PixelFormat pixelFormat){
		if(pixelFormat==PixelFormats.Gray8)return ImagePixelFormat.Gray8;
		if(pixelFormat==PixelFormats.Gray16)return ImagePixelFormat.Gray16;
		if(pixelFormat==PixelFormats.Bgr24)return ImagePixelFormat.Bgr24;
		if(pixelFormat==PixelFormats.Rgb24)return ImagePixelFormat.Rgb24;
		if(pixelFormat==PixelFormats.Bgr32)return ImagePixelFormat.Bgr32;
		if(pixelFormat==PixelFormats.Bgra32)return ImagePixelFormat.Bgra32;
		return ImagePixelFormat.Auto;
	}
	/// <summary>
	/// Auto and unknown values map to PixelFormats.Default, which SetImageBytes and RenderPixels
	/// reject through its bit count.
	/// </summary>
	static PixelFormat ToPixelFormat(ImagePixelFormat format)=>format switch{
		ImagePixelFormat.Gray8=>PixelFormats.Gray8,ImagePixelFormat.Gray16=>PixelFormats.Gray16,ImagePixelFormat.Bgr24=>PixelFormats.Bgr24,
		ImagePixelFormat.Rgb24=>PixelFormats.Rgb24,ImagePixelFormat.Bgr32=>PixelFormats.Bgr32,ImagePixelFormat.Bgra32=>PixelFormats.Bgra32,_=>PixelFormats.Default};
	static ImageFrame CaptureBitmap(BitmapSource source){
		ImagePixelFormat format=FromPixelFormat(source.Format);
		// Les formats non gérés, indexés ou en virgule flottante par exemple, sont normalisés ici en Bgra32.
		if(format==ImagePixelFormat.Auto){
			source=new FormatConvertedBitmap(source,PixelFormats.Bgra32,null,0);format=ImagePixelFormat.Bgra32;}
		// Rows are copied tightly packed, e.g. 101 pixels of Bgr24 give stride 303; checked
		// arithmetic turns overflow into an exception that callers report as a load failure.
		int stride=checked(source.PixelWidth*(source.Format.BitsPerPixel/8)),length=checked(stride*source.PixelHeight);
		byte[] bytes=new byte[length];source.CopyPixels(bytes,stride,0);
		return new ImageFrame(bytes,source.PixelWidth,source.PixelHeight,stride,format,source.DpiX,source.DpiY);
	}
	long StartImageRequest(){
		lock(_frameGate)
		{
			if(!_acceptFrames||Dispatcher.HasShutdownStarted)return 0;
			// Clearing the pending frame stops a frame from an older request from being drawn
			// after this one starts.
			_pendingFrame=null;return ++_requestNumber;
		}
	}
	bool IsCurrentRequest(long request){lock(_frameGate){return _acceptFrames&&_requestNumber==request&&!Dispatcher.HasShutdownStarted;}}
	void QueueFrame(long request,ImageFrame frame){
		lock(_frameGate)
		{
			if(!_acceptFrames||_requestNumber!=request||Dispatcher.HasShutdownStarted)return;
			// Storing replaces any frame not yet drawn, so a fast producer only ever has its
			// latest frame rendered.
			_pendingFrame=frame;ScheduleRender();
		}
	}

	#endregion
	#region Rendu et synchronisation d’instance

	// Les réglages de correction sont condensés en un seul rendu par vague de modifications.
	void RequestCorrectionRender(){if(_displayedPixels==null)return;
		// Nothing is redrawn while no raw frame is displayed; while frames are suspended the dirty
		// flag waits for ResumeFrames.
		lock(_frameGate){_correctionsDirty=true;if(_acceptFrames&&!Dispatcher.HasShutdownStarted)ScheduleRender();}}
	/// <summary>
	/// Callers hold _frameGate; RenderPendingFrame clears the flag, so later requests queue a new
	/// pass.
	/// </summary>
	void ScheduleRender(){if(_renderScheduled)return;_renderScheduled=true;
		Dispatcher.BeginInvoke(DispatcherPriority.Render,new Action(RenderPendingFrame));}
	/// <summary>
	/// State is snapshotted under the lock and the drawing happens outside it, so producers never
	/// wait on rendering.
	/// </summary>
	void RenderPendingFrame(){ImageFrame? frame;bool newFrame;long request;
		lock(_frameGate){
			frame=_pendingFrame;newFrame=frame!=null;
			// A correction-only pass redraws the last raw frame; when a new frame is pending it
			// wins and receives the new corrections.
			if(_acceptFrames&&_correctionsDirty){frame??=_displayedPixels;_correctionsDirty=false;}
			request=_requestNumber;_pendingFrame=null;_renderScheduled=false;}
		if(frame==null)return;
		// A frozen bitmap becomes the surface as-is, with no raw frame kept, so later correction
		// changes cannot redraw it.
		try{WriteableBitmap? frozen=frame.FrozenBitmap;if(frozen!=null){_surface=frozen;PART_Image.Source=frozen;
                _displayedPixels=null;ResetTransforms();
                if(IsAutoFitOnSurfaceChange)FitSurfaceOnChange();}
			else {RenderPixels(frame,newFrame);_displayedPixels=frame;}
			// Correction redraws do not clear the status, count frames or raise FrameUpdated; only
			// new frames do.
			if(!newFrame)return;ShowStatus(null);
			if(IsFrameCounterEnabled){_frameCount++;UpdateCounterOverlay();}}
		catch(Exception error){ReportLoadFailure(request,error);return;}
		FrameUpdated?.Invoke(this,EventArgs.Empty);}
	void RenderPixels(ImageFrame frame,bool newFrame){
		byte[] bytes=frame.Bytes;int stride=frame.Stride;ImagePixelFormat format=frame.Format;
		PreprocessForDisplay(ref bytes,frame.Width,frame.Height,ref stride,ref format);
		PixelFormat pixelFormat=ToPixelFormat(format);if(pixelFormat.BitsPerPixel==0)throw new NotSupportedException(ResImage2DViewer.InvalidPixelFormat);
		WriteableBitmap? surface=_surface;
		// The bitmap is recreated when size, format or resolution changes, or when the current
		// surface is frozen. Toggling ConvertGray16To8 switches Gray16 to Gray8 and recreates it,
		// but without refitting because it is not a new frame.
		bool mustRecreate=surface==null||surface.IsFrozen||surface.PixelWidth!=frame.Width||surface.PixelHeight!=frame.Height||surface.Format!=pixelFormat||surface.DpiX!=frame.DpiX||surface.DpiY!=frame.DpiY;
		if(mustRecreate)surface=new WriteableBitmap(frame.Width,frame.Height,frame.DpiX,frame.DpiY,pixelFormat,null);
		surface!.WritePixels(new Int32Rect(0,0,frame.Width,frame.Height),bytes,stride,0);
		if(mustRecreate)
		{
			_surface=surface;PART_Image.Source=surface;
			if(newFrame&&IsAutoFitOnSurfaceChange)FitSurfaceOnChange();
		}
	}
	/// <summary>
	/// Checked on the calling thread and again on the dispatcher, since a newer request can start
	/// in between.
	/// </summary>
	void ReportLoadFailure(long request,Exception error){if(!IsCurrentRequest(request))return;
		Dispatcher.BeginInvoke(DispatcherPriority.Normal,new Action(()=>{
			if(!IsCurrentRequest(request))return;ShowStatus(ResImage2DViewer.ImageLoadError);ImageLoadFailed?.Invoke(this,new ErrorEventArgs(error));}));}
	void ResumeFrames(){lock(_frameGate){_acceptFrames=true;
		// A correction change made while suspended is rendered once frames resume.
		if(_correctionsDirty&&!Dispatcher.HasShutdownStarted)ScheduleRender();}}
	/// <summary>
	/// Bumping the request number invalidates every load still in flight from before unloading.
	/// </summary>
	void SuspendFrames(){lock(_frameGate){_acceptFrames=false;_pendingFrame=null;_requestNumber++;}}

	#endregion
	#region Zoom, cadence et cycle de vie

	public void FitToScreen(bool silent=false){if(_surface==null||ActualWidth<=0||ActualHeight<=0)return;
		// Width and Height are in device-independent units, so resolution affects the fit.
		double width=_surface.Width,height=_surface.Height;
		if(width<=0||height<=0){if(!silent)ShowStatus(ResImage2DViewer.ImageLoadError);return;}
		// For an 800x600 control and a 1600x900 image: zoom is min(0.5, 0.667) = 0.5, and the
		// image is centered with X = 0 and Y = (600-450)/2 = 75.
		double zoom=Clamp(Math.Min(ActualWidth/width,ActualHeight/height),MinZoom,MaxZoom);
		_scale.ScaleX=_scale.ScaleY=zoom;_translate.X=(ActualWidth-width*zoom)/2;_translate.Y=(ActualHeight-height*zoom)/2;}
	public void ResetTransforms(){_scale.ScaleX=_scale.ScaleY=1;_translate.X=_translate.Y=0;}
	public void StepZoom(bool zoomIn)=>ZoomAt(new Point(ActualWidth/2,ActualHeight/2),zoomIn);
	/// <summary>
	/// FitToScreen does nothing while the size is zero, so the fit is deferred to Loaded in that
	/// case.
	/// </summary>
	void FitSurfaceOnChange(){_fitOnLoad=ActualWidth<=0||ActualHeight<=0;FitToScreen(true);}
	void ZoomAt(Point position,bool zoomIn){if(_surface==null)return;
		// The point under the cursor stays fixed: at scale 1, zooming in at X = 100 with translate
		// 0 gives k = 1.15 and translate -15, and image point 100 maps back to 100*1.15-15 = 100.
		// At a zoom limit k is 1 and nothing moves.
		double old=_scale.ScaleX,factor=zoomIn?ZoomStep:1/ZoomStep,zoom=Clamp(old*factor,MinZoom,MaxZoom),k=zoom/old;_scale.ScaleX=_scale.ScaleY=zoom;
		_translate.X=position.X-(position.X-_translate.X)*k;_translate.Y=position.Y-(position.Y-_translate.Y)*k;}
	static double Clamp(double value,double minimum,double maximum)=>Math.Max(minimum,Math.Min(maximum,value));
	/// <summary>
	/// Releasing capture raises LostMouseCapture, which reenters here and stops because _isPanning
	/// is already false.
	/// </summary>
	void StopPan(){if(!_isPanning)return;_isPanning=false;PART_Viewport.ReleaseMouseCapture();PART_Viewport.ClearValue(CursorProperty);}
	void ShowStatus(string? message){PART_StatusText.Text=message;PART_Status.Visibility=message==null?Visibility.Collapsed:Visibility.Visible;}
	/// <summary>
	/// The figure is an average over all loaded time, not the latest second: 300 frames after 10
	/// seconds gives 30.
	/// </summary>
	void OnFpsTick(object? sender,EventArgs e){if(!IsFrameCounterEnabled)return;double s=_fpsWatch.Elapsed.TotalSeconds;_fps=s>0?_frameCount/s:0;UpdateCounterOverlay();}
	/// <summary>
	/// Returns early while PART_FrameCounter is not yet set.
	/// </summary>
	void UpdateCounterOverlay(){if(PART_FrameCounter==null)return;bool visible=ShowOverlayCounter&&IsFrameCounterEnabled;
		PART_FrameCounter.Visibility=visible?Visibility.Visible:Visibility.Collapsed;if(!visible)return;
		// A malformed custom format falls back to the resource format instead of throwing.
		try{CountPanel.Text=string.Format(CultureInfo.CurrentCulture,OverlayFormatString,Fps,FrameCount);}catch(FormatException){CountPanel.Text=string.Format(CultureInfo.CurrentCulture,ResImage2DViewer.CounterFormat,Fps,FrameCount);}}
	/// <summary>
	/// Start resumes the stopwatch without resetting it, so the average keeps counting time from
	/// earlier loads.
	/// </summary>
	void OnViewerLoaded(object sender,RoutedEventArgs e){ResumeFrames();_fpsWatch.Start();_fpsTimer.Start();if(_fitOnLoad&&IsAutoFitOnSurfaceChange)FitSurfaceOnChange();_fitOnLoad=false;}
	void OnViewerUnloaded(object sender,RoutedEventArgs e){SuspendFrames();_fpsTimer.Stop();_fpsWatch.Stop();StopPan();}
	void OnMouseWheel(object sender,MouseWheelEventArgs e){if(_surface==null)return;ZoomAt(e.GetPosition(PART_Viewport),e.Delta>0);e.Handled=true;}
	/// <summary>
	/// Panning starts only when mouse capture succeeds, so moves outside the viewport keep
	/// tracking.
	/// </summary>
	void OnMouseLeftButtonDown(object sender,MouseButtonEventArgs e){if(_surface==null)return;if(!PART_Viewport.CaptureMouse())return;
		_isPanning=true;_lastPanPoint=e.GetPosition(PART_Viewport);PART_Viewport.Cursor=Cursors.SizeAll;}
	void OnMouseLeftButtonUp(object sender,MouseButtonEventArgs e)=>StopPan();
	void OnMouseLeave(object sender,MouseEventArgs e)=>StopPan();
	/// <summary>
	/// The translation is in viewport units, so the mouse delta is added unchanged at any zoom.
	/// </summary>
	void OnMouseMove(object sender,MouseEventArgs e){if(!_isPanning)return;Point position=e.GetPosition(PART_Viewport);Vector delta=position-_lastPanPoint;
		_lastPanPoint=position;_translate.X+=delta.X;_translate.Y+=delta.Y;}
	/// <summary>
	/// Right click resets the transforms, then fits when the control has a size.
	/// </summary>
	void OnRightButtonDown(object sender,MouseButtonEventArgs e){ResetTransforms();FitToScreen();}
	void OnFitClick(object sender,RoutedEventArgs e)=>FitToScreen();
	void OnResetClick(object sender,RoutedEventArgs e)=>ResetTransforms();
	void OnZoomInClick(object sender,RoutedEventArgs e)=>StepZoom(true);
	void OnZoomOutClick(object sender,RoutedEventArgs e)=>StepZoom(false);
	void OnSaveImageClick(object sender,RoutedEventArgs e){if(_surface==null)return;SaveFileDialog dialog=new()
        {
            Filter = ResImage2DViewer.PngFilter,
            DefaultExt = ".png"
        };
        if (dialog.ShowDialog() != true)
            return;

        // Only I/O, access and unsupported-format errors are shown as a status; other exceptions
        // propagate.
        try
        {
            SaveCurrentImage(dialog.FileName);
            ShowStatus(null);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            ShowStatus(ResImage2DViewer.SaveError);
        }
    }

	#endregion
}
